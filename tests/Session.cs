using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingmaker;
using Kingmaker.EntitySystem.Entities;
using KingmakerTwitchBot.Example;
using Xunit;

// The mod keeps static state (its settings, its blueprints), and so do the stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KingmakerTwitchBot.Tests
{
    /// <summary>The start's host with a fresh world and its own copy of the mod folder, the console captured.</summary>
    public sealed class Session : IDisposable
    {
        public const string Connected = "<TwitchChannel>streamer</TwitchChannel><TwitchOAuthToken>oauth:abc</TwitchOAuthToken>";

        private readonly TextWriter m_Console = Console.Out;
        private readonly StringWriter m_Out = new StringWriter();

        /// <param name="settings">The elements of the mod folder's Settings.xml, or null for none.</param>
        public Session(string settings = Connected, bool start = true)
        {
            ModFolder = Directory.CreateTempSubdirectory("twitchmod").FullName;
            foreach (string file in Directory.GetFiles(Host.ModFolder, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "Settings.xml"))
            {
                string copy = Path.Combine(ModFolder, Path.GetRelativePath(Host.ModFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (settings != null)
                File.WriteAllText(Path.Combine(ModFolder, "Settings.xml"), "<TwitchBotSettings>" + settings + "</TwitchBotSettings>");
            Console.SetOut(m_Out);
            Host = new Host();
            if (start)
                Host.Start(ModFolder);
        }

        public Host Host { get; }
        public string ModFolder { get; }

        /// <summary>The familiar units: those the mod tagged.</summary>
        public static List<UnitEntityData> Familiars => Game.Instance.State.PlayerState.CrossSceneState.AllEntityData.OfType<UnitEntityData>().Where(u => u.FreeformData.HasValue("IsTwitchBotUnit")).ToList();

        /// <summary>Runs the host's commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int start = m_Out.GetStringBuilder().Length;
            foreach (string command in commands)
                Host.Execute(command);
            return m_Out.ToString().Substring(start);
        }

        /// <summary>What the bot said in chat while the commands ran.</summary>
        public List<string> BotSays(params string[] commands)
        {
            return Run(commands).Split('\n').Where(l => l.Contains(" (bot): ")).Select(l => l.Substring(l.IndexOf(" (bot): ") + 8).TrimEnd('\r')).ToList();
        }

        public void Dispose()
        {
            Console.SetOut(m_Console);
            Directory.Delete(ModFolder, true);
        }
    }
}
