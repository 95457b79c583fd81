/*
 * Exercises the mod-manager entry points: toggling the mod, the settings page and saving. The
 * bot's presence is judged by whether it answers the help command and whether the overlay screen
 * has a Twitch header.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Kingmaker;
using Kingmaker.EntitySystem.Entities;
using KingmakerTwitchBot.Example;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class ModManagerTests
    {
        /// <summary>
        /// The bot's reply to the help command.
        /// </summary>
        private const string Help = "[Pathfinder] Read more and get help at https://mods.example/projects/pathfinder-kingmaker-twitch-mod/";

        [Fact]
        public void TogglingKeepsOneBotAndDisablingRemovesTheFamiliarAndDisconnects()
        {
            using Session session = new Session();
            session.Run("toggle on", "click 1");
            // Toggling on while already on leaves one overlay header, so one bot.
            Assert.Single(Regex.Matches(session.Run("screen"), "== Twitch - "));
            Assert.Equal(new[] { Help }, session.BotSays("chat alice !pf-help"));
            Assert.Single(Session.Familiars);

            // Turning off removes the familiar, its party place and the hero's buffs, silences the
            // bot and blanks the screen.
            session.Run("toggle off");
            Assert.Empty(Session.Familiars);
            Assert.Equal(new[] { "Aria", "Bram" }, Game.Instance.Player.Party.Select(u => u.CharacterName));
            Assert.Empty(Game.Instance.Player.MainCharacter.Value.Buffs);
            Assert.Empty(session.BotSays("chat alice !pf-help"));
            Assert.Equal("", session.Run("screen"));

            UnitReference hero = Game.Instance.Player.MainCharacter;
            // Without a main character, a round of on and off still leaves no bot answering.
            Game.Instance.Player.MainCharacter = default(UnitReference);
            session.Run("toggle on", "toggle off");
            Assert.Empty(session.BotSays("chat alice !pf-help"));

            Game.Instance.Player.MainCharacter = hero;
            session.Run("toggle on");
            Assert.Equal(new[] { Help }, session.BotSays("chat alice !pf-help"));
            // Unloading removes the familiar and stops the bot as toggling off does.
            session.Run("click 1", "unload");
            Assert.Empty(Session.Familiars);
            Assert.Empty(session.BotSays("chat alice !pf-help"));
        }

        [Fact]
        public void TheSettingsPageShowsAndTakesTheValuesAtOnce()
        {
            using Session session = new Session();
            string page = session.Run("settings");
            Assert.Contains("Twitch Username:  [1: streamer]  OAuth Token:  [2: *********]  [3 Get Token]  [4 Re-Connect]", page);
            Assert.Contains("[5: f]", page);
            Assert.Contains("Familiar Control Time (s):  [6: 120 of 30..600]   120  Sub Multiplier:  [7: 2 of 1..10]", page);
            Assert.Contains("Use Spell Points:   [13: x] On  Max Spell Points:  [14: 9 of 1..30]   9  Recharge Time (s):  [15: 12 of 1..60]   12", page);

            // Each typed value is cut to fit its field. The hotkey keeps the last character, and
            // numbers round down to their step: 247 to 240, 2.37 to 2.3 and -2.3 to -3.
            session.Run("set 1 other", "set 2 oauth:xyz", "set 5 ab", "set 6 247", "set 7 2.37", "set 12 -2.3");
            page = session.Run("settings");
            Assert.Contains("[1: other]  OAuth Token:  [2: *********]", page);
            Assert.Contains("[5: b]", page);
            Assert.Contains("[6: 240 of 30..600]", page);
            Assert.Contains("[7: 2.3 of 1..10]", page);
            Assert.Contains("[12: -3 of -5..5]", page);

            // Get Token asks Unity to open the token page.
            Assert.Contains("[Unity] OpenURL https://twitchapps.com/tmi/", session.Run("click 3"));
            session.Run("click 4");
            // Re-Connect uses the new name at once, while the file keeps the old channel until a
            // save.
            Assert.StartsWith("== Twitch - other - In Channel ==", session.Run("screen"));
            Assert.Contains("<TwitchChannel>streamer</TwitchChannel>", File.ReadAllText(Path.Combine(session.ModFolder, "Settings.xml")));
        }

        [Fact]
        public void SavingWritesTheSettingsReconnectsAndTheNextLoadReadsThem()
        {
            using Session session = new Session();
            session.Run("settings", "set 1 other", "set 6 450", "set 11 3", "save");
            Assert.StartsWith("== Twitch - other - In Channel ==", session.Run("screen"));
            XElement saved = XElement.Load(Path.Combine(session.ModFolder, "Settings.xml"));
            Assert.Equal("other", saved.Element("TwitchChannel").Value);
            Assert.Equal("3", saved.Element("MaxSpellLevel").Value);

            session.Run("toggle off", "settings", "set 1 third");
            // While the mod is off, saving writes the file without starting the bot.
            Assert.DoesNotContain("Initializing Twitch Bot", session.Run("save"));
            Assert.Equal("third", XElement.Load(Path.Combine(session.ModFolder, "Settings.xml")).Element("TwitchChannel").Value);

            // A fresh host reads the saved values back, with the spell level limited to 1..9.
            Host again = new Host();
            again.Start(session.ModFolder);
            string page = again.Mod.DrawSettings();
            Assert.Contains("[1: third]", page);
            Assert.Contains("[6: 450 of 30..600]", page);
            Assert.Contains("[11: 3 of 1..9]", page);
        }
    }
}
