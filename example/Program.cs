/*
 * Drives a console session against the game stubs. The constructor clears the shared static
 * engine, event bus and chat state, then builds a world into the static Game.Instance and
 * blueprint library. Start loads and enables the mod from a folder, and Main passes each console
 * line to Execute. Execute acts through chat, input, GUI, game mode, area or camera calls and then
 * usually advances one Frame. The constructor must run before Start, because the mod is loaded
 * into the world it builds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Kingmaker;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Area;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Blueprints.Classes.Spells;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.GameModes;
using Kingmaker.Localization;
using Kingmaker.PubSubSystem;
using Kingmaker.ResourceLinks;
using Kingmaker.UnitLogic.Abilities.Blueprints;
using Kingmaker.UnitLogic.Buffs.Blueprints;
using TwitchLib;
using UnityEngine;
using UnityModManagerNet;

namespace KingmakerTwitchBot.Example
{
    /// <summary>
    /// Plays the mod manager, the game and the chat viewers for the mod: builds a small world, loads
    /// the mod from its folder the mod manager's way and runs one command a line.
    /// </summary>
    public class Host
    {
        public const string Channel = "streamer";
        /// <summary>
        /// Used by Main when no folder argument is given. First throws if the assembly has no
        /// metadata with this key, and thrown here that surfaces when Host is first used.
        /// </summary>
        public static readonly string ModFolder = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

        /// <summary>
        /// The page that click and set act on. While it is "settings", every Frame redraws the
        /// settings page.
        /// </summary>
        private string m_Screen = "overlay";

        public UnityModManager.ModEntry Mod { get; private set; }

        /// <summary>
        /// The world: the creature forms, class and familiar buff the mod names by id, three spells, a
        /// main character and a companion, a near and a far remembered enemy, party level 4.
        /// </summary>
        public Host()
        {
            // Clears static state so that subscribers, chat and engine state from an earlier Host
            // do not carry over. Game.Instance must be set before Spawn runs, because Spawn goes
            // through it.
            EngineHost.Reset();
            EventBus.Reset();
            TwitchChat.Reset();
            Game.Instance = new Game();
            LocalizationManager.CurrentPack = new LocalizationPack();
            ResourcesLibrary.LibraryObject = new LibraryScriptableObject();
            LibraryScriptableObject library = ResourcesLibrary.LibraryObject;
            // Add indexes each blueprint by its AssetGuid, so lookups by these ids find them.
            // Their AddClassLevels components leave CharacterClass null.
            library.Add(BlueprintScriptableObject.Create<BlueprintUnit>("LeopardFamiliar", "54cf380dee486ff42b803174d1b9da1b", new AddClassLevels()));
            library.Add(BlueprintScriptableObject.Create<BlueprintUnit>("AnimalCompanionUnitWolf", "eab864d9ca3415644a792792fd81bf87", new AddClassLevels()));
            library.Add(BlueprintScriptableObject.Create<BlueprintUnit>("BearFamiliar", "a207eff7953731b44acf1a3fa4354c2d", new AddClassLevels()));
            library.Add(BlueprintScriptableObject.Create<BlueprintCharacterClass>("AnimalClass", "4cd1757a0eea7694ba5c933729a53920"));
            BlueprintBuff catBuff = BlueprintScriptableObject.Create<BlueprintBuff>("CatFamiliarBuff", "8e8b67284154a6d41bd6d0c336eda231");
            catBuff.FxOnStart = new PrefabLink { AssetId = "FamiliarAppears" };
            catBuff.FxOnRemove = new PrefabLink { AssetId = "FamiliarVanishes" };
            library.Add(catBuff);
            // The spell levels 1, 3 and 9 sit on each ability as a SpellListComponent.
            library.Add(BlueprintScriptableObject.Create<BlueprintAbility>("MageArmor", "9e1ad5d6f87d19e4d8883d63a6e35568", new SpellListComponent { SpellLevel = 1 }));
            library.Add(BlueprintScriptableObject.Create<BlueprintAbility>("Fireball", "2d81362af43aeac4387a3d4fced489c3", new SpellListComponent { SpellLevel = 3 }));
            library.Add(BlueprintScriptableObject.Create<BlueprintAbility>("MeteorSwarm", "5e1db2ef80ff361448549beeb7785791", new SpellListComponent { SpellLevel = 9 }));

            // Blueprints with a null guid stay out of the library. Add would use the guid as a
            // Dictionary key, and a null key throws.
            BlueprintFaction party = BlueprintScriptableObject.Create<BlueprintFaction>("Player", null);
            // Units stand on the x axis: the hero at 0, Bram at 2, Bandit at 10 and Troll at 150.
            // By SqrDistanceTo, the Bandit is 100 from the hero and the Troll is 22500.
            UnitEntityData hero = Spawn("Aria", 0, party, 40);
            Game.Instance.Player.MainCharacter = hero;
            Game.Instance.Player.AddCompanion(hero);
            Game.Instance.Player.AddCompanion(Spawn("Bram", 2, party, 30));
            BlueprintFaction mobs = BlueprintScriptableObject.Create<BlueprintFaction>("Mobs", null);
            // Only the hero's memory holds these enemies, and they never join the party.
            hero.Memory.Enemies.Add(new UnitMemory.UnitInfo(Spawn("Bandit", 10, mobs, 20)));
            hero.Memory.Enemies.Add(new UnitMemory.UnitInfo(Spawn("Troll", 150, mobs, 60)));
            Game.Instance.Player.PartyLevel = 4;
            // The bus was just cleared and the mod is not loaded yet, so nothing handles these
            // load events. The mod later finds Village only as CurrentlyLoadedArea.
            Game.Instance.LoadArea(BlueprintScriptableObject.Create<BlueprintArea>("Village", null));
        }

        private static UnitEntityData Spawn(string name, float x, BlueprintFaction faction, int hitPoints)
        {
            // Each unit gets its own unnamed-guid blueprint whose name becomes CharacterName.
            // Spawning adds it to CrossSceneState, so Game.Tick runs its queued commands.
            UnitEntityData unit = Game.Instance.EntityCreator.SpawnUnit(BlueprintScriptableObject.Create<BlueprintUnit>(name, null), new Vector3(x, 0, 0), default(Quaternion), Game.Instance.State.PlayerState.CrossSceneState);
            unit.Descriptor.SwitchFactions(faction);
            // HPLeft reads this base value.
            unit.Descriptor.Stats.HitPoints.BaseValue = hitPoints;
            return unit;
        }

        /// <summary>Loads the mod from its folder as the mod manager does, enables it and runs a frame.</summary>
        public void Start(string modFolder)
        {
            Mod = UnityModManager.LoadMod(modFolder);
            Mod.Toggle(true);
            // One frame runs before the first command is read.
            Frame();
        }

        /// <summary>
        /// Runs one command; every command but screen and settings runs a frame of 0.1 s after it.
        /// Screen repaints the overlay and settings draws the settings page, both without time passing.
        /// </summary>
        public void Execute(string line)
        {
            // Words are split on single spaces, so two spaces in a row give an empty word.
            string[] words = line.Trim().Split(' ');
            switch (words[0])
            {
                case "chat":
                    // "chat bob* hello there" gives viewer "bob", text "hello there" and a true
                    // flag. All trailing stars are trimmed. With no text, index 2 is out of range.
                    TwitchChat.Say(Channel, words[1].TrimEnd('*'), line.Trim().Split(' ', 3)[2], words[1].EndsWith("*"));
                    break;
                case "click":
                    GUILayout.Press(m_Screen, int.Parse(words[1]));
                    break;
                case "set":
                    // "set 2 hello world" sets field 2 to "hello world", with the words rejoined
                    // by single spaces.
                    GUILayout.Set(m_Screen, int.Parse(words[1]), string.Join(" ", words.Skip(2)));
                    break;
                case "keys":
                    Input.Hold(words.Skip(1).ToArray());
                    break;
                case "wait":
                    // Runs round(seconds / 0.1) - 1 frames here, and the Frame at the end adds one
                    // more. "wait 1" gives 9 + 1 = 10 frames. Zero, 0.1 or a negative value still
                    // gives one frame. The invariant culture makes "0.5" parse in any locale.
                    for (int i = (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / 0.1f); i > 1; i--)
                        Frame();
                    break;
                case "screen":
                    // Returns before Frame, so no time passes and units run no commands.
                    m_Screen = "overlay";
                    Console.Write(EngineHost.Repaint());
                    return;
                case "settings":
                    m_Screen = "settings";
                    // From now on Frame redraws this page, but only this call's output is printed.
                    Console.Write(Mod.DrawSettings());
                    return;
                case "save":
                    Mod.Save();
                    break;
                case "mode":
                    // The name is matched ignoring case. Any word other than "on" stops the mode.
                    // StartMode ignores a mode that is already active, and StopMode ignores an
                    // inactive one.
                    GameModeType mode = Enum.Parse<GameModeType>(words[1], true);
                    if (words[2] == "on")
                        Game.Instance.StartMode(mode);
                    else
                        Game.Instance.StopMode(mode);
                    break;
                case "area":
                    // The flags count wherever the words appear. "area capital" names the area
                    // "capital" and also sets IsCapital. Unlike at construction, the unload and
                    // load events now reach whatever the mod subscribed.
                    BlueprintArea area = BlueprintScriptableObject.Create<BlueprintArea>(words[1], null);
                    area.IsCapital = words.Contains("capital");
                    area.Peaceful = words.Contains("peaceful");
                    Game.Instance.LoadArea(area);
                    break;
                case "resize":
                    Camera.main.pixelWidth = int.Parse(words[1]);
                    Camera.main.pixelHeight = int.Parse(words[2]);
                    break;
                case "toggle":
                    // Any word other than "on" disables the mod.
                    Mod.Toggle(words[1] == "on");
                    break;
                case "unload":
                    Mod.Unload();
                    break;
                default:
                    // Every unknown word lands here, including "help" and an empty line. It prints
                    // usage and returns without a frame.
                    Console.WriteLine("Commands: chat <viewer>[*] <text> | click <n> | set <n> <value> | keys <key>... | wait <seconds> | screen | settings | save | mode <name> on|off | area <name> [capital] [peaceful] | resize <w> <h> | toggle on|off | unload");
                    return;
            }
            // The frame lets the engine and the game react to the command, and each unit runs one
            // queued command.
            Frame();
        }

        /// <summary>One frame: the settings page while it is open, the engine's Update and OnGUI, then a game tick.</summary>
        private void Frame()
        {
            if (m_Screen == "settings")
                Mod.DrawSettings();
            // The engine frame comes before the tick, so a unit command queued during Update or
            // OnGUI runs in this same Frame.
            EngineHost.Frame(0.1f);
            Game.Instance.Tick();
        }

        public static void Main(string[] args)
        {
            Host host = new Host();
            host.Start(args.Length > 0 ? args[0] : ModFolder);
            // Prints the usage list once at the start.
            host.Execute("help");
            string line;
            // A null line marks the end of input and ends the session.
            while ((line = Console.ReadLine()) != null)
            {
                // Only format, index and argument exceptions, including ArgumentNullException, are
                // printed before the loop goes on. Any other exception ends the program.
                try
                {
                    host.Execute(line);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
