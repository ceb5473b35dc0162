/*
 * Checks LootParty, the shared bookkeeping for loot workers identified by integer ids. It tracks
 * who may lift, who holds the single delivery lane, which items and drop spots are claimed, where
 * scouts stand, and which items are deferred until when. Times and positions are passed in as
 * arguments, so the tests use fixed numbers and build no world.
 */
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class LootPartyTests
    {
        /// <summary>
        /// Points on the x axis at 0, 2, 10 and 20 m; the tests treat 2 m as beside A and the
        /// others as far from it.
        /// </summary>
        private static readonly Vector3 A = Vector3.zero, Near = new Vector3(2, 0, 0), Far = new Vector3(10, 0, 0), Farther = new Vector3(20, 0, 0);

        [Fact]
        public void LiftsStartOldestFirstWithinTheLimitAndApartFromCarriers()
        {
            var party = new LootParty();
            Assert.True(party.TryLift(1, A, 2));
            // Asking again while already lifting still answers true.
            Assert.True(party.TryLift(1, A, 2));
            // Worker 2 waits beside carrier 1; worker 3, far away, may start meanwhile.
            Assert.False(party.TryLift(2, Near, 3));
            Assert.True(party.TryLift(3, Far, 3));
            Assert.Equal(1, party.WaitingCount);
            // At the limit nobody starts, and a clear older waiter goes before a younger one.
            Assert.False(party.TryLift(4, Farther, 2));
            party.Release(1);
            Assert.False(party.TryLift(4, Farther, 3));
            Assert.True(party.TryLift(2, Near, 3));
            Assert.True(party.TryLift(4, Farther, 3));
            // The carriers are now 3, 2 and 4, exactly the limit of three.
            Assert.Equal(3, party.CarrierCount);
            party.Reset();
            Assert.Equal(0, party.CarrierCount + party.WaitingCount);
        }

        [Fact]
        public void DeliveryLaneGoesInTurnAndStallsOnlyWhileSomeoneWaits()
        {
            var party = new LootParty();
            // A worker that is not carrying cannot take the lane.
            Assert.False(party.TryDelivery(1));
            party.TryLift(1, A, 3); party.TryLift(2, Far, 3);
            Assert.True(party.TryDelivery(1, 100f));
            Assert.False(party.DeliveryStalled(1, 200f));
            // Worker 2 is refused while worker 1 holds the lane, and from this request on the lane
            // can stall.
            Assert.False(party.TryDelivery(2, 100f));
            party.TouchDelivery(1, 110f);
            Assert.False(party.DeliveryStalled(1, 117.9f));
            // After the touch at 110, the lane is not yet stalled at 117.9 but is stalled at 118,
            // eight seconds later.
            Assert.True(party.DeliveryStalled(1, 118f));
            party.TouchDelivery(1, 124f);
            // The touch at 124 does not clear it: at 125 the lane still counts as stalled.
            Assert.True(party.DeliveryStalled(1, 125f));
            // A younger carrier near the lane owner yields; the owner never does.
            party.UpdateCarrier(2, Near);
            Assert.True(party.ShouldYield(2, Near, 3f));
            Assert.False(party.ShouldYield(1, A, 3f));
            party.ReleaseDelivery(1);
            // -1 means the lane has no owner.
            Assert.Equal(-1, party.DeliveryOwner);
            Assert.True(party.TryDelivery(2, 130f));
            // Without a lane owner nearby, the younger of two close carriers yields to the older.
            party.ReleaseDelivery(2);
            Assert.True(party.ShouldYield(2, Near, 3f));
            Assert.False(party.ShouldYield(1, A, 3f));
        }

        [Fact]
        public void ClaimsScoutsAndDropsKeepWorkersApart()
        {
            var party = new LootParty();
            // The same worker may claim item 7 again; a different worker is refused.
            Assert.True(party.Claim(7, 1));
            Assert.True(party.Claim(7, 1));
            Assert.False(party.Claim(7, 2));
            Assert.True(party.ReserveDrop(1, A, .3f));
            // For worker 2, a spot 0.6 m beside worker 1's reservation is refused, the same x and
            // z 2 m higher is accepted, and worker 1 may reserve beside its own spot.
            Assert.False(party.ReserveDrop(2, new Vector3(.6f, 0, 0), .25f));
            Assert.True(party.ReserveDrop(2, new Vector3(.6f, 2f, 0), .25f));
            Assert.True(party.ReserveDrop(1, new Vector3(.6f, 0, 0), .3f));
            party.Scout(1, A);
            // A scout at A rules out other workers near it, but not the scout itself.
            Assert.False(party.ScoutAvailable(Near, 2));
            Assert.True(party.ScoutAvailable(Near, 1));
            party.Defer(9, 5f);
            // Item 9 is deferred until time 5: true at 4, false at 5 exactly.
            Assert.True(party.Deferred(9, 4f));
            Assert.False(party.Deferred(9, 5f));
            party.Release(1);
            // Release frees worker 1's claim and drop spot, yet a worker near A still finds
            // scouting unavailable afterwards.
            Assert.True(party.Claim(7, 2));
            Assert.True(party.ReserveDrop(3, new Vector3(.6f, 0, 0), .25f));
            Assert.False(party.ScoutAvailable(Near, 2));
        }
    }
}
