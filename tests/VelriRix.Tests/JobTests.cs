using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    /// <summary>Each job started as a player would, through the host and the plug-in it loads.</summary>
    public class JobTests
    {
        private static int Companions(string text) => Regex.Matches(text, "^companion ", RegexOptions.Multiline).Count;

        /// <summary>The position on the first report line that starts with the prefix.</summary>
        private static Vector3 At(string text, string prefix)
        {
            var m = Regex.Match(text, "^" + prefix + @"[^(\n]*\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);
            Assert.True(m.Success, text);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        private static float Apart(Vector3 a, Vector3 b) => TaskNavigation.Flat(a - b).magnitude;

        private static string Summoned() { Play.Start(); return Play.Wheel(WheelCommand.SummonDismiss, 5); }

        [Fact]
        public void SummonAndDismissOneAndAllSix()
        {
            Assert.Equal(1, Companions(Summoned()));
            Assert.Equal(0, Companions(Play.Wheel(WheelCommand.SummonDismiss, 5)));
            Assert.Equal(6, Companions(Play.Wheel(WheelCommand.SummonAll, 5)));
            Assert.Equal(0, Companions(Play.Wheel(WheelCommand.DismissAll, 5)));
        }

        [Fact]
        public void FollowStayRecallAndAutoRecall()
        {
            Summoned();
            Assert.True(Apart(At(Play.Run("move 4 0 3", "run 150"), "companion"), new Vector3(4, 0, 3)) < 2.5f);
            Play.Wheel(WheelCommand.Stay);
            Vector3 held = At(Play.Run("move -4 0 0", "run 100"), "companion");
            Assert.True(Apart(held, new Vector3(4, 0, 3)) < 2.5f);
            Assert.True(Apart(At(Play.Wheel(WheelCommand.Recall), "companion"), new Vector3(-4, 0, 0)) < 2.5f);
            Assert.True(Apart(At(Play.Run("move 18 0 -15", "run 20"), "companion"), new Vector3(18, 0, -15)) < 2.5f);
        }

        [Fact]
        public void ModelsChangeWithNextPreviousAndSelect()
        {
            Summoned();
            Assert.Contains("companion VelriRix_PrivelixBot", Play.Wheel(WheelCommand.NextModel, 3));
            Assert.Contains("companion VelriRix_MiniSemibot", Play.Wheel(WheelCommand.PreviousModel, 3));
            Assert.Contains("companion VelriRix_SpiderBot", Play.Wheel(WheelCommand.SelectSpider, 3));
        }

        [Fact]
        public void AppearanceFromTheWindowAndTheWheel()
        {
            Summoned();
            Play.Wheel(null);
            string look = Play.Run("click Neon Blue", "set Size 1.3", "click Antenna", "click Animated cape", "click Flashlight", "run 3");
            Assert.Contains("size 1.30 antenna companion cape lamp paint 0.08/0.65/1.00 0.05/0.06/0.08 0.59/0.84/1.00", look);
            // Glow eyes is on by default; the wheel turns it off and the eyes go dark.
            Play.Run("click X", "run 2");
            Assert.Contains("0.08/0.65/1.00 0.05/0.06/0.08 0.22/0.28/0.33", Play.Wheel(WheelCommand.Glow, 3));
        }

        [Fact]
        public void MovementSettingsChangeSpeedAndDistance()
        {
            Summoned();
            Play.Wheel(WheelCommand.Faster); Play.Wheel(WheelCommand.Closer);
            string window = Play.Wheel(null);
            Assert.Contains("Follow speed: 5.00", window);
            Assert.Contains("Follow distance: 1.45", window);
            Play.Run("click X", "run 2"); Play.Wheel(WheelCommand.ResetMovement);
            Assert.Contains("Follow speed: 4.00", Play.Wheel(null));
        }

        [Fact]
        public void ProfilesKeepTheirOwnNames()
        {
            Summoned();
            Play.Wheel(null);
            Play.Run("set Companion name Rex", "run 2", "click Save current profile", "click X", "run 2");
            Assert.Contains("[box] Mini Semibot", Play.Wheel(WheelCommand.PreviousProfile));
            Play.Wheel(WheelCommand.PreviousProfile);
            Assert.Contains("[box] Rex", Play.Wheel(WheelCommand.PreviousProfile));
        }

        [Fact]
        public void ScoutWarnsOfANearbyEnemyAndHudHides()
        {
            Summoned();
            Play.Wheel(WheelCommand.Scout);
            Assert.Contains("Scout: enemy", Play.Run("move -3 0 4", "run 100"));
            Assert.DoesNotContain("Following", Play.Wheel(WheelCommand.Hud));
            Assert.Contains("Following", Play.Wheel(WheelCommand.Hud));
        }

        [Fact]
        public void WheelCentreOpensTheSettingsWindowAndXClosesIt()
        {
            Summoned();
            Assert.Contains("[window] VelriRix", Play.Wheel(null));
            Assert.DoesNotContain("[window]", Play.Run("click X", "run 2"));
        }
    }
}
