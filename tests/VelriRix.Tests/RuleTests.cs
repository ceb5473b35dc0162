/*
 * Pins the boundary cases of the static rule classes the jobs use: carry speed and force, elevated
 * reach, enemy combat, squad placement, drop exit, recall and holding, and cargo command gating.
 * There is one fact per class. Each assertion calls a pure rule with literal inputs, so the facts
 * share no state and can run in any order.
 */
using Xunit;

namespace VelriRix.Tests
{
    /// <summary>The plain rules the jobs rest on, each class's branches grouped.</summary>
    public class RuleTests
    {
        [Fact]
        public void CarrySpeedAndForceAreProportionalAndCapped()
        {
            // The result takes the sign of the first argument. .2 gives .7, while -1 gives exactly
            // the negated second argument, -1.3.
            Assert.Equal(.7f, CarryRules.DesiredSpeed(.2f, 1.3f), 3);
            Assert.Equal(-1.3f, CarryRules.DesiredSpeed(-1f, 1.3f));
            // A still prop with no wish to move is held up against gravity; big errors hit the cap.
            Assert.Equal(9.81f, CarryRules.Acceleration(0f, 0f, -9.81f), 3);
            // Both signs clamp to a magnitude of 28, so a large error in either direction hits the
            // same cap, whether or not gravity is supplied.
            Assert.Equal(28f, CarryRules.Acceleration(5f, 0f, -9.81f));
            Assert.Equal(-28f, CarryRules.Acceleration(-5f, 0f, 0f));
            // Against 2, the lift threshold lies between 1.86 and 1.87, so moving it either way
            // flips one of these two assertions.
            Assert.True(CarryRules.Lifted(1.87f, 2f));
            Assert.False(CarryRules.Lifted(1.86f, 2f));
            // All four flags must hold; clearing only the third or only the fourth is enough to
            // forbid acting.
            Assert.True(CarryRules.CanAct(true, true, true, true));
            Assert.False(CarryRules.CanAct(true, true, false, true));
            Assert.False(CarryRules.CanAct(true, true, true, false));
        }

        [Fact]
        public void ElevatedNeedsAHighBottomAndAReachableHeight()
        {
            // .38 above a zero base is not elevated, while 1.39 above a base of 1 is.
            Assert.False(ElevatedRules.IsElevated(.38f, 0f));
            Assert.True(ElevatedRules.IsElevated(1.39f, 1f));
            // 2.3 is the highest first value shown in reach. The second value fails at .34 and at
            // 3.21 but passes at .35.
            Assert.True(ElevatedRules.InReach(2.3f, .35f));
            Assert.False(ElevatedRules.InReach(2.31f, 1f));
            Assert.False(ElevatedRules.InReach(1f, .34f));
            Assert.False(ElevatedRules.InReach(1f, 3.21f));
            Assert.True(ElevatedRules.AtWaypoint(.055f, .18f));
            Assert.False(ElevatedRules.AtWaypoint(.05f, .2f));
        }

        [Fact]
        public void EnemyRangeHitAndDamageRules()
        {
            // The first flag changes which bounds apply: the same 20 and 10 pass without it and
            // fail with it. The 29/1 and 1/19 cases show that the other mode has limits at both
            // ends.
            Assert.True(EnemyCombatRules.InRange(false, 20f, 10f));
            Assert.False(EnemyCombatRules.InRange(true, 20f, 10f));
            Assert.True(EnemyCombatRules.InRange(true, 5f, 30f));
            Assert.False(EnemyCombatRules.InRange(false, 29f, 1f));
            Assert.False(EnemyCombatRules.InRange(false, 1f, 19f));
            // A hit needs the first three flags, a non-negative fourth value and the last flag
            // clear; failing any single one of these refuses the hit.
            Assert.True(EnemyCombatRules.CanHit(true, true, true, 1.8f, false));
            Assert.False(EnemyCombatRules.CanHit(true, true, true, -1f, false));
            Assert.False(EnemyCombatRules.CanHit(true, true, true, 1f, true));
            Assert.False(EnemyCombatRules.CanHit(false, true, true, 1f, false));
            // A negative reduction leaves the damage at 30 rather than raising it, and a reduction
            // above the damage gives 0, not a negative value.
            Assert.Equal(30, EnemyCombatRules.ActualDamage(30, -5));
            Assert.Equal(0, EnemyCombatRules.ActualDamage(30, 35));
            // Direction-style names pass, a position name fails, and null returns false instead of
            // throwing.
            Assert.True(EnemyCombatRules.DirectionParameter("hurtDirection"));
            Assert.True(EnemyCombatRules.DirectionParameter("Force"));
            Assert.False(EnemyCombatRules.DirectionParameter("hitPosition"));
            Assert.False(EnemyCombatRules.DirectionParameter(null));
        }

        [Fact]
        public void SquadStandsInRowsOfThreeBehindTheOwner()
        {
            // Slot 0 sits left at -.9 in the first row. Slot 4 is centred at 2.4, which is 1.5
            // plus .9. Slot 5 sits right at .9.
            SquadGeometry.Offset(0, .9f, 1.5f, out float side, out float back);
            Assert.Equal((-.9f, 1.5f), (side, back));
            SquadGeometry.Offset(4, .9f, 1.5f, out side, out back);
            Assert.Equal((0f, 2.4f), (side, back));
            SquadGeometry.Offset(5, .9f, 1.5f, out side, out back);
            Assert.Equal(.9f, side);
        }

        [Fact]
        public void DropExitIsOutsideOnEitherAxis()
        {
            // .8 out on one axis counts as outside, but .75 on both axes does not.
            Assert.True(DropExitRules.Outside(.8f, 0f, 0f, 0f, .3f, .3f, .48f));
            Assert.False(DropExitRules.Outside(.75f, -.75f, 0f, 0f, .3f, .3f, .48f));
            Assert.True(DropExitRules.Outside(5f, -.79f, 5f, 0f, 1f, .3f, .48f));
        }

        [Fact]
        public void RecallAndHoldRules()
        {
            // With the first two flags set, recall happens at zero distance and time. Otherwise
            // the third flag must be set and the second and fourth clear, and either 15 in the
            // fifth value or 3.1 in the sixth triggers recall, while 12 and 3 do not.
            Assert.True(TaskRules.ShouldRecall(true, true, false, true, 0f, 0f));
            Assert.True(TaskRules.ShouldRecall(false, false, true, false, 15f, 0f));
            Assert.True(TaskRules.ShouldRecall(false, false, true, false, 1f, 3.1f));
            Assert.False(TaskRules.ShouldRecall(false, false, true, false, 12f, 3f));
            Assert.False(TaskRules.ShouldRecall(false, true, true, false, 15f, 0f));
            Assert.False(TaskRules.ShouldRecall(false, false, false, false, 15f, 0f));
            Assert.False(TaskRules.ShouldRecall(false, false, true, true, 15f, 0f));
            // Holding requires the first flag, with each of the other three clear.
            Assert.True(TaskRules.HoldForTask(true, false, false, false));
            Assert.False(TaskRules.HoldForTask(false, false, false, false));
            Assert.False(TaskRules.HoldForTask(true, true, false, false));
            Assert.False(TaskRules.HoldForTask(true, false, true, false));
            Assert.False(TaskRules.HoldForTask(true, false, false, true));
        }

        [Fact]
        public void CargoRefusesCommandsThatChangeBodiesOrOrders()
        {
            // The model change is refused only when the second flag is set. Glow runs even then,
            // and auto-loot runs with the second flag only if the third flag is also set.
            Assert.True(CargoCommandRules.MayRun(WheelCommand.NextModel, false, false));
            Assert.False(CargoCommandRules.MayRun(WheelCommand.NextModel, true, false));
            Assert.True(CargoCommandRules.MayRun(WheelCommand.Glow, true, false));
            Assert.False(CargoCommandRules.MayRun(WheelCommand.AutoLoot, true, false));
            Assert.True(CargoCommandRules.MayRun(WheelCommand.AutoLoot, true, true));
        }
    }
}
