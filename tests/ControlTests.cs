/*
 * Drives the familiar's chat commands in a Session where "click 1" has created one familiar:
 * taking and timing out control, changing form and queuing moves. Each result is checked through
 * the bot's chat replies, the overlay screen and the tagged unit.
 */
using Kingmaker.EntitySystem.Entities;
using UnityEngine;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Reply to any non-controller while the first viewer holds control.
        /// </summary>
        public const string NotController = "[Pathfinder] alice is currently controller the familiar. Use !control when the time runs out to take control!";

        /// <summary>
        /// Assert.Single fails the test unless exactly one tagged familiar exists.
        /// </summary>
        private static string Form => Assert.Single(Session.Familiars).Blueprint.name;

        [Fact]
        public void ControlIsTakenWhileFreeAndRunsDownWithTheFrames()
        {
            using Session session = new Session();
            session.Run("click 1", "chat streamer !transform bear");
            // The unit takes the viewer's name as typed plus level 4. It stays a leopard although
            // a bear was asked for before anyone had control.
            Assert.Equal(new[] { "[Pathfinder] alice is now in control!" }, session.BotSays("chat Alice !control"));
            Assert.Equal("@Alice 4", Assert.Single(Session.Familiars).CharacterName);
            Assert.Equal("LeopardFamiliar", Form);
            Assert.Equal(new[] { "[Pathfinder]alice already has control. Wait your turn!" }, session.BotSays("chat bob* !control"));
            // After a 10-second wait, the default 120-second control has 109s left.
            Assert.Contains("Owner: alice (109s)", session.Run("wait 10", "screen"));

            session.Run("chat alice !transform bear", "wait 110");
            // The asterisk gives about twice 120 seconds, matching the Sub Multiplier of 2 on the
            // settings page; the previous owner's bear remains.
            Assert.Equal(new[] { "[Pathfinder] bob is now in control!" }, session.BotSays("chat bob* !control"));
            Assert.Contains("Owner: bob (239s)", session.Run("screen"));
            Assert.Equal("BearFamiliar", Form);

            session.Run("chat bob !transform wolf", "wait 240");
            Assert.Equal(new[] { "[Pathfinder] carol is now in control!" }, session.BotSays("chat carol !control"));
            Assert.Equal("AnimalCompanionUnitWolf", Form);
        }

        [Fact]
        public void TransformRespawnsAListedFormWhereTheFamiliarStood()
        {
            using Session session = new Session();
            // Upper-case form names work, and the new unit appears where the move left the
            // familiar.
            session.Run("click 1", "chat alice !control", "chat alice !move e 2", "chat alice !transform BEAR");
            UnitEntityData bear = Assert.Single(Session.Familiars);
            Assert.Equal("BearFamiliar", bear.Blueprint.name);
            Assert.Equal(new Vector3(2, 0, 0), bear.Position);
            Assert.Equal("@alice 4", bear.CharacterName);
            Assert.Equal(new[] { "[Pathfinder] Usage !transform <leopard|mammoth|etc>" }, session.BotSays("chat alice !transform"));
            Assert.Equal(new[] { NotController }, session.BotSays("chat bob !transform wolf"));

            session.Run("chat alice !transform dragon", "chat alice !transform mammoth");
            // Neither call replaces the bear unit.
            Assert.Same(bear, Assert.Single(Session.Familiars));
            session.Run("area Woods");
            Assert.Equal("LeopardFamiliar", Form);
        }

        [Fact]
        public void MoveQueuesStepsAlongTheNamedDirectionsOrToThePlayer()
        {
            using Session session = new Session();
            session.Run("click 1", "chat alice !control");
            // Diagonals add the full amount on both axes, and a missing amount means one step.
            Assert.Contains("[game] @alice 4 moves to (3, 0, 3)", session.Run("chat alice !move ne 3"));
            Assert.Contains("moves to (2, 0, 3)", session.Run("chat alice !move w"));
            Assert.Contains("moves to (0.5, 0, 1.5)", session.Run("chat alice !move sw 1.5"));
            Assert.Contains("moves to (0, 0, 0)", session.Run("chat alice !move player"));
            // The channel's own name moves the familiar although another viewer holds control.
            Assert.Contains("moves to (0, 0, -1)", session.Run("chat streamer !move s"));
            Assert.Equal(new[] { "[Pathfinder] Usage !move <n|s|e|w|nw|ne|sw|se|player> (amount)" }, session.BotSays("chat alice !move"));
            Assert.Equal(new[] { NotController }, session.BotSays("chat bob !move n"));
            Assert.Equal(new Vector3(0, 0, -1), Assert.Single(Session.Familiars).Position);
        }
    }
}
