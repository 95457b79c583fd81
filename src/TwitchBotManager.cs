/*
 * Connects a Unity component to a Twitch chat channel and lets viewers drive a familiar that a
 * custom buff on the main character carries. Update waits until the game's localization and
 * blueprint library are loaded, then registers the buff blueprint once; after that it ticks
 * controller time, spell cooldown and spell-point recharge while a familiar buff is tracked. Chat
 * messages reach M_TwitchClient_OnMessageReceived, which parses commands and acts on the
 * AddTwitchFamiliar components of the tracked buff, and !cast is passed to DoCast for its chain of
 * checks. OnGUI draws a draggable overlay whose buttons create, destroy and reset the familiar or
 * reconnect the client. OnEnable and OnDisable pair the event-bus subscription with starting and
 * stopping the chat client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using UnityEngine;

using Kingmaker;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Facts;
using Kingmaker.Blueprints.Classes.Spells;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.GameModes;
using Kingmaker.Localization;
using Kingmaker.PubSubSystem;
using Kingmaker.RuleSystem.Rules.Abilities;
using Kingmaker.UnitLogic;
using Kingmaker.UnitLogic.Abilities;
using Kingmaker.UnitLogic.Abilities.Blueprints;
using Kingmaker.UnitLogic.Buffs;
using Kingmaker.UnitLogic.Buffs.Blueprints;
using Kingmaker.UnitLogic.Commands;
using Kingmaker.Utility;
using TwitchLib.Client.Models;

namespace KingmakerTwitchBot
{
    /// <summary>
    /// Implements IGlobalSubscriber and ISceneHandler so that, once passed to EventBus.Subscribe,
    /// it receives the area load callbacks; the blueprint fields are static and shared, while chat,
    /// timer and GUI state belong to the instance.
    /// </summary>
    class TwitchBotManager : MonoBehaviour, IGlobalSubscriber, ISceneHandler
    {
        /// <summary>
        /// Becomes true only after the buff blueprint is in the library; being static, the
        /// registration runs once per process even if the component is created again.
        /// </summary>
        private static bool HasInitializedBlueprints = false;

        /// <summary>
        /// The generated buff blueprint, null until InitializeBlueprintsIfReady succeeds;
        /// RemoveFamiliarBuff and OnAreaDidLoad compare facts against it, so they depend on
        /// registration having happened.
        /// </summary>
        private static BlueprintBuff AddTwitchFamiliarBuff = null;
        /// <summary>
        /// Asset id given to the generated buff; the blueprint list, the id dictionary and the
        /// lookup in OnAreaDidLoad all key on it.
        /// </summary>
        private static String TwitchFamiliarBuffId = "4d6c175b68db495484ca6ac6e186e9c4";
        /// <summary>
        /// Id of an existing buff blueprint whose start and remove effects are copied onto the
        /// generated buff.
        /// </summary>
        private static String PFCatFamiliarBuffId = "8e8b67284154a6d41bd6d0c336eda231";
        private static LocalizedString FamiliarBuffName = null;
        private static LocalizedString FamiliarBuffDescription = null;
        private static Sprite FamiliarBuffSprite = null;

        private static List<BlueprintSpellList> m_SpellLists = new List<BlueprintSpellList>();

        /// <summary>
        /// Replaced with null by ShutdownTwitchBot and rebuilt by InitializeTwitchBot, which is why
        /// OnGUI and DrawDebugWindow check it for null before reading it.
        /// </summary>
        private TwitchLib.Unity.Client m_TwitchClient = new TwitchLib.Unity.Client();
        /// <summary>
        /// Both window rects are kept between frames because GUILayout.Window returns the rect
        /// after the user drags it; OnGUI clamps the overlay rect to the screen.
        /// </summary>
        private Rect m_debugWindowRect = new Rect(20, 80, 200, 300);
        private Rect m_overlayWindowRect = new Rect(20, 440, 400, 80);
        private Vector2 m_debugScrollPosition = new Vector2(0, 0);
        private bool m_showDebug = false;
        private bool m_showOverlay = true;
        /// <summary>
        /// Holds recent client log lines, trimmed to ten in M_TwitchClient_OnLog; exception
        /// messages from chat handling are appended here as well.
        /// </summary>
        private List<string> m_logMessages = new List<string>();
        private string m_lastDebugMessage = "";
        /// <summary>
        /// Lowercased display name of the viewer in control, or null when nobody holds it; move,
        /// transform and cast compare lowercased sender names against it.
        /// </summary>
        private string m_currentController = null;
        /// <summary>
        /// Seconds of control left, counted down in Update while a buff is tracked; ClearController
        /// sets it to -1 so the next !control is accepted at once.
        /// </summary>
        private float m_controllerTime = 0.0f;
        /// <summary>
        /// Seconds until the next cast is allowed; DoCast sets it to at least 3 and Update counts
        /// it down.
        /// </summary>
        private float m_spellCoolDown = 0.0f;
        /// <summary>
        /// Points spent by casting, one per spell level; Update adds one every SpellPointRecharge
        /// seconds up to MaxSpellPoints.
        /// </summary>
        private int m_spellPoints = 0;
        private float m_spellPointRechargeTime = 0.0f;
        /// <summary>
        /// The buff instance on the main character whose AddTwitchFamiliar components every
        /// familiar command acts on; control, transform, move and cast are ignored while it is
        /// null.
        /// </summary>
        private Kingmaker.UnitLogic.Buffs.Buff m_activeFamiliarBuff = null;
        /// <summary>
        /// Guards EventBus subscription so Subscribe and Unsubscribe each run at most once per
        /// pairing.
        /// </summary>
        private bool m_IsListeningEvents;
        /// <summary>
        /// Maps a lowercased spell name to its blueprint after the first successful lookup, so
        /// later casts skip the full blueprint scan; names that find nothing are not stored.
        /// </summary>
        private Dictionary<string, BlueprintAbility> m_loadedSpells = new Dictionary<string, BlueprintAbility>();
        /// <summary>
        /// Maps a blueprint name, case-sensitive, to its spell level; seeded from the CSV file and
        /// extended by GetSpellLevel with computed levels.
        /// </summary>
        private Dictionary<string, int> m_spellLevels = new Dictionary<string, int>();

        private GUIStyle m_mainWindowStyle;
        private GUIStyle m_darkLabelStyle;

        /// <summary>
        /// The familiar counts as visible only outside capital areas and peaceful scenes and while
        /// the default game mode is active; the overlay status row uses this.
        /// </summary>
        public static bool ShouldShowFamiliar()
        {
            if ((Game.Instance.CurrentlyLoadedArea != null && Game.Instance.CurrentlyLoadedArea.IsCapital) ||
                (Game.Instance.CurrentScene != null && Game.Instance.CurrentScene.Blueprint.Peaceful))
            {
                return false;
            }

            return Game.Instance.IsModeActive(GameModeType.Default);
        }

        /// <summary>
        /// Shares the area checks of ShouldShowFamiliar but also requires that no cutscene, dialog,
        /// pause or kingdom mode is active; DoCast refuses to cast and the overlay help row changes
        /// when this is false.
        /// </summary>
        public static bool ShouldAllowCasting()
        {
            if ((Game.Instance.CurrentlyLoadedArea != null && Game.Instance.CurrentlyLoadedArea.IsCapital) ||
                (Game.Instance.CurrentScene != null && Game.Instance.CurrentScene.Blueprint.Peaceful))
            {
                return false;
            }

            return Game.Instance.IsModeActive(GameModeType.Default) && !Game.Instance.IsModeActive(GameModeType.Cutscene) && !Game.Instance.IsModeActive(GameModeType.Dialog) &&
                   !Game.Instance.IsModeActive(GameModeType.Pause) && !Game.Instance.IsModeActive(GameModeType.Kingdom);
        }

        /// <summary>
        /// Builds each style only while it is still null, so calling this again is cheap; if the
        /// background image cannot be read, the exception is swallowed and m_mainWindowStyle stays
        /// null, so the next call tries again.
        /// </summary>
        public void InitializeStyles()
        {
            if (m_mainWindowStyle == null)
            {
                try
                {
                    String filename = Path.Combine(TwitchMod.ModFolder, "gfx", "WindowBackground.png");
                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // dimensions of the PNG it decodes.
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(File.ReadAllBytes(filename));
                    TwitchMod.DebugLog("Loaded Image: " + filename + ": " + texture.width);

                    m_mainWindowStyle = new GUIStyle();
                    m_mainWindowStyle.normal.background = texture;
                    // The negative content offset and the 20-pixel top padding make room for the
                    // title row, which the Draw methods also use as a 20 to 24 pixel drag strip.
                    m_mainWindowStyle.contentOffset = new Vector2(2, -18);
                    m_mainWindowStyle.padding = new RectOffset(2, 2, 20, 2);
                    m_mainWindowStyle.margin = new RectOffset(20, 20, 20, 20);
                    m_mainWindowStyle.alignment = TextAnchor.UpperCenter;
                }
                catch (Exception)
                {
                }
            }

            // dark label style
            if (m_darkLabelStyle == null)
            {
                m_darkLabelStyle = new GUIStyle();
                m_darkLabelStyle.normal.textColor = Color.black;
                m_darkLabelStyle.padding = new RectOffset(2, 2, 2, 2);
            }
        }

        /// <summary>
        /// Unity calls this when the component is enabled; spell levels and styles are prepared
        /// before the chat client connects and can start delivering commands, and area events are
        /// subscribed last.
        /// </summary>
        public void OnEnable()
        {
            TwitchMod.DebugLog("[TwitchBotManager] OnEnable.");

            LoadHardCodedSpellLevels();
            InitializeStyles();
            InitializeTwitchBot();
            StartListenEvents();
        }

        /// <summary>
        /// Undoes OnEnable in reverse: area events stop first, then control, the buff and its units
        /// are cleared, and the chat client is disconnected last, so the familiar does not stay on
        /// the character while the component is off.
        /// </summary>
        public void OnDisable()
        {
            TwitchMod.DebugLog("[TwitchBotManager] OnDisable.");

            StopListenEvents();
            ClearController();
            RemoveFamiliarBuff();
            ShutdownTwitchBot();
        }

        private void StartListenEvents()
        {
            if (m_IsListeningEvents)
            {
                TwitchMod.DebugLog("Already listening for events.");
                return;
            }

            EventBus.Subscribe(this);
            m_IsListeningEvents = true;
        }

        private void StopListenEvents()
        {
            if (!m_IsListeningEvents)
            {
                TwitchMod.DebugLog("Not listening for events.");
                return;
            }

            EventBus.Unsubscribe(this);
            m_IsListeningEvents = false;
        }

        /// <summary>
        /// Reads a CSV whose first line is a header and is skipped; each later row needs a name and
        /// an integer in its first two columns, and other rows are ignored. For example
        /// "Fireball,3" stores m_spellLevels["Fireball"] = 3, and a later row with the same name
        /// overwrites it. Any exception stops reading but keeps the rows already loaded.
        /// </summary>
        private void LoadHardCodedSpellLevels()
        {
            String path = Path.Combine(TwitchMod.ModFolder, "data", "SpellLevels.csv");
            TwitchMod.DebugLog("Loading hardcoded spell levels from " + path);

            if (File.Exists(path))
            {
                try
                {
                    var lines = File.ReadAllLines(path);
                    int cnt = 0;

                    for (int i = 1; i < lines.Length; i++)
                    {
                        var cols = lines[i].Split(',');

                        if (cols.Length >= 2)
                        {
                            String name = cols[0].Trim();
                            int level = -1;

                            if (Int32.TryParse(cols[1].Trim(), out level))
                            {
                                m_spellLevels[name] = level;
                                cnt++;
                            }
                        }
                    }

                    TwitchMod.DebugLog("Loaded " + cnt + " hardcoded spell levels.");
                }
                catch (Exception ex)
                {
                    TwitchMod.DebugLog(ex.Message);
                }
            }
            else
            {
                TwitchMod.DebugLog(path + " not found");
            }
        }

        /// <summary>
        /// Returns true only on the call that performs the registration and false when it is
        /// already done or the game data is not ready, so Update keeps calling it each frame until
        /// it succeeds. It sets the display strings, builds the buff blueprint, and replaces any
        /// entry with the same id in both the blueprint list and the id dictionary.
        /// </summary>
        bool InitializeBlueprintsIfReady()
        {
            if (HasInitializedBlueprints)
            {
                return false;
            }

            // The localization pack and the blueprint library may not exist yet when the component
            // starts, so every step below waits for them.
            if (LocalizationManager.CurrentPack == null || ResourcesLibrary.LibraryObject == null ||
                ResourcesLibrary.LibraryObject.BlueprintsByAssetId == null)
            {
                return false;
            }

            var allBlueprints = ResourcesLibrary.LibraryObject.GetAllBlueprints();

            if (allBlueprints == null || allBlueprints.Count == 0)
            {
                return false;
            }

            TwitchMod.DebugLog("Initializing Mod Blueprints");

            BindingFlags PrivateInstance = BindingFlags.NonPublic | BindingFlags.Instance;

            // The strings are put into the current pack under fixed keys, and the LocalizedString
            // objects below refer to them only by key.
            LocalizationManager.CurrentPack.Strings["AddTwitchFamiliarName"] = "Twitch Familiar";
            LocalizationManager.CurrentPack.Strings["AddTwitchFamiliarDescription"] = "This buff was added by the 'Twitch Chat Familiar' mod written by ModAuthor. You should disable the familiar using the overlay before uninstalling this mod!";

            FamiliarBuffName = new LocalizedString();
            FamiliarBuffDescription = new LocalizedString();

            // m_Key is a non-public instance field, so reflection is the only way to point the new
            // LocalizedString objects at the keys added above.
            typeof(LocalizedString).GetField("m_Key", PrivateInstance).SetValue(FamiliarBuffName, "AddTwitchFamiliarName");
            typeof(LocalizedString).GetField("m_Key", PrivateInstance).SetValue(FamiliarBuffDescription, "AddTwitchFamiliarDescription");

            var texture = new Texture2D(2, 2);

            // When LoadImage fails, no sprite is created and the buff keeps no custom icon.
            if (texture.LoadImage(File.ReadAllBytes(Path.Combine(TwitchMod.ModFolder, "gfx", "TwitchEffect.png"))))
            {
                // The sprite uses the 50x50 pixel area at the lower-left corner of the texture,
                // with its pivot on that corner.
                FamiliarBuffSprite = Sprite.Create(texture, new Rect(0, 0, 50, 50), new Vector2(0, 0));
            }

            var copyFromBlueprint = ResourcesLibrary.TryGetBlueprint<BlueprintBuff>(TwitchBotManager.PFCatFamiliarBuffId);

            // Returning false here leaves HasInitializedBlueprints unset, so the whole routine,
            // including the string and sprite setup, runs again on the next frame.
            if (copyFromBlueprint == null)
            {
                return false;
            }

            AddTwitchFamiliarBuff = new BlueprintBuff();
            AddTwitchFamiliarBuff.FxOnStart = copyFromBlueprint.FxOnStart;
            AddTwitchFamiliarBuff.FxOnRemove = copyFromBlueprint.FxOnRemove;
            // The only component is AddTwitchFamiliar, the type that every command reaches through
            // SelectComponents on the tracked buff.
            AddTwitchFamiliarBuff.ComponentsArray = new BlueprintComponent[1] { new AddTwitchFamiliar() };

            typeof(BlueprintUnitFact).GetField("m_DisplayName", PrivateInstance).SetValue(AddTwitchFamiliarBuff, FamiliarBuffName);
            typeof(BlueprintUnitFact).GetField("m_Description", PrivateInstance).SetValue(AddTwitchFamiliarBuff, FamiliarBuffDescription);
            // The asset guid, display name, description and icon fields are private on the base
            // blueprint types, so they are written by reflection.
            typeof(BlueprintScriptableObject).GetField("m_AssetGuid", PrivateInstance).SetValue(AddTwitchFamiliarBuff, TwitchFamiliarBuffId);

            if (FamiliarBuffSprite != null)
            {
                typeof(BlueprintUnitFact).GetField("m_Icon", PrivateInstance).SetValue(AddTwitchFamiliarBuff, FamiliarBuffSprite);
            }

            bool hadWarning = false;

            // Decrementing i after RemoveAt re-checks the element that moved into the freed slot;
            // with matches at 4 and 5, removing 4 shifts the old 5 to 4, and i returns to 4 on the
            // next pass.
            for (int i = 0; i < allBlueprints.Count; i++)
            {
                if (allBlueprints[i].AssetGuid == TwitchFamiliarBuffId)
                {
                    hadWarning = true;
                    allBlueprints.RemoveAt(i);
                    i--;
                }
            }

            if (hadWarning)
            {
                TwitchMod.Log("Removed a previous blueprint with the same AssetID as the TwitchFamiliarBuff!");
            }

            // Any old dictionary entry is removed first because Dictionary.Add throws when the key
            // already exists.
            if (ResourcesLibrary.LibraryObject.BlueprintsByAssetId.ContainsKey(TwitchFamiliarBuffId))
            {
                ResourcesLibrary.LibraryObject.BlueprintsByAssetId.Remove(TwitchFamiliarBuffId);
            }

            allBlueprints.Add(AddTwitchFamiliarBuff);
            ResourcesLibrary.LibraryObject.BlueprintsByAssetId.Add(TwitchFamiliarBuffId, AddTwitchFamiliarBuff);

            HasInitializedBlueprints = true;

            TwitchMod.DebugLog("Initialized Mod Blueprints Okay!");
            return true;
        }

        /// <summary>
        /// Matches an ability blueprint by asset name, ignoring case, and only when its exact type
        /// is BlueprintAbility, so subclasses are skipped. "Fireball" and "fireball" both use the
        /// key "fireball"; it returns null when the library is empty or nothing matches.
        /// </summary>
        BlueprintAbility GetBlueprintAbilityByName(string Name)
        {
            var allBlueprints = ResourcesLibrary.LibraryObject.GetAllBlueprints();

            if (allBlueprints == null || allBlueprints.Count == 0)
            {
                return null;
            }

            string lowerName = Name.ToLower();

            if (m_loadedSpells.ContainsKey(lowerName))
            {
                return m_loadedSpells[lowerName];
            }

            foreach (var bp in allBlueprints)
            {
                if (bp.GetType() == typeof(BlueprintAbility) && bp.name.ToLower() == lowerName)
                {
                    m_loadedSpells[lowerName] = bp as BlueprintAbility;
                    return bp as BlueprintAbility;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a client if ShutdownTwitchBot dropped the old one, initializes it once with
        /// credentials for the chat websocket on port 443 and '!' as the command prefix, and
        /// attaches its event handlers; a client that is already connected is reconnected instead
        /// of connected again.
        /// </summary>
        private void InitializeTwitchBot()
        {
            TwitchMod.DebugLog("Initializing Twitch Bot");

            if (m_TwitchClient == null)
            {
                m_TwitchClient = new TwitchLib.Unity.Client();
            }

            if (!m_TwitchClient.IsInitialized)
            {
                this.m_lastDebugMessage = "Initializing Twitch";

                var _settings = TwitchMod.Settings;
                // The channel name is also passed as the login user name.
                ConnectionCredentials credentials = new ConnectionCredentials(_settings.TwitchChannel, _settings.TwitchOAuthToken, "irc-ws.chat.twitch.tv", 443, false);
                m_TwitchClient.Initialize(credentials, _settings.TwitchChannel, '!', '!', true);

                // Handlers are attached only inside the IsInitialized branch, so a client that is
                // already initialized does not receive them twice.
                m_TwitchClient.OnMessageReceived += M_TwitchClient_OnMessageReceived;
                m_TwitchClient.OnJoinedChannel += M_TwitchClient_OnJoinedChannel;
                m_TwitchClient.OnConnectionError += M_TwitchClient_OnConnectionError;
                m_TwitchClient.OnLog += M_TwitchClient_OnLog;
            }

            if (!m_TwitchClient.IsConnected)
            {
                m_TwitchClient.Connect();
            }
            else
            {
                m_TwitchClient.Reconnect();
            }
        }

        /// <summary>
        /// Disconnects only an initialized client, but drops the reference either way, so the next
        /// InitializeTwitchBot builds a new client that starts uninitialized and gets its handlers
        /// again.
        /// </summary>
        private void ShutdownTwitchBot()
        {
            TwitchMod.DebugLog("Shutting Down Twitch Bot");

            if (m_TwitchClient != null)
            {
                if (m_TwitchClient.IsInitialized)
                {
                    m_TwitchClient.Disconnect();
                }

                this.m_TwitchClient = null;
            }
        }

        /// <summary>
        /// Backs the overlay Connect button: a full shutdown followed by a new client, rather than
        /// a reconnect of the old one.
        /// </summary>
        public void ReinitializeTwitchBot()
        {
            ShutdownTwitchBot();
            InitializeTwitchBot();
        }

        /// <summary>
        /// Reconnects the existing client without rebuilding it, and does nothing once the client
        /// has been shut down.
        /// </summary>
        private void TwitchReconect()
        {
            this.m_lastDebugMessage = "Reconnecting to Twitch";

            if (m_TwitchClient != null)
            {
                m_TwitchClient.Reconnect();
            }
        }

        private void M_TwitchClient_OnLog(object sender, TwitchLib.Client.Events.OnLogArgs e)
        {
            // Each event adds one line and the loop drops the oldest from the front, so at most
            // ten remain; DrawDebugWindow prints them newest first.
            this.m_logMessages.Add(e.Data);

            while (m_logMessages.Count > 10)
                m_logMessages.RemoveAt(0);
        }

        private void M_TwitchClient_OnConnectionError(object sender, TwitchLib.Client.Events.OnConnectionErrorArgs e)
        {
            TwitchMod.DebugLog("Connection Error: " + e.Error.Message);
            // Shown as the top line of the debug window.
            this.m_lastDebugMessage = e.Error.Message;
        }

        private void M_TwitchClient_OnJoinedChannel(object sender, TwitchLib.Client.Events.OnJoinedChannelArgs e)
        {
            this.m_lastDebugMessage = "Joined " + e.Channel;
        }

        /// <summary>
        /// A message counts as a command when, after trimming, it starts with "!" and is longer
        /// than two characters; the first word, lowercased and without "!", is the command. For
        /// "!move ne 2" that gives cmd "move" and args ["!move", "ne", "2"]. pf-help and pf-enemies
        /// are always answered, the rest only while a familiar buff is tracked, and any exception
        /// is caught and shown in the debug window.
        /// </summary>
        private void M_TwitchClient_OnMessageReceived(object sender, TwitchLib.Client.Events.OnMessageReceivedArgs e)
        {
            try
            {
                // The channel owner, compared in lowercase, may use move, transform and cast
                // without holding control.
                var channel = TwitchMod.Settings.TwitchChannel.ToLower();
                var message = e.ChatMessage.Message.Trim();

                if (message.StartsWith("!") && message.Length > 2)
                {
                    var args = message.Split(' ');
                    var cmd = args[0].ToLower().Substring(1);
                    var sender_name = e.ChatMessage.DisplayName.ToLower();

                    if (cmd == "pf-help")
                    {
                        m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder] Read more and get help at https://mods.example/projects/pathfinder-kingmaker-twitch-mod/");
                    }
                    if (cmd == "pf-enemies")
                    {
                        // pf-enemies reports the main character's remembered enemies: the name and
                        // HP left for loaded units, or just the name for references.
                        if (Game.Instance.Player.MainCharacter.Value.Memory == null)
                        {
                            m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder] Memory: null");
                        }
                        else if (Game.Instance.Player.MainCharacter.Value.Memory.Enemies == null)
                        {
                            m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder] Enemies is null");
                        }
                        else
                        {
                            string msg = "Enemies (" + Game.Instance.Player.MainCharacter.Value.Memory.Enemies.Count + "): ";

                            foreach (var unit in Game.Instance.Player.MainCharacter.Value.Memory.Enemies)
                            {
                                if (unit.Unit != null)
                                {
                                    msg += "Unit: " + unit.Unit.CharacterName + "(" + unit.Unit.HPLeft + ")";
                                }
                                else if (unit.UnitReference != null)
                                {
                                    msg += "Ref: " + unit.UnitReference.Value.CharacterName;
                                }
                            }

                            m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder] " + msg);
                        }
                    }

                    if (m_activeFamiliarBuff != null)
                    {
                        if (cmd == "control")
                        {
                            // Control is free once the timer has run out or nobody holds it;
                            // subscribers get FamiliarControlTime times SubControlMultiplier, so
                            // 60 seconds with a multiplier of 2 gives 120.
                            if (m_controllerTime <= 0.0f || m_currentController == null)
                            {
                                // set the familiar controller
                                foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
                                {
                                    fam.SetName(e.ChatMessage.DisplayName);
                                }

                                // Stored lowercased so that later comparisons with lowercased
                                // sender names match.
                                m_currentController = e.ChatMessage.DisplayName.ToLower();

                                // modify remaining control time if subscriber
                                if (e.ChatMessage.IsSubscriber)
                                {
                                    m_controllerTime = TwitchMod.Settings.FamiliarControlTime * TwitchMod.Settings.SubControlMultiplier;
                                }
                                else
                                {
                                    m_controllerTime = TwitchMod.Settings.FamiliarControlTime;
                                }

                                // change to leopard form if not sub
                                if (!e.ChatMessage.IsSubscriber)
                                {
                                    // Non-subscribers have each familiar changed to the leopard
                                    // form with the flag false, except units whose blueprint name
                                    // contains "AnimalCompanionUnit".
                                    foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
                                    {
                                        if (!fam.SpawnedUnit.Blueprint.name.Contains("AnimalCompanionUnit"))
                                        {
                                            fam.TransformFamiliar("leopard", false);
                                        }
                                    }
                                }

                                m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder] " + m_currentController + " is now in control!");
                            }
                            else
                            {
                                // The holder keeps control until the timer reaches zero; this
                                // reply names them.
                                m_TwitchClient.SendMessage(e.ChatMessage.Channel, "[Pathfinder]" + m_currentController + " already has control. Wait your turn!");
                            }
                        }
                        if (cmd == "transform")
                        {
                            if (args.Length < 2)
                            {
                                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] Usage !transform <leopard|mammoth|etc>");
                            }
                            else if (sender_name != channel && sender_name != m_currentController)
                            {
                                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] " + m_currentController + " is currently controller the familiar. Use !control when the time runs out to take control!");
                            }
                            else
                            {
                                foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
                                {
                                    // The second argument is true for subscribers and for the
                                    // broadcaster.
                                    fam.TransformFamiliar(args[1], e.ChatMessage.IsSubscriber || e.ChatMessage.IsBroadcaster);
                                }
                            }
                        }
                        if (cmd == "move")
                        {
                            if (args.Length < 2)
                            {
                                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] Usage !move <n|s|e|w|nw|ne|sw|se|player> (amount)");
                            }
                            else if (sender_name != channel && sender_name != m_currentController)
                            {
                                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] " + m_currentController + " is currently controller the familiar. Use !control when the time runs out to take control!");
                            }
                            else
                            {
                                float moveAmount = 1.0f;

                                if (args.Length > 2)
                                {
                                    moveAmount = (float)Convert.ToDouble(args[2]);
                                }

                                foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
                                {
                                    Vector3 pos = fam.SpawnedUnit.Position;

                                    // The letters are tested independently, so "ne" adds to both z
                                    // and x; z runs north to south and x runs east to west.
                                    // "player" contains an 'e' and shifts x, but the position is
                                    // then replaced by the owner's.
                                    if (args[1].Contains("n"))
                                    {
                                        pos.z += moveAmount;
                                    }
                                    if (args[1].Contains("s"))
                                    {
                                        pos.z -= moveAmount;
                                    }
                                    if (args[1].Contains("e"))
                                    {
                                        pos.x += moveAmount;
                                    }
                                    if (args[1].Contains("w"))
                                    {
                                        pos.x -= moveAmount;
                                    }
                                    if (args[1] == "player")
                                    {
                                        pos = fam.Owner.Unit.Position;
                                    }

                                    // Queues a move command on the spawned unit instead of setting
                                    // its position directly.
                                    fam.SpawnedUnit.Commands.AddToQueue(new UnitMoveTo(pos));
                                }
                            }
                        }
                        if (cmd == "cast")
                        {
                            DoCast(args, e.ChatMessage);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                this.m_lastDebugMessage = x.Message;
                this.m_logMessages.Add(x.Message);
            }
        }

        /// <summary>
        /// Returns the lowest level across all spell lists and pretend levels, because a spell
        /// counts at its cheapest class. It returns -1 when the spell is on no list.
        /// </summary>
        private int CalculateSpellLevel(BlueprintAbility spell)
        {
            int minLevel = -1;

            foreach (var spellList in spell.GetComponents<SpellListComponent>())
            {
                if (minLevel == -1 || spellList.SpellLevel < minLevel)
                {
                    minLevel = spellList.SpellLevel;
                }
            }

            // Pretend levels compete with list levels; for example wizard 3, cleric 4 and a
            // pretend level of 2 give 2.
            foreach (var pretendLevel in spell.GetComponents<PretendSpellLevel>())
            {
                if (minLevel == -1 || pretendLevel.SpellLevel < minLevel)
                {
                    minLevel = pretendLevel.SpellLevel;
                }
            }

            return minLevel;
        }

        /// <summary>
        /// A CSV level wins over a computed one; otherwise the lowest computed level is stored
        /// under the blueprint name so the components are read only once per spell.
        /// </summary>
        private int GetSpellLevel(BlueprintAbility spell)
        {
            string name = spell.name;

            if (!m_spellLevels.ContainsKey(name))
            {
                int result = CalculateSpellLevel(spell);

                // Abilities on no spell list count as level 5, so they still face MaxSpellLevel
                // and spell-point costs.
                if (result == -1)
                    result = 5;

                m_spellLevels[name] = result;
            }

            return m_spellLevels[name];
        }

        /// <summary>
        /// Checks run in order: game mode, arguments, sender, spell exists, level cap, spell
        /// points, cooldown. Each failure replies in chat and stops before any state changes.
        /// </summary>
        private void DoCast(string[] args, ChatMessage chatMessage)
        {
            var sender_name = chatMessage.DisplayName.ToLower();
            var channel_name = chatMessage.Channel.ToLower();

            if (!ShouldAllowCasting())
            {
                m_TwitchClient.SendMessage(chatMessage.Channel, "[Pathfinder] Cannot cast in current game mode.");
                return;
            }

            if (args.Length < 2)
            {
                m_TwitchClient.SendMessage(chatMessage.Channel, "[Pathfinder] Usage: !cast <spell> (self|player|enemy)");
                return;
            }

            // Same name-only rule as move and transform: the channel owner or the current
            // controller may cast.
            if (sender_name != channel_name && sender_name != m_currentController)
            {
                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] " + m_currentController + " is currently controller the familiar. Use !control when the time runs out to take control!");
                return;
            }

            var bp = GetBlueprintAbilityByName(args[1]);

            if (bp == null)
            {
                m_TwitchClient.SendMessage(TwitchMod.Settings.TwitchChannel, "[Pathfinder] That spell doesn't exist! Sorry!");
                return;
            }

            int spellLevel = GetSpellLevel(bp);

            TwitchMod.DebugLog("Spell " + args[1] + " " + spellLevel);

            if (spellLevel > TwitchMod.Settings.MaxSpellLevel)
            {
                m_TwitchClient.SendMessage(chatMessage.Channel, "[Pathfinder] Spell is above the level allowed by this streamer.");
                return;
            }

            // With 2 points a level 3 spell is refused, while level 0 spells always pass this
            // check.
            if (TwitchMod.Settings.UseSpellPoints && spellLevel > m_spellPoints)
            {
                m_TwitchClient.SendMessage(chatMessage.Channel, "[Pathfinder] Not enough spell points! Wait for your points to recharge.");
                return;
            }

            if (m_spellCoolDown > 0)
            {
                m_TwitchClient.SendMessage(chatMessage.Channel, "[Pathfinder] Spell is on cooldown! Wait for the cooldown to end.");
                return;
            }

            // The cooldown starts before any target is resolved, so a cast whose target is missing
            // or out of range still waits it out. With SpellCooldown 10 and SubCooldownScale 0.5 a
            // subscriber waits 5 seconds; the floor of 3 applies when the product is lower.
            if (chatMessage.IsSubscriber)
            {
                m_spellCoolDown = Mathf.Max(TwitchMod.Settings.SpellCooldown * TwitchMod.Settings.SubCooldownScale, 3.0f);
            }
            else
            {
                m_spellCoolDown = Mathf.Max(TwitchMod.Settings.SpellCooldown, 3.0f);
            }

            // Each familiar component casts on its own, so with several familiars one command
            // yields several casts.
            foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
            {
                if (fam.SpawnedUnit != null)
                {
                    // The spell is added to the familiar as an ability fact on first use and the
                    // same fact is reused afterwards; Hidden is set on each cast.
                    Kingmaker.UnitLogic.Abilities.Ability abilityData = fam.SpawnedUnit.Abilities.GetFact(bp) as Kingmaker.UnitLogic.Abilities.Ability;

                    if (abilityData == null)
                    {
                        abilityData = fam.SpawnedUnit.Abilities.AddFact(bp) as Kingmaker.UnitLogic.Abilities.Ability;
                    }

                    if (abilityData != null)
                    {
                        abilityData.Hidden = true;
                        TargetWrapper target = null;

                        // With no target word the familiar targets itself.
                        if (args.Length <= 2)
                        {
                            target = fam.SpawnedUnit;
                        }
                        else
                        {
                            string t = args[2].ToLower();

                            if (t == "self")
                            {
                                target = fam.SpawnedUnit;
                            }
                            else if (t == "player")
                            {
                                target = fam.Owner.Unit;
                            }
                            else if (t == "enemy")
                            {
                                // Picks the nearest remembered enemy that is a loaded unit by
                                // squared distance; enemies at 9 and 16 pick the one at 9.
                                var memory = Game.Instance.Player.MainCharacter.Value.Memory;
                                target = null;

                                foreach (var unit in memory.Enemies)
                                {
                                    if (unit.Unit != null)
                                    {
                                        if (target == null || fam.SpawnedUnit.SqrDistanceTo(unit.Unit) < fam.SpawnedUnit.SqrDistanceTo(target.Unit))
                                        {
                                            target = unit.Unit;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Any other word of three or more characters is a name prefix:
                                // party members are checked first, with the last match in party
                                // order winning, then the nearest remembered enemy whose name
                                // starts with it. Shorter words find no target.
                                if (t.Length > 2)
                                {
                                    var memory = Game.Instance.Player.MainCharacter.Value.Memory;
                                    target = null;

                                    foreach (var unit in Game.Instance.Player.Party)
                                    {
                                        if (unit.CharacterName.ToLower().StartsWith(t))
                                        {
                                            target = unit;
                                        }
                                    }

                                    if (target == null)
                                    {
                                        foreach (var unit in memory.Enemies)
                                        {
                                            if (unit.Unit != null && unit.Unit.CharacterName.ToLower().StartsWith(t))
                                            {
                                                if (target == null || fam.SpawnedUnit.SqrDistanceTo(unit.Unit) < fam.SpawnedUnit.SqrDistanceTo(target.Unit))
                                                {
                                                    target = unit.Unit;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (target == null)
                        {
                            m_TwitchClient.SendMessage(chatMessage.Channel, "Target not found!");
                            continue;
                        }

                        // Compares squared values to skip a square root; a SpellRange of 10 allows
                        // a squared distance up to 100.
                        if (fam.SpawnedUnit.SqrDistanceTo(target.Unit) > TwitchMod.Settings.SpellRange * TwitchMod.Settings.SpellRange)
                        {
                            m_TwitchClient.SendMessage(chatMessage.Channel, "Target out of range.");
                            continue;
                        }

                        // The cast goes through the rulebook as a RuleCastSpell with the chosen
                        // target, and points are charged once per familiar that reaches this line.
                        Kingmaker.RuleSystem.Rulebook.Trigger(new RuleCastSpell(abilityData, target));

                        if (TwitchMod.Settings.UseSpellPoints)
                        {
                            m_spellPoints -= spellLevel;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any existing buff is removed first, so this creates a fresh familiar, or none outside the
        /// default game mode. Spell points, recharge time, controller and cooldown all reset to
        /// their starting values.
        /// </summary>
        private void AddFamiliarBuff()
        {
            RemoveFamiliarBuff();

            TwitchMod.DebugLog("Adding Familiar Buff");

            var mainChar = Game.Instance.Player.MainCharacter.Value;

            // Refuses unless the current mode is exactly Default, which also rules out dialogs and
            // cutscenes.
            if (Game.Instance.CurrentMode != GameModeType.Default)
            {
                this.m_lastDebugMessage = "Cannot create familiar at the moment";
                return;
            }

            if (m_activeFamiliarBuff != null)
            {
                this.m_lastDebugMessage = "Familiar already active";
                return;
            }

            this.m_lastDebugMessage = "Adding Familiar buff";
            // The buff is given a long duration and then made permanent once it activates.
            m_activeFamiliarBuff = mainChar.Buffs.AddBuff(AddTwitchFamiliarBuff, mainChar, new TimeSpan(10, 10, 10, 10, 10), null);

            if (m_activeFamiliarBuff != null)
            {
                m_activeFamiliarBuff.Activate();
                m_activeFamiliarBuff.IsFromSpell = false;
                m_activeFamiliarBuff.IsSuppressed = false;
                m_activeFamiliarBuff.MakePermanent();
            }

            m_spellPoints = TwitchMod.Settings.MaxSpellPoints;
            m_spellPointRechargeTime = TwitchMod.Settings.SpellPointRecharge;

            m_currentController = null;
            m_controllerTime = 0.0f;
            m_spellCoolDown = 0.0f;
        }

        /// <summary>
        /// Clears both the tracked buff and any copies left on the main character, for example from
        /// a loaded save, then destroys the spawned familiar units. With no main character loaded,
        /// only the tracked buff is cleared.
        /// </summary>
        private void RemoveFamiliarBuff()
        {
            TwitchMod.DebugLog("Removing Familiar Buff");
            this.m_lastDebugMessage = "Removing familiar buff";

            UnitEntityData mainChar = Game.Instance.Player.MainCharacter.Value;

            if (m_activeFamiliarBuff != null)
            {
                m_activeFamiliarBuff.Remove();
                m_activeFamiliarBuff.Deactivate();
                m_activeFamiliarBuff = null;
            }

            if (mainChar == null)
            {
                return;
            }

            // Removal by blueprint handles the usual case; the scan below catches any further
            // facts with the same blueprint and collects them first, because removing inside the
            // foreach would change the collection being enumerated.
            mainChar.Buffs.RemoveFact(AddTwitchFamiliarBuff);

            var factsToRemove = new List<Fact>();

            foreach (var fact in mainChar.Buffs.RawFacts)
            {
                if (fact.Blueprint == AddTwitchFamiliarBuff)
                {
                    factsToRemove.Add(fact);
                }
            }

            foreach (var fact in factsToRemove)
            {
                mainChar.Buffs.RemoveFact(fact);
            }

            AddTwitchFamiliar.DestroyAllFamiliarUnits();
        }

        /// <summary>
        /// Restores the familiar name to "Twitch" and sets control time to -1, so the next !control
        /// is accepted and the overlay shows the !control hint again.
        /// </summary>
        void ClearController()
        {
            if (m_activeFamiliarBuff != null)
            {
                foreach (var fam in m_activeFamiliarBuff.SelectComponents<AddTwitchFamiliar>())
                {
                    fam.SetName("Twitch");
                }
            }

            m_currentController = null;
            m_controllerTime = -1.0f;
            m_spellCoolDown = 0.0f;
        }

        public void OnAreaBeginUnloading()
        {
        }

        /// <summary>
        /// After an area loads, re-links m_activeFamiliarBuff to the familiar buff found on the
        /// main character, so commands and timers work again; the last match wins. It reads
        /// AddTwitchFamiliarBuff.AssetGuid, so it relies on the blueprint being registered. Timers
        /// and controller are left as they were.
        /// </summary>
        public void OnAreaDidLoad()
        {
            TwitchMod.DebugLog("[TwitchBotManager] OnAreaDidLoad");

            UnitEntityData mainChar = Game.Instance.Player.MainCharacter.Value;

            if (mainChar == null || mainChar.Buffs == null || mainChar.Buffs.Count == 0)
            {
                return;
            }

            foreach (var fact in mainChar.Buffs)
            {
                if (fact.Blueprint.AssetGuid == TwitchBotManager.AddTwitchFamiliarBuff.AssetGuid)
                {
                    m_activeFamiliarBuff = fact as Kingmaker.UnitLogic.Buffs.Buff;
                    TwitchMod.DebugLog("[TwitchBotManager] Updating reference to loaded buff");
                }
            }
        }

        /// <summary>
        /// Until blueprint registration succeeds, Update returns early, so timers and the overlay
        /// hotkey do not run. With SpellPointRecharge 30 and 2 of 5 points, one point is added
        /// every 30 seconds until 5; the timer restarts at full each time, dropping any overshoot.
        /// </summary>
        public void Update()
        {
            if (!HasInitializedBlueprints)
            {
                if (!InitializeBlueprintsIfReady())
                {
                    return;
                }
            }

            if (m_activeFamiliarBuff != null)
            {
                if (m_controllerTime > 0)
                {
                    m_controllerTime -= Time.deltaTime;
                }

                if (m_spellCoolDown > 0)
                {
                    m_spellCoolDown -= Time.deltaTime;
                }

                if (TwitchMod.Settings.UseSpellPoints && m_spellPoints < TwitchMod.Settings.MaxSpellPoints)
                {
                    m_spellPointRechargeTime -= Time.deltaTime;

                    if (m_spellPointRechargeTime <= 0)
                    {
                        m_spellPoints += 1;
                        m_spellPointRechargeTime = TwitchMod.Settings.SpellPointRecharge;
                    }
                }
            }

            // Ctrl, Shift and the configured key together toggle the overlay; GetKeyDown fires
            // once per press, while the modifiers only need to be held.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (Input.GetKeyDown(TwitchMod.Settings.OverlayHotKey))
                    {
                        m_showOverlay = !m_showOverlay;
                    }
                }
            }
        }

        private void DrawDebugWindow(int windowId)
        {
            // The top 20 pixels act as the drag handle; the large width covers any window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
            GUILayout.BeginVertical();
            {
                GUILayout.Label(m_lastDebugMessage);

                if (m_TwitchClient == null)
                {
                    GUILayout.Label("Twitch Client: Not Active");
                }
                else
                {
                    GUILayout.Label("IsConnected: " + m_TwitchClient.IsConnected);
                    // Shows "-" until a channel has been joined.
                    String streamer = m_TwitchClient.JoinedChannels.Count > 0 ? m_TwitchClient.JoinedChannels[0].Channel : "-";
                    GUILayout.Label("Channel: " + streamer);
                    m_debugScrollPosition = GUILayout.BeginScrollView(m_debugScrollPosition, false, true, GUILayout.ExpandWidth(true), GUILayout.Height(200));

                    for (int i = m_logMessages.Count - 1; i >= 0; i--)
                    {
                        GUILayout.Label(m_logMessages[i]);
                    }

                    GUILayout.EndScrollView();
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws three rows: the buttons, the familiar status and a help line with the level cap.
        /// </summary>
        private void DrawOverlayWindow(int windowId)
        {
            GUI.DragWindow(new Rect(0, 0, 10000, 24));

            GUILayout.BeginVertical();
            {
                GUILayout.BeginHorizontal();
                {
                    if (GUILayout.Button("Create"))
                    {
                        AddFamiliarBuff();
                    }

                    if (GUILayout.Button("Destroy"))
                    {
                        RemoveFamiliarBuff();
                        // Called again after RemoveFamiliarBuff because that method returns before
                        // destroying units when no main character is loaded.
                        AddTwitchFamiliar.DestroyAllFamiliarUnits();
                    }

                    if (GUILayout.Button("Reset"))
                    {
                        // Reset clears control and refills points but keeps the buff and its
                        // familiar.
                        ClearController();
                        m_spellPoints = TwitchMod.Settings.MaxSpellPoints;
                        m_spellPointRechargeTime = TwitchMod.Settings.SpellPointRecharge;
                    }

                    if (GUILayout.Button("Debug"))
                    {
                        m_showDebug = !m_showDebug;
                    }

                    if (GUILayout.Button("Connect"))
                    {
                        ReinitializeTwitchBot();
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                {
                    if (!ShouldShowFamiliar())
                    {
                        GUILayout.Label("Familiar currently disabled.", m_darkLabelStyle);
                    }
                    else if (m_activeFamiliarBuff == null)
                    {
                        GUILayout.Label("No familiar active.", m_darkLabelStyle);
                    }
                    else
                    {
                        if (m_currentController == null)
                        {
                            GUILayout.Label("No owner: Take control using !control", m_darkLabelStyle);
                        }
                        else
                        {
                            // The cast to int truncates, so 12.7 seconds shows as 12.
                            GUILayout.Label("Owner: " + m_currentController + " (" + ((int)m_controllerTime) + "s)", m_darkLabelStyle);
                        }

                        if (TwitchMod.Settings.UseSpellPoints)
                        {
                            if (m_spellPoints < TwitchMod.Settings.MaxSpellPoints)
                            {
                                GUILayout.Label("Pts: " + m_spellPoints + " (" + ((int)m_spellPointRechargeTime) + "s)", m_darkLabelStyle, GUILayout.Width(80));
                            }
                            else
                            {
                                GUILayout.Label("Pts: " + m_spellPoints, m_darkLabelStyle, GUILayout.Width(80));
                            }
                        }
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                {
                    if (!ShouldAllowCasting())
                    {
                        GUILayout.Label("Help: Casting currently disabled.", m_darkLabelStyle);
                    }
                    else if (m_currentController == null || m_controllerTime <= 0.0f)
                    {
                        GUILayout.Label("Help: Type !control to control the familiar", m_darkLabelStyle);
                    }
                    else if (m_spellCoolDown > 0)
                    {
                        GUILayout.Label("Help: Spell Cooldown " + ((int)m_spellCoolDown) + "s", m_darkLabelStyle);
                    }
                    else
                    {
                        GUILayout.Label("Help: !cast (spell) [player|enemy|self|<target>]", m_darkLabelStyle);
                    }

                    GUILayout.Label("Max Lvl: " + TwitchMod.Settings.MaxSpellLevel, m_darkLabelStyle, GUILayout.Width(80));
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws the overlay, titled with the client's user name and join status, and the debug
        /// window only while the overlay is shown. The overlay is pushed back inside the camera's
        /// pixel area when dragged past the right or bottom edge, and the custom window style is
        /// swapped in only around the overlay call and then restored.
        /// </summary>
        private void OnGUI()
        {
            if (m_showOverlay)
            {
                // show the connection status in the window title
                string user = m_TwitchClient != null ? m_TwitchClient.TwitchUsername : "";
                string status = "Disconnected";

                if (m_TwitchClient != null)
                {
                    if (m_TwitchClient.JoinedChannels.Count > 0)
                    {
                        status = "In Channel";
                    }
                    else
                    {
                        status = "Joining Channel";
                    }
                }

                if (this.m_overlayWindowRect.xMax > Camera.main.pixelWidth)
                {
                    this.m_overlayWindowRect.x = Camera.main.pixelWidth - m_overlayWindowRect.width;
                }

                if (this.m_overlayWindowRect.yMax > Camera.main.pixelHeight)
                {
                    this.m_overlayWindowRect.y = Camera.main.pixelHeight - m_overlayWindowRect.height;
                }

                // The window style is saved so the debug window and other GUI drawn later in this
                // frame keep the original skin.
                GUIStyle originalWindowStyle = GUI.skin.window;
                GUI.skin.window = m_mainWindowStyle;

                // 8002 and 8001 are distinct window ids so the two windows keep separate state.
                m_overlayWindowRect = GUILayout.Window(8002, m_overlayWindowRect, DrawOverlayWindow, "Twitch - " + user + " - " + status);

                GUI.skin.window = originalWindowStyle;

                if (m_showDebug)
                {
                    m_debugWindowRect = GUILayout.Window(8001, m_debugWindowRect, DrawDebugWindow, "Twitch Mod Status");
                }
            }
        }
    }
}
