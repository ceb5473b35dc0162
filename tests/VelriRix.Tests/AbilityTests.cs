/*
 * Drives each quick-wheel ability through Play, which restarts the host on a fresh level with one
 * companion summoned, then checks the host's text report. Every test begins with Play.Summoned, so
 * no state carries over between tests. Play.Wheel picks the command and runs the given number of
 * frames, and Play.Run continues on the same level. Assertions read report lines: positions
 * through Play.At, and enemy health and chassis height through the two regex helpers here.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    /// <summary>Each ability picked on the wheel, run on the host's level to its result.</summary>
    public class AbilityTests
    {
        /// <summary>
        /// Reads the number after "chassis height" on the first companion report line. The
        /// invariant culture parses the decimal point the same way under any locale. If the line is
        /// missing, the group is empty and float.Parse throws, which fails the test.
        /// </summary>
        private static float Chassis(string text) => float.Parse(Regex.Match(text, @"^companion .* chassis height ([-\d.]+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only digits match here, so a missing enemy line makes int.Parse throw rather than read
        /// as zero health.
        /// </summary>
        private static int EnemyHealth(string text) => int.Parse(Regex.Match(text, @"^enemy Enemy Body .* health (\d+)", RegexOptions.Multiline).Groups[1].Value);

        [Fact]
        public void AttackHitsTheEnemy()
        {
            Play.Summoned();
            string text = Play.Wheel(WheelCommand.Attack, 200);
            Assert.Contains("ENEMY HIT: 10 HP", text);
            // A drop from 100 to 80 is twice the 10 HP that the hit message reports, all within
            // the 200 frames the wheel ran.
            Assert.Equal(80, EnemyHealth(text));
        }

        [Fact]
        public void DefendHitsOnlyAnEnemyNearTheOwner()
        {
            Play.Summoned();
            // Right after the order the enemy still has 100 health; it only drops once the owner
            // moves to (-5, 0, 4).
            Assert.Equal(100, EnemyHealth(Play.Wheel(WheelCommand.Defend, 200)));
            Assert.True(EnemyHealth(Play.Run("move -5 0 4", "run 300")) < 100);
        }

        [Fact]
        public void ChompBecomesPrivelixAndDefeatsTheEnemy()
        {
            Play.Summoned();
            // Five frames are enough for the swapped model to show on the companion line.
            Assert.Contains("companion VelriRix_PrivelixBot", Play.Wheel(WheelCommand.Chomp, 5));
            string text = Play.Run("run 600");
            Assert.Contains("ENEMY DEFEATED", text);
            // A defeated enemy's body line disappears from the report altogether.
            Assert.DoesNotContain("enemy Enemy Body", text);
        }

        [Fact]
        public void HealRestoresTheOwner()
        {
            Play.Summoned();
            string text = Play.Wheel(WheelCommand.Heal, 100);
            Assert.Contains("HEALED 15", text);
            Assert.Contains("player Player (0.00, 0.00, 0.00) health 85/100", text);
        }

        [Fact]
        public void PatrolWalksAwayFromTheFollowSpot()
        {
            Vector3 spot = Play.At(Play.Summoned(), "companion");
            string text = Play.Wheel(WheelCommand.Patrol, 100);
            Assert.Contains("PATROLLING", text);
            // The companion must end more than 2 m from where it stood while following.
            Assert.True(Play.Apart(Play.At(text, "companion"), spot) > 2f);
        }

        [Fact]
        public void HideRetreatsFromTheEnemy()
        {
            Vector3 spot = Play.At(Play.Summoned(), "companion");
            string text = Play.Wheel(WheelCommand.Hide, 100);
            Assert.Contains("RETREATING", text);
            // Distances are measured to (-6, 0, 7), the point this test treats as the enemy; the
            // companion must end farther from it than where it started.
            Assert.True(Play.Apart(Play.At(text, "companion"), new Vector3(-6, 0, 7)) > Play.Apart(spot, new Vector3(-6, 0, 7)));
        }

        [Fact]
        public void RideCarriesTheOwner()
        {
            Play.Summoned();
            // Right after the order the companion shares the owner's x and z at the origin, at y
            // -0.42. Five frames after the owner moves to (2, 0, 1) it is there too, so it travels
            // with the owner.
            Assert.Contains("companion VelriRix_MiniSemibot (0.00, -0.42, 0.00)", Play.Wheel(WheelCommand.Ride, 50));
            Assert.Contains("companion VelriRix_MiniSemibot (2.00, -0.42, 1.00)", Play.Run("move 2 0 1", "run 5"));
        }

        [Fact]
        public void DanceRunsForEightSeconds()
        {
            Play.Summoned();
            string text = Play.Wheel(WheelCommand.Dance, 300);
            Assert.Contains("DANCE STARTED", text);
            // The dance bounces the chassis well above the idle bob, which comes back when it ends.
            Assert.True(Chassis(text) > .1f, text);
            // 120 more frames after the wheel's 300 end the dance, and the chassis falls back
            // below 0.05.
            text = Play.Run("run 120");
            Assert.Contains("DANCE COMPLETE", text);
            Assert.True(Chassis(text) < .05f, text);
        }

        [Fact]
        public void JumpLiftsTheBody()
        {
            Play.Summoned();
            Assert.True(Play.At(Play.Wheel(WheelCommand.Jump, 10), "companion").y > .5f);
        }

        [Fact]
        public void CollectBringsTheNearestValuableToTheOwner()
        {
            Play.Summoned();
            string text = Play.Wheel(WheelCommand.Collect, 1000);
            // The owner stands at the origin, so the clock must end within 3 m of (0, 0, 0) after
            // 1000 frames.
            Assert.True(Play.Apart(Play.At(text, "valuable Valuable Clock"), Vector3.zero) < 3f, text);
        }

        [Fact]
        public void DeliverSetsAValuableInTheExtractionPoint()
        {
            Play.Summoned();
            // A haul total of $800 in the report shows that a valuable reached the extraction
            // point.
            Assert.Contains("haul $800", Play.Wheel(WheelCommand.Deliver, 1800));
        }
    }
}
