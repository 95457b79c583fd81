/*
 * Checks chat spell casting end to end by scripting a Session: settings fragments appended to
 * Session.Connected configure the mod, Run plays host commands and returns their output, and
 * BotSays gives the bot's answers. Points reads the spell points from the "Pts: N" text of the
 * overlay; when that text is missing the group is empty and int.Parse throws. The tests cover the
 * order of refusals, where spell levels come from, target lookup, subscriber cooldown scaling with
 * points switched off, and the overlay's hot key and placement.
 */
using System.IO;
using System.Text.RegularExpressions;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes.Spells;
using Kingmaker.UnitLogic.Abilities.Blueprints;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class CastTests
    {
        private const string NoPoints = "[Pathfinder] Not enough spell points! Wait for your points to recharge.";
        private const string Cooldown = "[Pathfinder] Spell is on cooldown! Wait for the cooldown to end.";

        private static int Points(Session session) => int.Parse(Regex.Match(session.Run("screen"), @"Pts: (\d+)").Groups[1].Value);

        [Fact]
        public void CastChecksModeUsageSenderSpellLevelAndPointsInThatOrder()
        {
            using Session session = new Session(Session.Connected + "<MaxSpellPoints>4</MaxSpellPoints>");
            session.Run("click 1", "chat alice !control");
            const string Mode = "[Pathfinder] Cannot cast in current game mode.";
            // In dialog mode even bob's bare !cast gets the mode refusal, so the mode is checked
            // before the usage and the sender.
            Assert.Equal(new[] { Mode }, session.BotSays("mode Dialog on", "chat bob !cast"));
            // Leaving dialog but entering an area marked capital still refuses alice with the same
            // message.
            Assert.Equal(new[] { Mode }, session.BotSays("mode Dialog off", "area Capital capital", "chat alice !cast MageArmor"));
            session.Run("area Woods");
            // Outside the capital, a bare !cast gets the usage line even from bob, who lacks
            // control, so usage is checked before the sender.
            Assert.Equal(new[] { "[Pathfinder] Usage: !cast <spell> (self|player|enemy)" }, session.BotSays("chat bob !cast"));
            // With a spell named, bob is refused for control before the unknown spell is looked
            // up.
            Assert.Equal(new[] { ControlTests.NotController }, session.BotSays("chat bob !cast Nope"));
            Assert.Equal(new[] { "[Pathfinder] That spell doesn't exist! Sorry!" }, session.BotSays("chat alice !cast Nope"));
            Assert.Equal(new[] { "[Pathfinder] Spell is above the level allowed by this streamer." }, session.BotSays("chat alice !cast meteorswarm"));
            // The lowercase name is found, and with no target named the spell lands on the
            // caster's own unit.
            Assert.Contains("[game] @alice 4 casts Fireball on @alice 4", session.Run("chat alice !cast fireball"));
            // The Fireball left 1 of the 4 points. A second one is therefore refused for points
            // rather than for cooldown, while MageArmor gets past points and meets the cooldown,
            // so points come before cooldown.
            Assert.Equal(new[] { NoPoints }, session.BotSays("chat alice !cast Fireball"));
            Assert.Equal(new[] { Cooldown }, session.BotSays("chat alice !cast MageArmor"));
            Assert.Equal(1, Points(session));
        }

        [Fact]
        public void SpellLevelsComeFromTheCsvElseTheLowestListedLevelElseFive()
        {
            using Session session = new Session(Session.Connected + "<SpellPointRecharge>60</SpellPointRecharge>", start: false);
            File.AppendAllText(Path.Combine(session.ModFolder, "data", "SpellLevels.csv"), "Fireball,2\n");
            // Slow has SpellListComponents of levels 4 and 6 around a PretendSpellLevel of 3.
            // Haste, added next, has no components, so it falls to the default level.
            ResourcesLibrary.LibraryObject.Add(BlueprintScriptableObject.Create<BlueprintAbility>("Slow", "f492622e473d34747806bdb39356eb89", new SpellListComponent { SpellLevel = 4 }, new PretendSpellLevel { SpellLevel = 3 }, new SpellListComponent { SpellLevel = 6 }));
            ResourcesLibrary.LibraryObject.Add(BlueprintScriptableObject.Create<BlueprintAbility>("Haste", "486eaff58293f6441a5c2759c4872f98"));
            session.Host.Start(session.ModFolder);
            session.Run("click 1", "chat alice !control", "chat alice !cast Fireball");
            Assert.Equal(7, Points(session));
            session.Run("wait 12", "chat alice !cast Slow");
            Assert.Equal(4, Points(session));
            // With 4 points left, Haste at the default level is refused for points.
            Assert.Equal(new[] { NoPoints }, session.BotSays("chat alice !cast Haste"));
            session.Run("click 3", "chat alice !control", "chat alice !cast Haste");
            Assert.Equal(4, Points(session));
        }

        [Fact]
        public void CastFindsItsTargetAndOnlyCastsCost()
        {
            using Session session = new Session(Session.Connected + "<SpellCooldown>6</SpellCooldown><SpellPointRecharge>60</SpellPointRecharge>");
            session.Run("click 1", "chat alice !control");
            // SpellCooldown 6 makes each wait 6 enough for the next cast. Here self gives the
            // caster's unit, while player and enemy give Aria and Bandit.
            Assert.Contains("casts MageArmor on @alice 4", session.Run("chat alice !cast MageArmor self"));
            Assert.Contains("casts MageArmor on Aria", session.Run("wait 6", "chat alice !cast MageArmor player"));
            Assert.Contains("casts MageArmor on Bandit", session.Run("wait 6", "chat alice !cast MageArmor enemy"));
            // Names match by prefix and regardless of case: bra finds Bram and BAND finds Bandit.
            // The broadcaster casts too, although alice holds control.
            Assert.Contains("casts MageArmor on Bram", session.Run("wait 6", "chat alice !cast MageArmor bra"));
            Assert.Contains("casts MageArmor on Bandit", session.Run("wait 6", "chat Streamer !cast MageArmor BAND"));
            // These target answers come without the [Pathfinder] prefix.
            Assert.Equal(new[] { "Target out of range." }, session.BotSays("wait 6", "chat alice !cast MageArmor troll"));
            // The prefix ba gets the same answer as a name that matches nothing.
            Assert.Equal(new[] { "Target not found!", "Target not found!" }, session.BotSays("wait 6", "chat alice !cast MageArmor xyz", "wait 6", "chat alice !cast MageArmor ba"));
            // Five casts went through and three were refused, and with recharge set to 60 the
            // points end at 4.
            Assert.Equal(4, Points(session));
        }

        [Fact]
        public void CooldownScalesForSubscribersAndPointsRechargeUnlessSwitchedOff()
        {
            using Session session = new Session(Session.Connected + "<SubCooldownScale>0.1</SubCooldownScale>");
            string screen = session.Run("click 1", "chat alice !control", "chat alice !cast Fireball", "screen");
            // Straight after alice's Fireball the help line shows an 11s cooldown, and the points
            // read 6 with an 11s timer.
            Assert.Contains("Pts: 6 (11s)", screen);
            Assert.Contains("Help: Spell Cooldown 11s", screen);
            session.Run("wait 12");
            // Twelve seconds later the points are 7, one more than straight after the cast.
            Assert.Equal(7, Points(session));
            // bob* gets only a 2s cooldown for MageArmor.
            Assert.Contains("Help: Spell Cooldown 2s", session.Run("click 3", "chat bob* !control", "chat bob* !cast MageArmor", "screen"));

            // Of these five Fireballs the first two come together, so the second meets the
            // cooldown. Each later one follows a 13 second wait, longer than the 11s cooldown, so
            // 4 are cast and none is refused for points.
            string casts = session.Run("settings", "set 13 false", "screen", "wait 3", "chat bob !cast Fireball", "chat bob !cast Fireball", "wait 13", "chat bob !cast Fireball", "wait 13", "chat bob !cast Fireball", "wait 13", "chat bob !cast Fireball");
            Assert.Equal(4, Regex.Matches(casts, "casts Fireball").Count);
            Assert.Single(Regex.Matches(casts, Regex.Escape(Cooldown)));
            // With points switched off, the overlay shows no Pts line.
            Assert.DoesNotContain("Pts:", session.Run("screen"));
        }

        [Fact]
        public void TheHotKeyTogglesTheOverlayAndResizingKeepsItOnScreen()
        {
            using Session session = new Session();
            // The overlay starts shown, so the first ctrl+shift+f hides it and the screen is
            // empty.
            Assert.Equal("", session.Run("keys ctrl shift f", "screen"));
            // ctrl or shift alone, or another letter with both, leaves the overlay hidden.
            Assert.Equal("", session.Run("keys ctrl f", "keys shift f", "keys ctrl shift g", "screen"));
            Assert.StartsWith("== Twitch - streamer - In Channel == (20, 440) 400x80", session.Run("keys ctrl shift f", "screen"));
            // After a resize to 300x200 the 400x80 window is pulled back to x = 300 − 400 = −100
            // and y = 200 − 80 = 120, down from (20, 440).
            Assert.StartsWith("== Twitch - streamer - In Channel == (-100, 120) 400x80", session.Run("resize 300 200", "screen"));
        }
    }
}
