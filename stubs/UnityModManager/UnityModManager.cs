// Stand-in for Unity Mod Manager, the host program that loads mods into the game, written from the
// mod's calls. The host-side members load a mod folder, toggle and unload it, and draw and save its
// settings page.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Xml.Serialization;
using UnityEngine;

namespace UnityModManagerNet
{
    public static class UnityModManager
    {
        public static class Logger
        {
            public static void Log(string str, string prefix) => Console.WriteLine("[UMM] " + prefix + str);
        }

        public class ModEntry
        {
            public string Path;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry> OnSaveGUI;
            public Func<ModEntry, bool, bool> OnToggle;
            public Func<ModEntry, bool> OnUnload;

            /// <summary>Host side: the enable switch.</summary>
            public void Toggle(bool value) => OnToggle?.Invoke(this, value);

            /// <summary>Host side: unloads the mod.</summary>
            public void Unload() => OnUnload?.Invoke(this);

            /// <summary>Host side: draws the settings page on the "settings" screen.</summary>
            public string DrawSettings()
            {
                GUILayout.BeginScreen("settings");
                OnGUI?.Invoke(this);
                GUILayout.EndScreen();
                return GUILayout.Screens["settings"];
            }

            /// <summary>Host side: the Save button.</summary>
            public void Save() => OnSaveGUI?.Invoke(this);
        }

        public class ModSettings
        {
            public virtual void Save(ModEntry modEntry)
            {
            }

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings, new()
            {
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(modEntry.Path, "Settings.xml")))
                    new XmlSerializer(typeof(T)).Serialize(writer, data);
            }

            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                string path = System.IO.Path.Combine(modEntry.Path, "Settings.xml");
                if (!File.Exists(path))
                    return new T();
                using (StreamReader reader = new StreamReader(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>Host side: reads the folder's Info.json, loads its AssemblyName and calls its static EntryMethod.</summary>
        public static ModEntry LoadMod(string folder)
        {
            JsonElement info = JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(folder, "Info.json"))).RootElement;
            ModEntry entry = new ModEntry { Path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder)) + System.IO.Path.DirectorySeparatorChar };
            Assembly assembly = Assembly.LoadFile(System.IO.Path.Combine(entry.Path, info.GetProperty("AssemblyName").GetString()));
            string entryMethod = info.GetProperty("EntryMethod").GetString();
            int dot = entryMethod.LastIndexOf('.');
            MethodInfo method = assembly.GetType(entryMethod.Substring(0, dot)).GetMethod(entryMethod.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            bool loaded = (bool)method.Invoke(null, new object[] { entry });
            Logger.Log((loaded ? "Loaded " : "Failed to load ") + info.GetProperty("DisplayName").GetString() + " " + info.GetProperty("Version").GetString(), "");
            return entry;
        }
    }
}
