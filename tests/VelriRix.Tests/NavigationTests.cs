/*
 * Tests TaskNavigation and DropExit against boxes built with Level.Clear and Level.Box, advancing
 * the world by hand. Walk repeats the per-frame loop: Waypoint gives the next point toward the
 * goal, Step moves toward it at 4, and the position is kept only when both succeed. Floor checks
 * are called statically, with null for the optional arguments and 0.18 passed throughout.
 */
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class NavigationTests
    {
        /// <summary>Runs Waypoint and Step as Plugin.Move does; returns the last position.</summary>
        private static Vector3 Walk(TaskNavigation nav, Vector3 from, Vector3 goal, int frames)
        {
            // Stops early once within 0.15 m of the goal, the same tolerance the first assertion
            // uses.
            for (int i = 0; i < frames && TaskNavigation.Flat(from - goal).magnitude > .15f; i++)
            {
                // Each loop frame advances the world by 0.05 s before planning.
                World.Step(.05f);
                if (nav.Waypoint(from, goal, null, out Vector3 next, null, .18f, false) &&
                    nav.Step(from, next, null, 4f, out Vector3 moved, .18f, null)) from = moved;
            }
            return from;
        }

        [Fact]
        public void PlansAroundAWallAndReportsAGoalThatNoRouteReaches()
        {
            Level.Clear();
            // A 6 m wall lies across the straight line from (0, 0, -3) to (0, 0, 3), so the walk
            // has to go round one of its ends at x = ±3.
            Level.Box("Wall", new Vector3(0, 1, 0), new Vector3(6, 2, .4f));
            var nav = new TaskNavigation();
            Vector3 end = Walk(nav, new Vector3(0, 0, -3), new Vector3(0, 0, 3), 400);
            Assert.True(TaskNavigation.Flat(end - new Vector3(0, 0, 3)).magnitude <= .15f, nav.Status + " at " + end);

            // A goal inside a closed room: the search ends, the status says so and the bot holds.
            Level.Box("North", new Vector3(5, 1, 7), new Vector3(4, 2, .4f));
            // Four walls along z = 7, z = 3, x = 7 and x = 3 enclose a 4 m square around the goal
            // (5, 0, 5).
            Level.Box("South", new Vector3(5, 1, 3), new Vector3(4, 2, .4f));
            Level.Box("East", new Vector3(7, 1, 5), new Vector3(.4f, 2, 4));
            Level.Box("West", new Vector3(3, 1, 5), new Vector3(.4f, 2, 4));
            // Reset drops the first route before planning toward the enclosed goal.
            nav.Reset();
            Vector3 held = Walk(nav, end, new Vector3(5, 0, 5), 100);
            // BlockedAt within the last 2 s shows that the search gave up recently.
            Assert.True(Time.unscaledTime - nav.BlockedAt < 2f, nav.Status);
            // Because the room's walls run along x = 3 and z = 3, being below either value means
            // the walker stayed outside.
            Assert.True(held.x < 3f || held.z < 3f);
        }

        [Fact]
        public void FloorChecksRefuseHighStepsHolesAndCrampedSpots()
        {
            Level.Clear();
            Level.Box("Step", new Vector3(2, .15f, 0), new Vector3(1, .3f, 4));
            Level.Box("Ledge", new Vector3(-2, .5f, 0), new Vector3(1, 1, 4));
            Level.Box("Table", new Vector3(0, .7f, 3), new Vector3(1, .1f, 1));
            // The step's top is at 0.3 and is reached from the floor. The 1 m ledge is refused
            // going up, and coming down off it is refused unless the last argument is true.
            Assert.True(TaskNavigation.Segment(Vector3.zero, new Vector3(2, .3f, 0), null, null, .18f, false));
            Assert.False(TaskNavigation.Segment(Vector3.zero, new Vector3(-2, 1, 0), null, null, .18f, false));
            Assert.False(TaskNavigation.Segment(new Vector3(-2, 1, 0), new Vector3(-4, 0, 0), null, null, .18f, false));
            Assert.True(TaskNavigation.Segment(new Vector3(-2, 1, 0), new Vector3(-4, 0, 0), null, null, .18f, true));
            // x = 15 lies past the 20 m floor's edge at x = 10, so no ground is found.
            Assert.False(TaskNavigation.Ground(new Vector3(15, 0, 0), null, out _));
            // The spot under the table, whose underside is at 0.65, is refused; the open floor at
            // z = -3 is accepted.
            Assert.False(TaskNavigation.Standable(new Vector3(0, 0, 3), null, null, .18f));
            Assert.True(TaskNavigation.Standable(new Vector3(0, 0, -3), null, null, .18f));
        }

        [Fact]
        public void DropExitLeavesBothFootprintsByTheNearestClearPoint()
        {
            Level.Clear();
            var item = new Bounds(new Vector3(0, .2f, 0), Vector3.one * .4f);
            Vector3 from = new Vector3(0, .08f, 0);
            // Project takes the item's bounds, the start and a point 1 m toward +x.
            var projected = DropExit.Project(item, from, from + new Vector3(1, 0, 0));
            Assert.True(DropExit.Find(from, item, projected, null, null, out Vector3 goal));
            Assert.True(DropExit.ClearOf(goal, item, projected));
            // The exit point found is clear of both footprints and lies within 1.2 m of the start.
            Assert.True(Vector3.Distance(from, goal) < 1.2f, goal.ToString());
            World.Step(.02f);
            Assert.True(DropExit.Step(from, goal, null, null, out Vector3 next));
            // After one 0.02 s world step, a single Step covers 0.03 m.
            Assert.Equal(.03f, TaskNavigation.Flat(next - from).magnitude, 3);
            // When already at the goal, Step reports no move.
            Assert.False(DropExit.Step(goal, goal, null, null, out _));
            // Walled in on all sides, no point is reachable.
            Level.Box("Pen North", new Vector3(0, 1, .5f), new Vector3(3, 2, .2f));
            Level.Box("Pen South", new Vector3(0, 1, -.5f), new Vector3(3, 2, .2f));
            Level.Box("Pen East", new Vector3(.5f, 1, 0), new Vector3(.2f, 2, 3));
            Level.Box("Pen West", new Vector3(-.5f, 1, 0), new Vector3(.2f, 2, 3));
            // The pen's inner faces sit 0.4 m from the centre (0.5 minus half of 0.2), just beyond
            // the item's 0.2 m half-width.
            Assert.False(DropExit.Find(from, item, projected, null, null, out _));
        }
    }
}
