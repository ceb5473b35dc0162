/*
 * Coordinates workers, identified by int ids, around shared loot work. A worker calls TryLift
 * until it becomes a carrier with a rising order number. Carriers then queue for a single delivery
 * lane with TryDelivery, report progress with TouchDelivery and give it up with ReleaseDelivery,
 * while DeliveryStalled tells the owner it has held the lane too long. The same object also tracks
 * item claims, scouting positions and drop landing reservations. Release frees one worker's lift,
 * carrier slot, delivery place, claims and drop reservation, and Reset clears everything.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace VelriRix
{
    internal sealed class LootParty
    {
        private readonly List<int> liftQueue = new List<int>();
        private readonly List<int> deliveryQueue = new List<int>();
        private readonly Dictionary<int, Vector3> liftRequests = new Dictionary<int, Vector3>();
        /// <summary>
        /// Worker id to its current lift point and the order number taken when it became a carrier;
        /// a lower Order means an earlier lift.
        /// </summary>
        private readonly Dictionary<int, (Vector3 Point, long Order)> carriers
            = new Dictionary<int, (Vector3 Point, long Order)>();
        /// <summary>
        /// Body id to a time until which Deferred reports true; a later Defer replaces the time.
        /// </summary>
        private readonly Dictionary<int, float> deferred = new Dictionary<int, float>();
        /// <summary>
        /// -1 means the delivery lane is free.
        /// </summary>
        private int deliveryOwner = -1;
        private long order;
        private float deliveryProgressAt;
        private float deliveryAcquiredAt;
        internal int DeliveryWaiters => deliveryQueue.Count;
        internal int CarrierCount => carriers.Count;
        internal int WaitingCount => liftQueue.Count + deliveryQueue.Count;
        internal int DeliveryOwner => deliveryOwner;
        internal bool Deferred(int body, float now)
            => deferred.TryGetValue(body, out float until) && now < until;
        internal void Defer(int body, float until) => deferred[body] = until;

        /// <summary>
        /// A point is clear when it is at least 3 units from every carrier's recorded point.
        /// </summary>
        private bool LiftClear(Vector3 point)
        {
            foreach (var carrier in carriers.Values)
                if (Vector3.Distance(carrier.Point, point) < 3f) return false;
            return true;
        }

        // Queue first, then start lifts oldest-first while there is capacity
        // and the lift point is clear of other carriers.
        internal bool TryLift(int worker, Vector3 point, int limit)
        {
            // An existing carrier keeps its slot, so repeated calls are harmless.
            if (carriers.ContainsKey(worker)) return true;
            if (!liftQueue.Contains(worker)) liftQueue.Add(worker);
            liftRequests[worker] = point;
            // Even when refused, the worker stays queued with its latest point so a later call can
            // start it.
            if (carriers.Count >= limit || !LiftClear(point)) return false;
            // Older waiters whose own points are clear go first; older waiters blocked by a nearby
            // carrier are skipped. Example: carriers {A}, queue [B, C], B's point 2 units from A:
            // C may start while B waits.
            foreach (int other in liftQueue)
            {
                if (other == worker) break;
                if (liftRequests.TryGetValue(other, out Vector3 otherPoint)
                    && LiftClear(otherPoint)) return false;
            }
            // Leaving the queue before taking the slot keeps a worker out of both lists at once.
            CancelLift(worker);
            carriers[worker] = (point, ++order);
            return true;
        }

        internal void CancelLift(int worker)
        {
            liftQueue.Remove(worker);
            liftRequests.Remove(worker);
        }

        /// <summary>
        /// Keeps the original order number, so moving does not change who counts as older in
        /// ShouldYield; unknown workers are ignored.
        /// </summary>
        internal void UpdateCarrier(int worker, Vector3 point)
        {
            if (carriers.TryGetValue(worker, out var assignment))
                carriers[worker] = (point, assignment.Order);
        }
        internal bool OwnsCarrier(int worker) => carriers.ContainsKey(worker);

        internal bool TryDelivery(int worker, float now = 0f)
        {
            // Only carriers may queue for delivery.
            if (!carriers.ContainsKey(worker)) return false;
            if (deliveryOwner == worker) return true;
            if (!deliveryQueue.Contains(worker)) deliveryQueue.Add(worker);
            // The lane goes only to the head of the queue, and only once no one owns it.
            if (deliveryOwner >= 0 || deliveryQueue[0] != worker) return false;
            deliveryQueue.RemoveAt(0);
            deliveryOwner = worker;
            // Both stall timers start from the grant time.
            deliveryProgressAt = deliveryAcquiredAt = now;
            return true;
        }

        internal void TouchDelivery(int worker, float now)
        {
            if (deliveryOwner == worker) deliveryProgressAt = now;
        }

        /// <summary>
        /// A stall is reported only while someone waits: 8 seconds without TouchDelivery or 25
        /// since the grant. Example: granted at 100, touched at 110, stalled at 118.
        /// </summary>
        internal bool DeliveryStalled(int worker, float now)
            => deliveryOwner == worker && deliveryQueue.Count > 0
                && (now - deliveryProgressAt >= 8f
                    || now - deliveryAcquiredAt >= 25f);

        internal void ReleaseDelivery(int worker)
        {
            deliveryQueue.Remove(worker);
            if (deliveryOwner == worker)
            {
                deliveryOwner = -1;
                deliveryProgressAt = deliveryAcquiredAt = 0f;
            }
        }

        // Yield to a nearby carrier that holds the delivery lane, or to an
        // older lift while this worker does not hold the lane itself.
        internal bool ShouldYield(int worker, Vector3 point, float range)
        {
            // Non-carriers never yield. The lane owner never yields either, because no other
            // carrier is the owner and the older-lift clause requires this worker not to own the
            // lane.
            if (!carriers.TryGetValue(worker, out var mine)) return false;
            foreach (KeyValuePair<int, (Vector3 Point, long Order)> other in carriers)
                if (other.Key != worker
                    && Vector3.Distance(other.Value.Point, point) < range
                    && (other.Key == deliveryOwner
                        || (deliveryOwner != worker
                            && other.Value.Order < mine.Order))) return true;
            return false;
        }

        /// <summary>
        /// Item id to the worker that claimed it.
        /// </summary>
        private readonly Dictionary<int, int> claim = new Dictionary<int, int>();
        private readonly Dictionary<int, Vector3> scouts = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, (Vector3 Point, float Radius)> drops
            = new Dictionary<int, (Vector3, float)>();
        internal readonly HashSet<int> Staged = new HashSet<int>();
        internal readonly HashSet<int> Delivered = new HashSet<int>();

        internal bool OwnsClaim(int item, int worker)
            => claim.TryGetValue(item, out int owner) && owner == worker;
        /// <summary>
        /// Unclaimed items and items already held by this worker are both available, so the owner
        /// can call Claim again.
        /// </summary>
        internal bool Available(int item, int worker)
            => !claim.TryGetValue(item, out int owner) || owner == worker;
        internal bool Claim(int item, int worker)
        {
            if (!Available(item, worker)) return false;
            claim[item] = worker;
            return true;
        }

        // A dropped round piece needs its own landing ground. Keep 0.1 of
        // surface gap between planned landing points on the same floor.
        internal bool ReserveDrop(int worker, Vector3 point, float radius)
        {
            foreach (var other in drops)
            {
                // The worker's own reservation is ignored and replaced on success; reservations
                // 1.5 or more apart in height count as another floor.
                if (other.Key == worker
                    || Mathf.Abs(other.Value.Point.y - point.y) >= 1.5f) continue;
                float horizontal = TaskNavigation.Flat(other.Value.Point - point).magnitude;
                // Example: radii .3 and .25 need .65 of horizontal distance, so an existing point
                // .6 away refuses the reservation.
                if (horizontal < other.Value.Radius + radius + .1f) return false;
            }
            drops[worker] = (point, radius);
            return true;
        }

        /// <summary>
        /// The scout entry, deferrals and the Staged and Delivered sets are left untouched.
        /// </summary>
        internal void Release(int worker)
        {
            drops.Remove(worker); carriers.Remove(worker);
            CancelLift(worker);
            ReleaseDelivery(worker);
            // Items are gathered first because a dictionary cannot be changed while it is being
            // enumerated.
            var owned = new List<int>();
            foreach (var pair in claim) if (pair.Value == worker) owned.Add(pair.Key);
            foreach (int item in owned) claim.Remove(item);
        }

        // Scouting bodies must keep apart from each other.
        internal bool ScoutAvailable(Vector3 point, int worker)
        {
            foreach (var scout in scouts)
                if (scout.Key != worker && Vector3.Distance(scout.Value, point) < 3f) return false;
            return true;
        }

        internal void Scout(int worker, Vector3 point) => scouts[worker] = point;
        internal void ReleaseScout(int worker) => scouts.Remove(worker);

        // Clears all lifts, claims, scout lanes and drop reservations.
        internal void Reset()
        {
            claim.Clear(); scouts.Clear(); drops.Clear(); carriers.Clear();
            liftQueue.Clear(); liftRequests.Clear();
            deliveryQueue.Clear(); deferred.Clear();
            deliveryOwner = -1; deliveryProgressAt = deliveryAcquiredAt = 0f;
            // Order numbers restart from zero along with the now empty carrier table.
            order = 0; Staged.Clear(); Delivered.Clear();
        }
    }
}
