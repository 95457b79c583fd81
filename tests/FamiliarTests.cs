/*
 * Checks the familiar's life cycle against the game: registering the mod's buff blueprint once the
 * game is ready, and creating, resetting and destroying the one familiar. It also covers the level
 * and party settings and following area and game-mode changes. Each test reads the tagged units
 * from Session.Familiars and the party's names from the Party helper.
 */
using System.Linq;
using Kingmaker;
using Kingmaker.Blueprints;
using Kingmaker.EntitySystem.Entities;
using Kingmaker.Localization;
using Kingmaker.UnitLogic.Buffs.Blueprints;
using UnityEngine;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class FamiliarTests
    {
        /// <summary>
        /// Asset id under which the mod registers its buff.
        /// </summary>
        private const string BuffId = "4d6c175b68db495484ca6ac6e186e9c4";

        private static string[] Party => Game.Instance.Player.Party.Select(u => u.CharacterName).ToArray();

        [Fact]
        public void TheBuffBlueprintIsRegisteredOnceWhenTheGameIsReady()
        {
            using Session session = new Session(start: false);
            LocalizationManager.CurrentPack = null;
            BlueprintBuff older = BlueprintScriptableObject.Create<BlueprintBuff>("OlderBuff", BuffId);
            ResourcesLibrary.LibraryObject.Add(older);
            session.Host.Start(session.ModFolder);
            session.Run("keys ctrl shift f", "wait 1");
            // With no localization pack, one frame after the overlay opens the earlier blueprint
            // is still registered, so the mod's own registration waits.
            Assert.Same(older, ResourcesLibrary.LibraryObject.BlueprintsByAssetId[BuffId]);
            Assert.Contains("== Twitch - ", session.Run("screen"));

            LocalizationManager.CurrentPack = new LocalizationPack();
            // Once a pack exists, the next frame logs removal of the earlier blueprint. A further
            // frame leaves exactly one blueprint with the id, and it is also the one in the
            // asset-id lookup.
            Assert.Contains("Removed a previous blueprint with the same AssetID", session.Run("wait 1"));
            session.Run("wait 1");
            BlueprintBuff buff = (BlueprintBuff)Assert.Single(ResourcesLibrary.LibraryObject.GetAllBlueprints(), b => b.AssetGuid == BuffId);
            Assert.Same(buff, ResourcesLibrary.LibraryObject.BlueprintsByAssetId[BuffId]);
            Assert.Equal("Twitch Familiar", buff.Name);
            Assert.StartsWith("This buff was added by the 'Twitch Chat Familiar' mod", buff.Description);
            // The icon is a 50 by 50 region of a 64-pixel-wide texture, and the start and remove
            // effects are those of the buff fetched by the second id.
            Assert.Equal(64, buff.Icon.texture.width);
            Assert.Equal(new Rect(0, 0, 50, 50), buff.Icon.rect);
            BlueprintBuff cat = ResourcesLibrary.TryGetBlueprint<BlueprintBuff>("8e8b67284154a6d41bd6d0c336eda231");
            Assert.Same(cat.FxOnStart, buff.FxOnStart);
            Assert.Same(cat.FxOnRemove, buff.FxOnRemove);
        }

        [Fact]
        public void CreateSpawnsOneFamiliarResetClearsTheControllerAndDestroyRemovesIt()
        {
            using Session session = new Session();
            // Creating twice still leaves one familiar.
            string screen = session.Run("click 1", "click 1", "screen");
            UnitEntityData familiar = Assert.Single(Session.Familiars);
            UnitEntityData hero = Game.Instance.Player.MainCharacter.Value;
            Assert.Equal("LeopardFamiliar", familiar.Blueprint.name);
            Assert.Equal(hero.Position, familiar.Position);
            Assert.Same(hero.Descriptor.Faction, familiar.Descriptor.Faction);
            Assert.Equal(new[] { "Aria", "Bram", "@Twitch 4" }, Party);
            // With the default level setting of 0 the familiar is level 4 with 40 HP; the next
            // test gets level 1 and 10 HP, so 10 HP per level in both.
            Assert.Equal(4, familiar.Descriptor.Progression.CharacterLevel);
            Assert.Equal(40, familiar.HPLeft);
            Assert.Contains("No owner: Take control using !control  Pts: 9\n", screen);

            Assert.Contains("Owner: alice", session.Run("chat alice !control", "chat alice !cast MageArmor", "screen"));
            // Resetting clears the owner, shows 9 points again after the cast, and restores the
            // default name.
            Assert.Contains("No owner: Take control using !control  Pts: 9\n", session.Run("click 3", "screen"));
            Assert.Equal("@Twitch 4", Session.Familiars.Single().CharacterName);

            Assert.Contains("No familiar active.", session.Run("click 2", "screen"));
            Assert.Empty(Session.Familiars);
            // Destroying also removes every buff from the hero and the familiar from the party.
            Assert.Empty(hero.Buffs);
            Assert.Equal(new[] { "Aria", "Bram" }, Party);

            // In dialog mode neither click creates a familiar.
            Assert.Contains("Cannot create familiar at the moment", session.Run("mode Dialog on", "click 1", "click 4", "screen"));
            Assert.Empty(Session.Familiars);
            Assert.Empty(hero.Buffs);
        }

        [Fact]
        public void TheFamiliarIsAtLeastLevelOneAndStaysOutOfThePartyWhenSetSo()
        {
            using Session session = new Session(Session.Connected + "<FamiliarLevel>-5</FamiliarLevel><AddFamiliarToParty>false</AddFamiliarToParty>");
            session.Run("click 1");
            UnitEntityData familiar = Assert.Single(Session.Familiars);
            Assert.Equal("@Twitch 1", familiar.CharacterName);
            Assert.Equal(10, familiar.HPLeft);
            Assert.Equal(new[] { "Aria", "Bram" }, Party);
        }

        [Fact]
        public void TheFamiliarFollowsAreasAndGameModes()
        {
            using Session session = new Session();
            // Capital and peaceful areas and the kingdom mode remove the familiar; it returns in
            // ordinary areas.
            session.Run("click 1", "area Capital capital");
            Assert.Empty(Session.Familiars);
            Assert.Contains("Familiar currently disabled.", session.Run("screen"));
            session.Run("area Woods");
            Assert.Single(Session.Familiars);
            session.Run("area Glade peaceful");
            Assert.Empty(Session.Familiars);
            session.Run("area Woods", "mode Default off", "mode Kingdom on");
            Assert.Empty(Session.Familiars);

            UnitEntityData hero = Game.Instance.Player.MainCharacter.Value;
            hero.Position = new Vector3(7, 0, 2);
            session.Run("mode Kingdom off", "mode Default on");
            // On returning to default mode the familiar appears at the hero's current position and
            // rejoins the party.
            Assert.Equal(hero.Position, Assert.Single(Session.Familiars).Position);
            Assert.Equal(new[] { "Aria", "Bram", "@Twitch 4" }, Party);
            Assert.Equal(new[] { "[Pathfinder] alice is now in control!" }, session.BotSays("chat alice !control"));

            UnitEntityData stray = Game.Instance.EntityCreator.SpawnUnit(BlueprintScriptableObject.Create<BlueprintUnit>("LeopardFamiliar", null), default(Vector3), default(Quaternion), Game.Instance.State.PlayerState.CrossSceneState);
            stray.FreeformData["IsTwitchBotUnit"] = 1;
            session.Run("mode Dialog on");
            // The second tagged unit is gone after dialog mode starts, while the familiar stays.
            Assert.NotSame(stray, Assert.Single(Session.Familiars));
        }
    }
}
