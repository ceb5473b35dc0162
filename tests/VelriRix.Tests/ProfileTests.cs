/*
 * Round-trips Profile slots through BepInEx ConfigFile files in new temporary folders, and checks
 * the static Safe and Clean helpers that bound values and names. A Profile is built from a config
 * and a slot number, so a second ConfigFile on the same path reads back what the first one saved.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void SlotIsSavedAndReadBackWithOneColourPerModel()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "plugin.cfg");
            var config = new ConfigFile(path);
            var slot = new Profile(config, 1);
            // ChangeModel(3) reads back as RoboticPet, and the red value set here shows only in
            // that model's colour.
            slot.ChangeModel(3); slot.R.Value = .1f; slot.Speed.Value = 6f; slot.Name.Value = "Rex";
            config.Save();
            var read = new Profile(new ConfigFile(path), 1);
            Assert.Equal(CompanionKind.RoboticPet, read.Kind);
            Assert.Equal(6f, read.Speed.Value);
            Assert.Equal("Rex", read.Label);
            Assert.Equal(.1f, read.ColorFor(CompanionKind.RoboticPet).r);
            // Other models keep their catalogue colour, and other slots their defaults.
            Assert.Equal(CompanionCatalog.Colors[0], read.ColorFor(CompanionKind.MiniSemibot));
            Assert.Equal(CompanionKind.MiniSemibot, new Profile(new ConfigFile(path), 0).Kind);
        }

        [Fact]
        public void BadValuesAndNamesAreSanitised()
        {
            // NaN falls back to the default 4, and 12 is clamped to the upper bound 8.
            Assert.Equal(4f, Profile.Safe(float.NaN, 4f, 1f, 8f));
            Assert.Equal(8f, Profile.Safe(12f, 4f, 1f, 8f));
            // Clean drops the bar and the newline, and cuts a 30-character name to 24.
            Assert.Equal("ab c", Profile.Clean("a|b c\n"));
            Assert.Equal(24, Profile.Clean(new string('x', 30)).Length);
            var slot = new Profile(new ConfigFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())), 0);
            // With model 9 and a name made only of a bar and spaces, the label falls back to Mini
            // Semibot.
            slot.ChangeModel(9); slot.Name.Value = " | ";
            Assert.Equal("Mini Semibot", slot.Label);
        }
    }
}
