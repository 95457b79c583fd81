/*
 * Keeps one summoned creature tied to the unit that owns this component. It spawns the creature,
 * moves it beside the owner, or destroys it as the fact activates and deactivates, areas load and
 * unload, and game modes start. Once activated, the component subscribes to the event bus, and
 * each handler leads into FindOrSpawnFamiliar or DestroyFamiliar. Spawned units carry a key in
 * their free-form data, so FindOrSpawnFamiliar and the static DestroyAllFamiliarUnits can find
 * them among cross-scene entities even when the held reference no longer matches.
 * TransformFamiliar swaps the blueprint and respawns at the old position, while SetName changes
 * the label shown on the unit.
 */
using Kingmaker;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Blueprints.Facts;
using Kingmaker.Cheats;
using Kingmaker.EntitySystem;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.GameModes;
using Kingmaker.PubSubSystem;
using Kingmaker.RuleSystem;
using Kingmaker.UnitLogic;
using Kingmaker.View;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KingmakerTwitchBot
{
    /// <summary>
    /// With opt-in serialization, Newtonsoft writes only members marked JsonProperty, so
    /// SpawnedUnit is serialized while the blueprint fields and the listening flag are rebuilt at
    /// construction or activation.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AddTwitchFamiliar : OwnedGameLogicComponent<UnitDescriptor>, IGlobalSubscriber, ISceneHandler, IGameModeHandler
    {
        /// <summary>
        /// Fallback blueprint that TransformFamiliar restores when a known name maps to a GUID that
        /// does not resolve.
        /// </summary>
        private BlueprintUnit m_defaultBlueprint;
        /// <summary>
        /// Blueprint that SpawnFamiliar uses; it starts as the default and only TransformFamiliar
        /// replaces it.
        /// </summary>
        private BlueprintUnit m_unitBlueprint;
        /// <summary>
        /// Class that TryLevelUp adds levels of; SpawnFamiliar assigns it on every spawn, before
        /// leveling.
        /// </summary>
        private BlueprintCharacterClass m_UnitClass;
        /// <summary>
        /// Tracks whether this instance is currently subscribed to EventBus.
        /// </summary>
        private bool m_IsListeningEvents;

        /// <summary>
        /// Exposes the held unit reference for JSON serialization; the private setter means only
        /// this class replaces it.
        /// </summary>
        [JsonProperty]
        public UnitEntityData SpawnedUnit
        {
            get { return m_SpawnedUnit; }
            private set { m_SpawnedUnit = value; }
        }

        /// <summary>
        /// Free-form data key that marks a unit as spawned here; SpawnFamiliar writes it and both
        /// cross-scene scans read it.
        /// </summary>
        private static string FamiliarFreeformDataKey = "IsTwitchBotUnit";
        /// <summary>
        /// Maps creature names accepted by TransformFamiliar to blueprint GUIDs; keys must be lower
        /// case because the input is lowered before lookup.
        /// </summary>
        private static readonly Dictionary<string, string> m_availableBlueprintGUIDs = new Dictionary<string, string> {
            { "bear", "a207eff7953731b44acf1a3fa4354c2d" },
            { "boar", "3eb6ad60c8b9fe34fafa32e1f429ff5b" },
            { "centipede", "f9df16ffd0c8cec4d99a0ae6f025a3f8" },
            { "dog", "918939943bf32ba4a95470ea696c2ba5" },
            { "elk", "8e43d402ca1a2ad44ac9d2c9fe99f32c" },
            { "leopard", "54cf380dee486ff42b803174d1b9da1b" },
            { "mammoth", "e7aa96d15a45238438ae4cfb476f6bb9" },
            { "monitor", "57381165c3f4b4740a872e54f62c3a14" },
            { "smilodon", "8a6986e17799d7d4b90f0c158b31c5b9" },
            { "wolf", "eab864d9ca3415644a792792fd81bf87" },
            { "faeriedragon", "4f2ed74aea457fb409ba56872dbc5552" },
            { "hellhound", "9c72fff76fc033640b747145c7456be6" },
            { "ratswarm", "12a5944fa27307e4e8b6f56431d5cc8c" },
            { "ravenswarm", "f02fa7aadd12b6745803f87e0565d8a1" },
            { "shockerlizard", "aadc1e27f92237641807f36a322e4cc8" },
            { "trollhound", "986d5675f133db3458035285d9311e00" },
            { "unicorn", "60542cba4f54e404193725ab0e7bdad2" },
            { "waterelemental", "9922c4c5d1ec4cf409cf3b4742c90b51" },
            { "direwolf", "87b83e0e06432a44eb50fb03c71bc8f5" },
            { "airelemental", "f739047597b7a2849b14def122e1ee0d" },
            { "earthelemental", "11d8e4b048acc0e4c8e42e76b8ab869d" },
            { "firelemental", "37b3eb7ca48264247b3247c732007aef" } };
        /// <summary>
        /// Resolves the leopard entry at construction, so a blueprint exists before the first
        /// spawn.
        /// </summary>
        public AddTwitchFamiliar()
        {
            m_defaultBlueprint = Utilities.GetBlueprintByGuid<BlueprintUnit>(m_availableBlueprintGUIDs["leopard"]);
            m_unitBlueprint = m_defaultBlueprint;
        }

        public override void OnEnable()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnEnable");
        }

        /// <summary>
        /// Subscribes first so area and mode events reach this instance, then makes sure exactly
        /// one marked unit exists near the owner.
        /// </summary>
        public override void OnFactActivate()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnFactActivate");
            StartListenEvents();
            FindOrSpawnFamiliar(null);
        }

        /// <summary>
        /// Removes the creature before unsubscribing, the reverse of the activation order.
        /// </summary>
        public override void OnFactDeactivate()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnFactDeactivate");
            DestroyFamiliar();
            StopListenEvents();
        }

        /// <summary>
        /// The flag prevents a double subscribe or unsubscribe when the fact is activated or
        /// deactivated again.
        /// </summary>
        private void StartListenEvents()
        {
            if (m_IsListeningEvents)
            {
                TwitchMod.DebugLog("[AddTwitchFamiliar] Already listening for events.");
                return;
            }

            EventBus.Subscribe(this);
            m_IsListeningEvents = true;
        }

        private void StopListenEvents()
        {
            if (!m_IsListeningEvents)
            {
                TwitchMod.DebugLog("[AddTwitchFamiliar] Not listening for events.");
                return;
            }

            EventBus.Unsubscribe(this);
            m_IsListeningEvents = false;
        }

        // ISceneHandler implementation
        public void OnAreaBeginUnloading()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnAreaBeginUnloading");
            // The creature lives in cross-scene state, so it is destroyed before unloading and
            // recreated by OnAreaDidLoad after the new area loads.
            DestroyFamiliar();
        }

        public void OnAreaDidLoad()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnAreaDidLoad");
            FindOrSpawnFamiliar(null);
        }

        public void OnGameModeStop(GameModeType gameMode)
        {
            return;
        }

        /// <summary>
        /// Checks the manager's rule on every mode start. Entering a mode where ShouldShowFamiliar
        /// is false removes the creature, and returning to one where it is true finds or respawns
        /// it.
        /// </summary>
        public void OnGameModeStart(GameModeType gameMode)
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] OnGameModeStart: "+gameMode.ToString());
            if (TwitchBotManager.ShouldShowFamiliar())
            {
                FindOrSpawnFamiliar(null);
            }
            else
            {
                DestroyFamiliar();
            }
        }

        public override void PostLoad()
        {
            return;
        }

        private Vector3 FindFreePlaceNearPoint(Vector3 p)
        {
            Vector3 result = this.Owner.Unit.Position;
            if (AstarPath.active)
            {
                FreePlaceSelector.PlaceSpawnPlaces(6, 0.5f, p);
                result = FreePlaceSelector.GetRelaxedPosition(UnityEngine.Random.Range(1, 6), true);
            }
            return result;
        }

        /// <summary>
        /// Counts cross-scene units that carry the marker and notes whether any differs from the
        /// held reference. Unless exactly one exists and it is the held unit, all marked units are
        /// destroyed and a fresh one is spawned; otherwise the existing one is moved. Example: two
        /// marked units give UnitCount 2, so both are destroyed and one new unit is spawned.
        /// </summary>
        private void FindOrSpawnFamiliar(Vector3? target = null)
        {
            int UnitCount = 0;
            bool HasLost = false;

            foreach (EntityDataBase entityData in Game.Instance.State.PlayerState.CrossSceneState.AllEntityData)
            {
                if (entityData.FreeformData.HasValue(FamiliarFreeformDataKey) && entityData is UnitEntityData)
                {
                    UnitCount++;
                    if ((entityData as UnitEntityData) != m_SpawnedUnit.Value)
                    {
                        HasLost = true;
                    }
                }
            }
            TwitchMod.DebugLog($"{UnitCount} Units, {HasLost} Lost");
            // A stray marked unit, zero or several marked units, or no held reference each force a
            // full rebuild.
            if (HasLost || UnitCount != 1 || m_SpawnedUnit == null)
            {
                DestroyAllFamiliarUnits();
                m_SpawnedUnit = null;
                SpawnFamiliar(target);
            }
            else
            {
                // With no target, the kept creature is placed on the owner's position.
                Vector3 position = target ?? this.Owner.Unit.Position;
                m_SpawnedUnit.Value.Position = position;
            }
        }

        private void SpawnFamiliar(Vector3? target = null)
        {
            TwitchMod.DebugLog("SpawnFamiliar Called");
            // Checked here as well because FindOrSpawnFamiliar rebuilds without checking the mode,
            // so a rebuild in a disallowed mode ends with no creature.
            if (!TwitchBotManager.ShouldShowFamiliar())
            {
                TwitchMod.DebugLog("Familiar is not allowed in this mode.");
                return;
            }
            // Spawns only when no unit is held, so repeated calls do not create duplicates.
            if (m_SpawnedUnit == null)
            {
                Vector3 position = this.Owner.Unit.Position;
                if (target.HasValue)
                {
                    position = target.Value;
                }
                // Resolved before TryLevelUp, which assigns this class to the blueprint's
                // AddClassLevels component and adds its levels.
                m_UnitClass = Utilities.GetBlueprintByGuid<BlueprintCharacterClass>("4cd1757a0eea7694ba5c933729a53920");
                // The unit is created in cross-scene state, the same collection that the marker
                // scans iterate.
                m_SpawnedUnit = Game.Instance.EntityCreator.SpawnUnit(m_unitBlueprint, position, default(Quaternion), Game.Instance.State.PlayerState.CrossSceneState);
                // Puts the creature in the owner's faction.
                m_SpawnedUnit.Value.Descriptor.SwitchFactions(this.Owner.Unit.Descriptor.Faction);
                // Marker read by FindOrSpawnFamiliar and DestroyAllFamiliarUnits.
                m_SpawnedUnit.Value.FreeformData[FamiliarFreeformDataKey] = 1;
                TryLevelUp();
                UpdateName();
                if (TwitchMod.Settings.AddFamiliarToParty)
                {
                    Game.Instance.Player.AddCompanion(m_SpawnedUnit);
                }
            }
        }

        private void DestroyFamiliar()
        {
            TwitchMod.DebugLog("DestroyFamiliar Called");
            if (m_SpawnedUnit != null)
            {
                DestroyFamiliarUnit(m_SpawnedUnit);
                m_SpawnedUnit = null;
            }
        }

        /// <summary>
        /// Static so DestroyAllFamiliarUnits can remove units that no instance holds. The steps run
        /// in order: deselect, dismiss from the party if present, clear commands, destroy, then
        /// tick the destroyer.
        /// </summary>
        public static void DestroyFamiliarUnit(UnitEntityData entityData)
        {
            Kingmaker.UI.Selection.SelectionManager.Instance.RemoveSelection(entityData);
            Game.Instance.UI.SelectionManager.UpdateSelectedUnits();

            // Make party member available for Dismissal
            if (Game.Instance.Player.PartyCharacters.Contains(entityData))
            {
                entityData.Descriptor.State.CanRemoveFromParty = true;
                Game.Instance.Player.DismissCompanion(entityData);
            }
            // interrupt all and update the queue so it can ensure the unit's release is removed from the queue
            entityData.Commands.InterruptAll();
            entityData.Commands.RemoveFinishedAndUpdateQueue();
            // then delete
            entityData.Destroy();

            // Force entity destroyer to be ticked rather than waiting for next update cycle
            Game.Instance.EntityDestroyer.Tick();

        }

        /// <summary>
        /// Collects matching units first and destroys them afterwards, so the entity collection is
        /// not enumerated while removal runs.
        /// </summary>
        public static void DestroyAllFamiliarUnits()
        {
            TwitchMod.DebugLog("[AddTwitchFamiliar] DestroyAllFamiliarUnits");
            List<UnitEntityData> destroyUnits = new List<UnitEntityData>();
            foreach (EntityDataBase entityData in Game.Instance.State.PlayerState.CrossSceneState.AllEntityData)
            {
                if (entityData.FreeformData.HasValue(FamiliarFreeformDataKey) && entityData is UnitEntityData)
                {
                    destroyUnits.Add(entityData as UnitEntityData);
                }
            }
            foreach(UnitEntityData entityData in destroyUnits)
            {
                DestroyFamiliarUnit(entityData);
            }
        }

        /// <summary>
        /// Raises the unit to party level plus the FamiliarLevel setting, with a floor of 1.
        /// Example: party level 5 and setting -2 give target 3, so a level 1 unit gains two levels
        /// (i = 1, 2) and base HP 30. A blueprint without AddClassLevels only gets renamed.
        /// </summary>
        private void TryLevelUp()
        {
            if (m_SpawnedUnit == null)
            {
                return;
            }

            AddClassLevels component = m_SpawnedUnit.Value.Blueprint.GetComponent<AddClassLevels>();
            if (!component)
            {
                UpdateName();
                return;
            }
            // Sets the class on the blueprint's own component, not on the spawned unit.
            component.CharacterClass = m_UnitClass;
            int characterLevel = m_SpawnedUnit.Value.Descriptor.Progression.CharacterLevel;
            int targetLevel = Math.Max(1, Game.Instance.Player.PartyLevel + TwitchMod.Settings.FamiliarLevel);
            // A unit already at or above the target gains no levels, but its HP is still reset
            // below.
            for (int i = characterLevel; i < targetLevel; i++)
            {
                m_SpawnedUnit.Value.Descriptor.Progression.AddClassLevel(m_UnitClass);
            }
            // Base HP is ten per target level regardless of class; target 3 gives 30.
            m_SpawnedUnit.Value.Descriptor.Stats.HitPoints.BaseValue = targetLevel * 10;
            UpdateName();
        }

        /// <summary>
        /// Bare name; UpdateName adds the "@" prefix and the level suffix.
        /// </summary>
        private string CustomName = "Twitch";
        public void SetName(string name)
        {
            CustomName = name;
            UpdateName();
        }
        public void UpdateName()
        {
            if (m_SpawnedUnit != null)
            {
                m_SpawnedUnit.Value.Descriptor.CustomName = "@" + CustomName + " " + m_SpawnedUnit.Value.Descriptor.Progression.CharacterLevel;
                m_SpawnedUnit.Value.View.UpdateAsks();
                m_SpawnedUnit.Value.View.UpdateHighlight(true);
                m_SpawnedUnit.Value.View.UpdateViewActive();
            }
        }

        /// <summary>
        /// Backing reference for SpawnedUnit; null means no creature is held.
        /// </summary>
        [SerializeField]
        private UnitReference m_SpawnedUnit = null;

        /// <summary>
        /// The lookup is lower-cased, so "Wolf" matches. A known name with a resolvable blueprint
        /// respawns the creature at its old position and returns true. An unknown name returns
        /// false and keeps the blueprint. A known name that fails to resolve resets to the default
        /// and returns false without respawning.
        /// </summary>
        public bool TransformFamiliar(string creatureType, bool onlyAnimalCompanions = false)
        {
            string lower_creatureType = creatureType.ToLower();

            if (m_availableBlueprintGUIDs.ContainsKey(lower_creatureType))
            {
                BlueprintUnit new_unit = Utilities.GetBlueprintByGuid<BlueprintUnit>(m_availableBlueprintGUIDs[lower_creatureType]);
                if (new_unit)
                {
                    m_unitBlueprint = new_unit;
                    Vector3? currentPosition = null;
                    if(m_SpawnedUnit != null)
                    {
                        currentPosition = m_SpawnedUnit.Value.Position;
                    }
                    // The position is captured before DestroyFamiliar clears the reference.
                    DestroyFamiliar();
                    SpawnFamiliar(currentPosition);
                    return true;
                }
                else
                {
                    m_unitBlueprint = m_defaultBlueprint;
                }
            }
            return false;
        }
    }
}
