/*
 * Loads hand-written Settings.xml files and reads back what a save writes. The tests check that
 * out-of-range numbers are clamped and that a missing file gives the defaults.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace KingmakerTwitchBot.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// Runs the host's save command and parses the file it writes in the session's mod folder.
        /// </summary>
        private static XElement Saved(Session session)
        {
            session.Run("save");
            return XElement.Load(Path.Combine(session.ModFolder, "Settings.xml"));
        }

        [Fact]
        public void LoadingClampsHandEditedSettingsAndSetsTheEntryHooks()
        {
            using Session session = new Session("<FamiliarControlTime>900</FamiliarControlTime><MaxSpellLevel>12</MaxSpellLevel><FamiliarLevel>-9</FamiliarLevel><QueueLength>-3</QueueLength>");

            // Loading sets the three hooks the mod manager calls.
            Assert.NotNull(session.Host.Mod.OnGUI);
            Assert.NotNull(session.Host.Mod.OnSaveGUI);
            Assert.NotNull(session.Host.Mod.OnToggle);
            XElement saved = Saved(session);
            // Each value is clamped into its range: 900 to 600, 12 to 9, -9 to -5, -3 to 0.
            Assert.Equal("600", saved.Element("FamiliarControlTime").Value);
            Assert.Equal("9", saved.Element("MaxSpellLevel").Value);
            Assert.Equal("-5", saved.Element("FamiliarLevel").Value);
            Assert.Equal("0", saved.Element("QueueLength").Value);
        }

        [Fact]
        public void LoadingWithoutASettingsFileGivesTheDefaults()
        {
            using Session session = new Session(null);

            XElement saved = Saved(session);
            Assert.Equal("120", saved.Element("FamiliarControlTime").Value);
            Assert.Equal("7", saved.Element("MaxSpellLevel").Value);
            Assert.Equal("0", saved.Element("FamiliarLevel").Value);
            Assert.Equal("5", saved.Element("QueueLength").Value);
            Assert.Equal("f", saved.Element("OverlayHotKey").Value);
        }
    }
}
