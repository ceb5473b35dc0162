/*
 * Walks one companion toward its task goal over the level's floor. The static helpers answer
 * physics questions about one point or one straight stretch: the ground below a point, a clear
 * sphere sweep, room to stand, and a walkable floor segment. An instance keeps one slot's route:
 * a goal that can be walked to in a straight line is taken directly; otherwise GridRoute plans
 * around obstacles over half-metre cells, a slice of the search per frame, and the planned cells
 * are followed. When no route exists, or a step is blocked, the block time and waypoint are kept
 * so the door opener can look there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelriRix
{
    internal sealed class TaskNavigation
    {
        private const float CellSize = .5f, StepHeight = .45f;
        internal string Status = "Idle";
        internal float BlockedAt = float.NegativeInfinity;
        internal Vector3 BlockedWaypoint;
        internal bool Planning => search != null;
        private readonly Dictionary<GridRoute.Cell, Vector3> floor = new Dictionary<GridRoute.Cell, Vector3>();
        private GridRoute search;
        private List<Vector3> route;
        private Vector3 origin, goal;
        private bool direct;
        private int index;
        private float nextDirect, retry;

        internal void Reset()
        {
            search = null; route = null; direct = false; nextDirect = retry = 0f;
            BlockedAt = float.NegativeInfinity; Status = "Idle";
        }

        /// <summary>
        /// Picks the point to walk toward this frame. Returns false, leaving next at from, while a
        /// plan is still being searched or when the goal cannot be reached; a failed plan is not
        /// retried for one second.
        /// </summary>
        internal bool Waypoint(Vector3 from, Vector3 target, Transform owner, out Vector3 next, Transform body, float clearance, bool mapWide)
        {
            next = target;
            // A goal that moved more than a metre makes the current route or search stale.
            bool moved = Flat(target - goal).magnitude > 1f;
            if (moved) { goal = target; search = null; route = null; }
            if (search == null && (moved || Time.unscaledTime >= nextDirect))
            {
                nextDirect = Time.unscaledTime + .5f;
                direct = Segment(from, target, owner, body, clearance, true);
                if (direct) route = null;
            }
            if (direct) { Status = "Direct"; return true; }
            if (route == null && search == null)
            {
                if (Time.unscaledTime < retry) { next = from; return false; }
                if (!Ground(from, owner, out origin)) origin = from;
                floor.Clear(); floor[new GridRoute.Cell(0, 0)] = origin;
                var end = new GridRoute.Cell(Mathf.RoundToInt((target.x - origin.x) / CellSize), Mathf.RoundToInt((target.z - origin.z) / CellSize));
                search = new GridRoute(new GridRoute.Cell(0, 0), end, (a, b) => Pass(a, b, owner, body, clearance),
                    mapWide ? 120 : 60, mapWide ? 8000 : 3000, true);
            }
            if (search != null)
            {
                search.Advance(120);
                if (!search.Finished) { Status = "Planning"; next = from; return false; }
                var path = search.Path; bool partial = search.Partial; search = null;
                if (path == null || path.Count < 2) { Block(target); next = from; return false; }
                route = new List<Vector3>();
                for (int i = 1; i < path.Count; i++) route.Add(floor[path[i]]);
                index = 0; Status = (partial ? "Partial route " : "Route ") + route.Count + " cells";
            }
            while (index < route.Count && Flat(from - route[index]).magnitude < .3f) index++;
            // Cuts a corner when the waypoint after the current one is already in a straight line.
            if (index + 1 < route.Count && Segment(from, route[index + 1], owner, body, clearance, true)) index++;
            // At the route's end the goal itself is next; a partial route plans again from there.
            if (index >= route.Count) { route = null; nextDirect = 0f; return true; }
            next = route[index];
            return true;
        }

        /// <summary>
        /// Moves from toward target by at most speed times the frame time, onto the ground. A
        /// blocked step leaves next at from, drops the route and records the block.
        /// </summary>
        internal bool Step(Vector3 from, Vector3 target, Transform owner, float speed, out Vector3 next, float clearance, Transform body)
        {
            next = from;
            Vector3 delta = Flat(target - from);
            if (delta.sqrMagnitude < .0001f) return true;
            if (!Ground(from + Vector3.ClampMagnitude(delta, speed * Time.deltaTime), owner, out Vector3 ground) ||
                !Segment(from, ground, owner, body, clearance, true))
            { Block(target); route = null; return false; }
            next = ground;
            return true;
        }

        private void Block(Vector3 waypoint)
        {
            BlockedAt = Time.unscaledTime; BlockedWaypoint = waypoint; retry = Time.unscaledTime + 1f; Status = "Blocked";
        }

        /// <summary>
        /// One grid step: the neighbour cell must have ground that is walkable from the cell's
        /// floor. The first floor found for a cell is kept as its waypoint.
        /// </summary>
        private bool Pass(GridRoute.Cell a, GridRoute.Cell b, Transform owner, Transform body, float clearance)
        {
            if (!floor.TryGetValue(a, out Vector3 from)) return false;
            var point = new Vector3(origin.x + b.X * CellSize, from.y, origin.z + b.Z * CellSize);
            if (!Ground(point, owner, out Vector3 ground) || !Segment(from, ground, owner, body, clearance, true)) return false;
            if (!floor.ContainsKey(b)) floor[b] = ground;
            return true;
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>The owner's own colliders never block its companions.</summary>
        internal static bool OwnerCollider(Transform hit, Transform owner) => hit != null && owner != null && hit.IsChildOf(owner);

        private static bool Skip(Transform hit, Transform owner, Transform ignore) => OwnerCollider(hit, owner) || (ignore != null && hit.IsChildOf(ignore));

        /// <summary>
        /// Sweeps a sphere from a to b. Triggers, the owner and ignore (with its children) do not
        /// block, and a collider already touching the sphere at a blocks only a move toward it.
        /// </summary>
        internal static bool Clear(Vector3 a, Vector3 b, Transform owner, Transform ignore, float radius)
        {
            Vector3 delta = b - a; float length = delta.magnitude;
            if (length < .0001f) return true;
            foreach (RaycastHit hit in Physics.SphereCastAll(a, radius, delta / length, length, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || Skip(hit.transform, owner, ignore)) continue;
                if (hit.distance <= 0f && Vector3.Dot(hit.collider.ClosestPoint(a) - a, delta) <= 0f) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The nearest upward-facing static surface from 1.1 above the point to 1.9 below it, lifted
        /// 0.08 to where a companion stands; loose physics objects and the owner are not ground.
        /// With none, ground is the point.
        /// </summary>
        internal static bool Ground(Vector3 point, Transform owner, out Vector3 ground)
        {
            ground = point; float best = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 1.1f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || OwnerCollider(hit.transform, owner) || hit.normal.y < .6f ||
                    (hit.rigidbody != null && !hit.rigidbody.isKinematic) || hit.distance >= best) continue;
                best = hit.distance; ground = hit.point + Vector3.up * .08f;
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>Room for a body of the radius at the ankle and at chest height above a ground point.</summary>
        internal static bool Standable(Vector3 point, Transform owner, Transform ignore, float radius)
        {
            foreach (float height in new[] { radius + .1f, Mathf.Max(radius + .1f, .75f) })
                foreach (Collider c in Physics.OverlapSphere(point + Vector3.up * height, radius, ~0, QueryTriggerInteraction.Ignore))
                    if (c != null && !Skip(c.transform, owner, ignore)) return false;
            return true;
        }

        /// <summary>
        /// Walks the floor from one point to another in quarter-metre samples: each needs ground,
        /// may rise at most a step (and drop at most a step unless allowDrop), and the body's
        /// sphere, carried a step above the floor, must sweep clear between samples.
        /// </summary>
        internal static bool Segment(Vector3 from, Vector3 to, Transform owner, Transform ignore, float radius, bool allowDrop)
        {
            if (!Ground(from, owner, out Vector3 last)) return false;
            int steps = Mathf.Max(1, (int)Math.Ceiling(Flat(to - from).magnitude / .25f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 point = Vector3.Lerp(from, to, i / (float)steps); point.y = Mathf.Max(point.y, last.y);
                if (!Ground(point, owner, out Vector3 ground)) return false;
                float rise = ground.y - last.y;
                if (rise > StepHeight || (!allowDrop && rise < -StepHeight)) return false;
                // A drop is swept level to above the new ground, then straight down onto it.
                Vector3 lift = Vector3.up * (radius + StepHeight), top = new Vector3(ground.x, Mathf.Max(last.y, ground.y), ground.z) + lift;
                if (!Clear(last + lift, top, owner, ignore, radius) || (rise < 0f && !Clear(top, ground + lift, owner, ignore, radius))) return false;
                last = ground;
            }
            return true;
        }
    }
}
