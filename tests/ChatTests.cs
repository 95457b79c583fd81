/*
 * Checks the mod's Twitch chat side through a Session: joining the saved channel when enabled,
 * reconnecting with edited settings, a refused login, the status window's log, and which chat
 * commands get an answer. The window titles read back from the overlay show the channel and the
 * join state, so the tests assert on them.
 */
using System.Linq;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class ChatTests
    {
        [Fact]
        public void EnablingJoinsTheSavedChannelAndConnectReconnectsWithTheCurrentSettings()
        {
            using Session session = new Session();
            Assert.StartsWith("== Twitch - streamer - In Channel ==", session.Run("screen"));
            // click 4 opens the status window, and its first log line is the join.
            Assert.Contains("== Twitch Mod Status == (20, 80) 200x300\nJoined streamer\n", session.Run("click 4", "screen"));

            // After the channel field is set to other, click 5 connects again and the title
            // follows the new channel.
            session.Run("settings", "set 1 other", "screen", "click 5");
            Assert.StartsWith("== Twitch - other - In Channel ==", session.Run("screen"));
        }

        [Fact]
        public void ALoginWithoutTokenIsRefusedAndTheDebugWindowShowsWhy()
        {
            using Session session = new Session("<TwitchChannel>streamer</TwitchChannel>");
            string screen = session.Run("click 4", "screen");
            Assert.StartsWith("== Twitch - streamer - Joining Channel ==", screen);
            // The refused client never joins, so the title stays at Joining Channel and the status
            // shows the failure with Channel: -.
            Assert.Contains("== Twitch Mod Status == (20, 80) 200x300\nLogin authentication failed\nIsConnected: False\nChannel: -\n", screen);
            // No client joined the channel, so TwitchChat.Say delivers the line to nobody and the
            // bot stays silent.
            Assert.Empty(session.BotSays("chat alice !pf-help"));
        }

        [Fact]
        public void TheDebugWindowShowsTheLastTenLogLinesNewestFirstAndHides()
        {
            using Session session = new Session();
            session.Run("click 4");
            // Eleven lines, a to k, are sent; the window keeps ten, newest first, so a drops out.
            session.Run("abcdefghijk".Select(c => "chat alice " + c).ToArray());
            string screen = session.Run("screen");
            string expected = "IsConnected: True\nChannel: streamer\n" + string.Concat("kjihgfedcb".Select(c => "Received: alice: " + c + "\n")) + "== ";
            // Appending == lets the match also require that b is the last log line, followed by
            // the next window or by the end of the screen.
            Assert.Contains(expected, screen + "== ");
            // A second click 4 hides the window again.
            Assert.DoesNotContain("Twitch Mod Status", session.Run("click 4", "screen"));
        }

        [Fact]
        public void HelpAndEnemiesAnswerWithoutAFamiliarAndNothingElseDoes()
        {
            using Session session = new Session();
            Assert.Equal(new[] { "[Pathfinder] Read more and get help at https://mods.example/projects/pathfinder-kingmaker-twitch-mod/" }, session.BotSays("chat alice !pf-help"));
            // The count comes first, then each unit, with no separator between entries.
            Assert.Equal(new[] { "[Pathfinder] Enemies (2): Unit: Bandit(20)Unit: Troll(60)" }, session.BotSays("chat bob !pf-enemies"));
            // None of these gets a reply: an unknown command, one without the ! prefix, !control,
            // and transform, move and cast even from the broadcaster.
            Assert.Empty(session.BotSays("chat bob !x", "chat bob !dance", "chat bob pf-help", "chat bob !control", "chat streamer !transform bear", "chat streamer !move n", "chat streamer !cast MageArmor"));
        }
    }
}
