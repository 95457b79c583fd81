// Stand-in for the game Kingmaker: the game object, the player and party, entity state, areas, game
// modes and the event bus, written from the mod's calls. The host-side members build and run a world.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Area;
using Kingmaker.EntitySystem;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.GameModes;
using Kingmaker.PubSubSystem;
using Kingmaker.UI.Selection;
using UnityEngine;

namespace Kingmaker
{
    public class Game
    {
        private readonly List<GameModeType> m_Modes = new List<GameModeType> { GameModeType.Default };

        public static Game Instance { get; set; }

        public Player Player { get; } = new Player();
        public GameState State { get; } = new GameState();
        public EntityCreator EntityCreator { get; } = new EntityCreator();
        public EntityDestroyer EntityDestroyer { get; } = new EntityDestroyer();
        public GameUI UI { get; } = new GameUI();
        public BlueprintArea CurrentlyLoadedArea { get; private set; }
        public AreaScene CurrentScene { get; private set; }
        public GameModeType CurrentMode => m_Modes.Count > 0 ? m_Modes[m_Modes.Count - 1] : GameModeType.None;

        public bool IsModeActive(GameModeType mode) => m_Modes.Contains(mode);

        /// <summary>Host side: the game log of what happened.</summary>
        public static void Log(string line) => Console.WriteLine("[game] " + line);

        /// <summary>Host side: starts a mode over the active ones.</summary>
        public void StartMode(GameModeType mode)
        {
            if (IsModeActive(mode))
                return;
            m_Modes.Add(mode);
            EventBus.RaiseEvent<IGameModeHandler>(h => h.OnGameModeStart(mode));
        }

        public void StopMode(GameModeType mode)
        {
            if (m_Modes.Remove(mode))
                EventBus.RaiseEvent<IGameModeHandler>(h => h.OnGameModeStop(mode));
        }

        /// <summary>Host side: unloads the current area and loads another.</summary>
        public void LoadArea(BlueprintArea area)
        {
            EventBus.RaiseEvent<ISceneHandler>(h => h.OnAreaBeginUnloading());
            CurrentlyLoadedArea = area;
            CurrentScene = new AreaScene { Blueprint = area };
            Log("Area " + area.name + " loaded");
            EventBus.RaiseEvent<ISceneHandler>(h => h.OnAreaDidLoad());
        }

        /// <summary>Host side: runs the next queued command of every unit.</summary>
        public void Tick()
        {
            foreach (UnitEntityData unit in State.PlayerState.CrossSceneState.AllEntityData.OfType<UnitEntityData>().ToList())
                unit.Commands.RunNext();
        }
    }

    public class Player
    {
        public UnitReference MainCharacter;
        public List<UnitEntityData> PartyCharacters { get; } = new List<UnitEntityData>();
        public List<UnitEntityData> Party => PartyCharacters;
        public int PartyLevel;

        public void AddCompanion(UnitEntityData unit)
        {
            PartyCharacters.Add(unit);
            Game.Log(unit.CharacterName + " joins the party");
        }

        public void DismissCompanion(UnitEntityData unit)
        {
            if (unit.Descriptor.State.CanRemoveFromParty && PartyCharacters.Remove(unit))
                Game.Log(unit.CharacterName + " leaves the party");
        }
    }

    public class GameState
    {
        public PlayerState PlayerState { get; } = new PlayerState();
    }

    public class PlayerState
    {
        public SceneEntitiesState CrossSceneState { get; } = new SceneEntitiesState();
    }

    public class SceneEntitiesState
    {
        public List<EntityDataBase> AllEntityData { get; } = new List<EntityDataBase>();
    }

    public class EntityCreator
    {
        public UnitEntityData SpawnUnit(BlueprintUnit blueprint, Vector3 position, Quaternion rotation, SceneEntitiesState state)
        {
            UnitEntityData unit = new UnitEntityData(blueprint, position);
            state.AllEntityData.Add(unit);
            Game.Log(unit.CharacterName + " appears at " + position);
            return unit;
        }
    }

    public class EntityDestroyer
    {
        public void Tick()
        {
            foreach (EntityDataBase entity in Game.Instance.State.PlayerState.CrossSceneState.AllEntityData.Where(e => e.IsDestroyed).ToList())
            {
                Game.Instance.State.PlayerState.CrossSceneState.AllEntityData.Remove(entity);
                Game.Log((entity as UnitEntityData)?.CharacterName + " is gone");
            }
        }
    }

    public class GameUI
    {
        public SelectionManager SelectionManager => SelectionManager.Instance;
    }
}

namespace Kingmaker.Blueprints.Area
{
    public class BlueprintArea : BlueprintScriptableObject
    {
        public bool IsCapital;
        public bool Peaceful;
    }

    public class AreaScene
    {
        public BlueprintArea Blueprint;
    }
}

namespace Kingmaker.GameModes
{
    public enum GameModeType
    {
        None,
        Default,
        Cutscene,
        Dialog,
        Pause,
        Kingdom,
    }
}

namespace Kingmaker.PubSubSystem
{
    public interface IGlobalSubscriber
    {
    }

    public interface ISceneHandler
    {
        void OnAreaBeginUnloading();
        void OnAreaDidLoad();
    }

    public interface IGameModeHandler
    {
        void OnGameModeStart(GameModeType gameMode);
        void OnGameModeStop(GameModeType gameMode);
    }

    public static class EventBus
    {
        private static readonly List<object> s_Subscribers = new List<object>();

        public static void Subscribe(object subscriber) => s_Subscribers.Add(subscriber);

        public static void Unsubscribe(object subscriber) => s_Subscribers.Remove(subscriber);

        /// <summary>Host side: calls every subscriber of that kind, in the order they subscribed.</summary>
        public static void RaiseEvent<T>(Action<T> action)
        {
            foreach (T subscriber in s_Subscribers.OfType<T>().ToList())
                action(subscriber);
        }

        public static void Reset() => s_Subscribers.Clear();
    }
}

namespace Kingmaker.UI.Selection
{
    public class SelectionManager
    {
        public static SelectionManager Instance { get; } = new SelectionManager();

        public void RemoveSelection(UnitEntityData unit)
        {
        }

        public void UpdateSelectedUnits()
        {
        }
    }
}
