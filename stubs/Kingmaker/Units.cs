// Stand-in for the game's units and their logic: entities, descriptors, facts, buffs, abilities,
// commands, rules and views, written from the mod's calls. Game.Log tells what happens to them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.UnitLogic;
using Kingmaker.UnitLogic.Abilities;
using Kingmaker.UnitLogic.Abilities.Blueprints;
using Kingmaker.UnitLogic.Buffs;
using Kingmaker.UnitLogic.Buffs.Blueprints;
using Kingmaker.UnitLogic.Commands;
using Kingmaker.Utility;
using Kingmaker.View;
using UnityEngine;

namespace Kingmaker.EntitySystem
{
    public class FreeformData : Dictionary<string, object>
    {
        public bool HasValue(string key) => ContainsKey(key);
    }

    public class EntityDataBase
    {
        public FreeformData FreeformData { get; } = new FreeformData();
        public bool IsDestroyed { get; private set; }

        /// <summary>Marks the entity; EntityDestroyer.Tick drops it.</summary>
        public void Destroy() => IsDestroyed = true;
    }
}

namespace Kingmaker.EntitySystem.Entities
{
    public class UnitEntityData : EntityDataBase
    {
        public UnitEntityData(BlueprintUnit blueprint, Vector3 position)
        {
            Blueprint = blueprint;
            Position = position;
            Descriptor = new UnitDescriptor(this);
            Buffs = new BuffCollection(Descriptor);
            Abilities = new AbilityCollection(Descriptor);
            Commands = new UnitCommands(this);
        }

        public BlueprintUnit Blueprint { get; }
        public Vector3 Position { get; set; }
        public UnitDescriptor Descriptor { get; }
        public UnitEntityView View { get; } = new UnitEntityView();
        public UnitMemory Memory { get; } = new UnitMemory();
        public BuffCollection Buffs { get; }
        public AbilityCollection Abilities { get; }
        public UnitCommands Commands { get; }
        public string CharacterName => Descriptor.CustomName ?? Blueprint.name;
        public int HPLeft => Descriptor.Stats.HitPoints.BaseValue;

        public float SqrDistanceTo(UnitEntityData other)
        {
            float x = Position.x - other.Position.x, y = Position.y - other.Position.y, z = Position.z - other.Position.z;
            return x * x + y * y + z * z;
        }
    }

    public struct UnitReference
    {
        public UnitReference(UnitEntityData unit)
        {
            Value = unit;
        }

        /// <summary>Null for an empty reference.</summary>
        public UnitEntityData Value { get; }

        public static implicit operator UnitReference(UnitEntityData unit) => new UnitReference(unit);
        public static implicit operator UnitEntityData(UnitReference reference) => reference.Value;
        public static bool operator ==(UnitReference a, UnitReference b) => a.Value == b.Value;
        public static bool operator !=(UnitReference a, UnitReference b) => a.Value != b.Value;
        public override bool Equals(object other) => other is UnitReference reference && reference == this;
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    public class UnitMemory
    {
        public List<UnitInfo> Enemies { get; } = new List<UnitInfo>();

        public class UnitInfo
        {
            public UnitInfo(UnitEntityData unit)
            {
                Unit = unit;
                UnitReference = unit;
            }

            public UnitEntityData Unit { get; }
            public UnitReference UnitReference { get; }
        }
    }
}

namespace Kingmaker.UnitLogic
{
    public class UnitDescriptor
    {
        public UnitDescriptor(UnitEntityData unit)
        {
            Unit = unit;
        }

        public UnitEntityData Unit { get; }
        public BlueprintFaction Faction { get; private set; }
        public UnitProgressionData Progression { get; } = new UnitProgressionData();
        public CharacterStats Stats { get; } = new CharacterStats();
        public string CustomName { get; set; }
        public UnitState State { get; } = new UnitState();

        public void SwitchFactions(BlueprintFaction faction) => Faction = faction;
    }

    public class UnitProgressionData
    {
        public int CharacterLevel { get; private set; }

        public void AddClassLevel(BlueprintCharacterClass characterClass) => CharacterLevel++;
    }

    public class CharacterStats
    {
        public ModifiableValue HitPoints { get; } = new ModifiableValue();
    }

    public class ModifiableValue
    {
        public int BaseValue { get; set; }
    }

    public class UnitState
    {
        public bool CanRemoveFromParty { get; set; }
    }

    public abstract class OwnedGameLogicComponent<T> : BlueprintComponent
    {
        public T Owner { get; internal set; }

        public virtual void OnEnable()
        {
        }

        public virtual void OnFactActivate()
        {
        }

        public virtual void OnFactDeactivate()
        {
        }

        public virtual void PostLoad()
        {
        }
    }

    public class Fact
    {
        public Fact(BlueprintScriptableObject blueprint, UnitDescriptor owner)
        {
            Blueprint = blueprint;
            Owner = owner;
        }

        public BlueprintScriptableObject Blueprint { get; }
        public UnitDescriptor Owner { get; }

        public IEnumerable<T> SelectComponents<T>() where T : class => Blueprint.GetComponents<T>();
    }
}

namespace Kingmaker.UnitLogic.Buffs
{
    public class Buff : Fact
    {
        private bool m_Active;

        public Buff(BlueprintBuff blueprint, UnitDescriptor owner) : base(blueprint, owner)
        {
        }

        public bool IsFromSpell { get; set; }
        public bool IsSuppressed { get; set; }

        /// <summary>Gives the buff's components their owner and activates them, once.</summary>
        public void Activate()
        {
            if (m_Active)
                return;
            m_Active = true;
            foreach (OwnedGameLogicComponent<UnitDescriptor> component in SelectComponents<OwnedGameLogicComponent<UnitDescriptor>>())
            {
                component.Owner = Owner;
                component.OnFactActivate();
            }
        }

        public void Deactivate()
        {
            if (!m_Active)
                return;
            m_Active = false;
            foreach (OwnedGameLogicComponent<UnitDescriptor> component in SelectComponents<OwnedGameLogicComponent<UnitDescriptor>>())
                component.OnFactDeactivate();
        }

        public void Remove() => Owner.Unit.Buffs.RemoveFact(this);

        /// <summary>Buffs here have no duration: they last until removed.</summary>
        public void MakePermanent()
        {
        }
    }

    public class BuffCollection : IEnumerable<Buff>
    {
        private readonly UnitDescriptor m_Owner;

        public BuffCollection(UnitDescriptor owner)
        {
            m_Owner = owner;
        }

        public List<Buff> RawFacts { get; } = new List<Buff>();
        public int Count => RawFacts.Count;

        /// <summary>Adds the buff and activates it.</summary>
        public Buff AddBuff(BlueprintBuff blueprint, UnitEntityData caster, TimeSpan? duration, object parameters)
        {
            Buff buff = new Buff(blueprint, m_Owner);
            RawFacts.Add(buff);
            Game.Log(m_Owner.Unit.CharacterName + " gains " + blueprint.Name);
            buff.Activate();
            return buff;
        }

        public void RemoveFact(BlueprintScriptableObject blueprint)
        {
            foreach (Buff buff in RawFacts.Where(b => b.Blueprint == blueprint).ToList())
                RemoveFact(buff);
        }

        public void RemoveFact(Fact fact)
        {
            if (fact is Buff buff && RawFacts.Remove(buff))
            {
                Game.Log(m_Owner.Unit.CharacterName + " loses " + ((BlueprintBuff)buff.Blueprint).Name);
                buff.Deactivate();
            }
        }

        public IEnumerator<Buff> GetEnumerator() => RawFacts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Kingmaker.UnitLogic.Abilities
{
    public class Ability : Fact
    {
        public Ability(BlueprintAbility blueprint, UnitDescriptor owner) : base(blueprint, owner)
        {
        }

        public bool Hidden { get; set; }
    }

    public class AbilityCollection
    {
        private readonly UnitDescriptor m_Owner;
        private readonly List<Ability> m_Facts = new List<Ability>();

        public AbilityCollection(UnitDescriptor owner)
        {
            m_Owner = owner;
        }

        public Fact GetFact(BlueprintScriptableObject blueprint) => m_Facts.FirstOrDefault(f => f.Blueprint == blueprint);

        public Fact AddFact(BlueprintScriptableObject blueprint)
        {
            Ability ability = new Ability((BlueprintAbility)blueprint, m_Owner);
            m_Facts.Add(ability);
            return ability;
        }
    }
}

namespace Kingmaker.UnitLogic.Commands
{
    public abstract class UnitCommand
    {
        public abstract void Run(UnitEntityData unit);
    }

    public class UnitMoveTo : UnitCommand
    {
        private readonly Vector3 m_Target;

        public UnitMoveTo(Vector3 target)
        {
            m_Target = target;
        }

        public override void Run(UnitEntityData unit)
        {
            unit.Position = m_Target;
            Game.Log(unit.CharacterName + " moves to " + m_Target);
        }
    }

    public class UnitCommands
    {
        private readonly UnitEntityData m_Unit;
        private readonly List<UnitCommand> m_Queue = new List<UnitCommand>();

        public UnitCommands(UnitEntityData unit)
        {
            m_Unit = unit;
        }

        public void AddToQueue(UnitCommand command) => m_Queue.Add(command);

        public void InterruptAll() => m_Queue.Clear();

        /// <summary>A command here finishes within its tick, so there is nothing left to drop.</summary>
        public void RemoveFinishedAndUpdateQueue()
        {
        }

        internal void RunNext()
        {
            if (m_Queue.Count == 0)
                return;
            UnitCommand command = m_Queue[0];
            m_Queue.RemoveAt(0);
            command.Run(m_Unit);
        }
    }
}

namespace Kingmaker.RuleSystem
{
    public abstract class RulebookEvent
    {
        public abstract void OnTrigger();
    }

    public static class Rulebook
    {
        public static T Trigger<T>(T evt) where T : RulebookEvent
        {
            evt.OnTrigger();
            return evt;
        }
    }
}

namespace Kingmaker.RuleSystem.Rules.Abilities
{
    public class RuleCastSpell : RuleSystem.RulebookEvent
    {
        public RuleCastSpell(Ability spell, TargetWrapper target)
        {
            Spell = spell;
            Target = target;
        }

        public Ability Spell { get; }
        public TargetWrapper Target { get; }

        public override void OnTrigger()
        {
            Game.Log(Spell.Owner.Unit.CharacterName + " casts " + Spell.Blueprint.name + " on " + Target.Unit.CharacterName);
        }
    }
}

namespace Kingmaker.Utility
{
    public class TargetWrapper
    {
        public TargetWrapper(UnitEntityData unit)
        {
            Unit = unit;
        }

        public UnitEntityData Unit { get; }

        public static implicit operator TargetWrapper(UnitEntityData unit) => unit == null ? null : new TargetWrapper(unit);
    }
}

namespace Kingmaker.View
{
    public class UnitEntityView
    {
        public void UpdateAsks()
        {
        }

        public void UpdateHighlight(bool raiseEvent)
        {
        }

        public void UpdateViewActive()
        {
        }
    }

    public static class FreePlaceSelector
    {
        private static Vector3 s_Center;

        public static void PlaceSpawnPlaces(int count, float radius, Vector3 center) => s_Center = center;

        public static Vector3 GetRelaxedPosition(int index, bool projectOnGround) => s_Center;
    }
}
