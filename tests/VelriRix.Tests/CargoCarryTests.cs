/*
 * Exercises CargoCarry directly, without the host, on a world rebuilt by Level.Clear. The carry
 * takes a rigidbody prop, is steered with Target, and advances one Tick per 0.02 s world step. The
 * first test checks which props Begin accepts and the Fragile flag. The second lifts a clock,
 * pushes it into a wall and then sets it back down.
 */
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class CargoCarryTests
    {
        private static Rigidbody Prop(string name, Vector3 centre, Vector3 size)
        {
            // Every prop gets the same 2 kg mass, so props differ only in name, size and
            // isKinematic.
            var rb = Level.Box(name, centre, size).AddComponent<Rigidbody>(); rb.mass = 2f; return rb;
        }

        private static void Carry(CargoCarry carry, int frames)
        {
            // Tick runs before each world step, one pair per simulated frame.
            for (int i = 0; i < frames; i++) { carry.Tick(); World.Step(.02f); }
        }

        [Fact]
        public void BeginTakesOnlySmallLoosePropsAndMarksOrbsFragile()
        {
            Level.Clear();
            var carry = new CargoCarry();
            // A 1×3×1 crate is refused, and so is a small kinematic lamp; neither leaves the carry
            // active.
            Assert.False(carry.Begin(Prop("Crate", new Vector3(0, 1.5f, 0), new Vector3(1, 3, 1))));
            var pinned = Prop("Lamp", new Vector3(3, .2f, 0), Vector3.one * .4f); pinned.isKinematic = true;
            Assert.False(carry.Begin(pinned));
            Assert.False(carry.Active);
            Assert.True(carry.Begin(Prop("Valuable Orb", new Vector3(-3, .15f, 0), Vector3.one * .3f)));
            Assert.True(carry.Fragile);
            // A second Begin succeeds while the orb is held, and the clock is not fragile.
            Assert.True(carry.Begin(Prop("Valuable Clock", new Vector3(0, .2f, -3), Vector3.one * .4f), "Clock"));
            Assert.False(carry.Fragile);
        }

        [Fact]
        public void LiftsToTheTargetStopsAtAWallAndSettlesOnTheFloor()
        {
            Level.Clear();
            Level.Box("Wall", new Vector3(2, 1, 0), new Vector3(.3f, 2, 4));
            var carry = new CargoCarry();
            carry.Begin(Prop("Valuable Clock", new Vector3(0, .2f, 0), Vector3.one * .4f));
            carry.Target(new Vector3(0, 1.2f, 0));
            Carry(carry, 150);
            Assert.True(CarryRules.Lifted(carry.Center.y, 1.2f), carry.Center.ToString());
            Assert.False(carry.OnSupport(new Vector3(0, 0, 0)));
            // A spot inside the wall is refused; the open floor is not.
            Assert.False(carry.CanPlaceAt(new Vector3(2, .2f, 0)));
            Assert.True(carry.CanPlaceAt(new Vector3(-1, .2f, 0)));
            carry.Target(new Vector3(4, 1.2f, 0));
            Carry(carry, 150);
            // The wall's near face is at x = 1.85 (centre 2, half of 0.3 wide). The clock
            // therefore stays short of x = 2, and HorizontalBlocked reports the stop.
            Assert.True(carry.HorizontalBlocked);
            Assert.True(carry.Center.x < 2f);
            // This third target is the floor spot, passed with true, and the carry gets 600 frames
            // to settle there.
            carry.Target(new Vector3(0, .2f, 0), true);
            Carry(carry, 600);
            Assert.True(carry.OnSupport(new Vector3(0, .2f, 0)), carry.Center.ToString());
        }
    }
}
