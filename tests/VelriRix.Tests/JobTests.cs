/*
 * Runs each job through the quick wheel and host commands, then reads the report text that Play
 * returns. Each test starts from Play.Summoned, a fresh level with one companion, so steps depend
 * on order within a test but not across tests. Window settings are entered with click and set
 * lines after Wheel(null) points at the wheel's centre, and X closes the window before further
 * wheel picks.
 */
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    /// <summary>Each job started as a player would, through the host and the plug-in it loads.</summary>
    public class JobTests
    {
        [Fact]
        public void SummonAndDismissOneAndAllSix()
        {
            // Summons one companion, dismisses it, then summons all six and dismisses them,
            // counting companion report lines each time.
            Assert.Equal(1, Play.Companions(Play.Summoned()));
            Assert.Equal(0, Play.Companions(Play.Wheel(WheelCommand.SummonDismiss, 5)));
            Assert.Equal(6, Play.Companions(Play.Wheel(WheelCommand.SummonAll, 5)));
            Assert.Equal(0, Play.Companions(Play.Wheel(WheelCommand.DismissAll, 5)));
        }

        [Fact]
        public void FollowStayRecallAndAutoRecall()
        {
            Play.Summoned();
            // The follower ends within 2.5 m of the owner's new spot at (4, 0, 3).
            Vector3 spot = Play.At(Play.Run("move 4 0 3", "run 150"), "companion");
            Assert.True(Play.Apart(spot, new Vector3(4, 0, 3)) < 2.5f);
            Assert.Contains("Staying", Play.Wheel(WheelCommand.Stay));
            // The owner walks off to the north, where nothing stands in a follower's way.
            Assert.True(Play.Apart(Play.At(Play.Run("move 4 0 12", "run 100"), "companion"), spot) < .05f);
            // Recall brings it back within 2.5 m of the owner at (4, 0, 12).
            Assert.True(Play.Apart(Play.At(Play.Wheel(WheelCommand.Recall), "companion"), new Vector3(4, 0, 12)) < 2.5f);
            // The owner moves about 30.4 m away (dx 14, dz -27), yet only 20 frames later the
            // companion is within 2.5 m again; this is the auto-recall the test names.
            Assert.True(Play.Apart(Play.At(Play.Run("move 18 0 -15", "run 20"), "companion"), new Vector3(18, 0, -15)) < 2.5f);
        }

        [Fact]
        public void ModelsChangeWithNextPreviousAndSelect()
        {
            Play.Summoned();
            // From Mini Semibot, NextModel gives Privelix and PreviousModel goes back;
            // SelectSpider picks the spider directly.
            Assert.Contains("companion VelriRix_PrivelixBot", Play.Wheel(WheelCommand.NextModel, 3));
            Assert.Contains("companion VelriRix_MiniSemibot", Play.Wheel(WheelCommand.PreviousModel, 3));
            Assert.Contains("companion VelriRix_SpiderBot", Play.Wheel(WheelCommand.SelectSpider, 3));
        }

        [Fact]
        public void AppearanceFromTheWindowAndTheWheel()
        {
            Play.Summoned();
            Play.Wheel(null);
            string look = Play.Run("click Neon Blue", "set Size 1.3", "click Antenna", "click Animated cape", "click Flashlight", "run 3");
            // Size is reported to two decimals, followed by each chosen extra and three paint
            // colours written as r/g/b.
            Assert.Contains("size 1.30 antenna companion cape lamp paint 0.08/0.65/1.00 0.05/0.06/0.08 0.59/0.84/1.00", look);
            // X closes the window. Glow eyes is on by default; the wheel turns it off and the eyes go dark.
            Assert.DoesNotContain("[window]", Play.Run("click X", "run 2"));
            // Only the third colour changes, from 0.59/0.84/1.00 to 0.22/0.28/0.33, while the
            // first two stay the same.
            Assert.Contains("0.08/0.65/1.00 0.05/0.06/0.08 0.22/0.28/0.33", Play.Wheel(WheelCommand.Glow, 3));
        }

        [Fact]
        public void MovementSettingsChangeSpeedDistanceAndFormation()
        {
            Play.Summoned();
            // One Faster and one Closer from the defaults give the 5.00 speed and 1.45 distance
            // read back below. ResetMovement later returns the speed to 4.00.
            Play.Wheel(WheelCommand.Faster); Play.Wheel(WheelCommand.Closer);
            // Formation puts the companion in front of the owner, who faces +z.
            Assert.True(Play.At(Play.Wheel(WheelCommand.Formation, 100), "companion").z > 1f);
            string window = Play.Wheel(null);
            Assert.Contains("Follow speed: 5.00", window);
            Assert.Contains("Follow distance: 1.45", window);
            Play.Run("click X", "run 2"); Play.Wheel(WheelCommand.ResetMovement);
            Assert.Contains("Follow speed: 4.00", Play.Wheel(null));
        }

        [Fact]
        public void ProfilesKeepTheirOwnNames()
        {
            Play.Summoned();
            Play.Wheel(null);
            // After Rex is saved in the current slot, stepping back shows Mini Semibot one step
            // back and Rex three steps back. So the other slot kept its own name.
            Play.Run("set Companion name Rex", "run 2", "click Save current profile", "click X", "run 2");
            Assert.Contains("[box] Mini Semibot", Play.Wheel(WheelCommand.PreviousProfile));
            Play.Wheel(WheelCommand.PreviousProfile);
            Assert.Contains("[box] Rex", Play.Wheel(WheelCommand.PreviousProfile));
        }

        [Fact]
        public void ScoutWarnsOfANearbyEnemy()
        {
            Play.Summoned();
            Play.Wheel(WheelCommand.Scout);
            // With Scout on, the warning appears once the owner walks to (-3, 0, 4).
            Assert.Contains("Scout: enemy", Play.Run("move -3 0 4", "run 100"));
        }

        [Fact]
        public void HudHidesAndShowsTheStatus()
        {
            Play.Summoned();
            // Hud toggles: the first pick hides the Following status and the second shows it
            // again.
            Assert.DoesNotContain("Following", Play.Wheel(WheelCommand.Hud));
            Assert.Contains("Following", Play.Wheel(WheelCommand.Hud));
        }

        [Fact]
        public void AutoLootOpensTheDoorAndBringsValuablesToTheExtraction()
        {
            Play.Summoned();
            // With the extraction closed the valuables are staged near the owner; once it opens they go in.
            Play.Run("extraction off");
            // After AutoLoot the report shows six companion lines.
            string text = Play.Wheel(WheelCommand.AutoLoot, 300);
            Assert.Equal(6, Play.Companions(text));
            Assert.Contains("STAGING VALUABLE NEAR OWNER", text);
            Assert.Contains("haul $0", text);
            text = Play.Run("extraction on", "run 900");
            // Once the extraction at (-8, 0, -6) is on, 900 frames must raise the haul to a value
            // starting with a non-zero digit, and a door hinge must report open.
            Assert.Matches(@"extraction \(-8.00, 0.00, -6.00\) haul \$[1-9]", text);
            Assert.Matches("hinge Door angle [-0-9]+ open", text);
        }

        [Fact]
        public void CompanionIsCarriedWhileLeftMouseIsHeld()
        {
            Vector3 spot = Play.At(Play.Summoned(), "companion");
            // Pressing Mouse0 after the first turn takes hold of the companion. Turning again
            // while the button is held moves it more than 1 m, to positive x.
            string text = Play.Run("turn 159 34", "press Mouse0", "run 2", "turn 90 20", "run 20");
            Assert.Contains("HOLDING Mini Semibot", text);
            Vector3 held = Play.At(text, "companion");
            Assert.True(Play.Apart(held, spot) > 1f && held.x > 0f);
            // Releasing the button lets it come back down below 0.2 within 100 frames.
            Assert.True(Play.At(Play.Run("release Mouse0", "run 100"), "companion").y < .2f);
        }

        [Fact]
        public void SceneChangeRemovesCompanionsUntilTheNextLevelWhereTheyFollowAgain()
        {
            Play.Summoned();
            Play.Wheel(WheelCommand.Stay);
            // On the menu scene the plug-in waits for an avatar and reports no companion.
            string menu = Play.Run("scene Main Menu", "run 5");
            Assert.Contains("Waiting for local avatar", menu);
            Assert.Equal(0, Play.Companions(menu));
            // The change also ends the Stay order, so the companion comes back following.
            string level = Play.Run("scene Level 2", "run 60");
            Assert.Equal(1, Play.Companions(level));
            Assert.Contains("Following", level);
        }
    }
}
