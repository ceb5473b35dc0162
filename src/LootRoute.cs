/*
 * Provides three movement helpers. GridRoute runs an A* search over eight-neighbour grid cells,
 * limited to a square around the start and to a count of expanded cells, and advances a caller-set
 * number of cells per call until it ends with a full, partial or no path. JumpRules and JumpMotion
 * plan a hop of 1.35 units, or in place for manual jumps, along a flattened direction. They test
 * the arc in twelve segments against TaskNavigation clearance checks, then move the transform
 * along it each Tick, returning it to the start point if a step is blocked. MapSurvey gathers
 * points from level objects and NavMesh triangle centres into coarse buckets and hands out the
 * nearest unvisited, undeferred, grounded one, recording whether the caller reached it or was
 * blocked.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace VelriRix
{
    // ====================================================================
    //  Pure route search: a bounded A* over grid cells with a
    //  caller-supplied traversal test.
    // ====================================================================
    internal sealed class GridRoute
    {
        /// <summary>
        /// Value equality on X and Z lets cells serve as dictionary and set keys.
        /// </summary>
        internal struct Cell : IEquatable<Cell>
        {
            internal readonly int X, Z;
            internal Cell(int x, int z) { X = x; Z = z; }
            public bool Equals(Cell b) => X == b.X && Z == b.Z;
            public override bool Equals(object b) => b is Cell other && Equals(other);
            public override int GetHashCode() => X * 397 ^ Z;
        }

        private readonly Cell start, end;
        private readonly Func<Cell, Cell, bool> pass;
        private readonly int bound;
        private readonly int maxExpanded;
        private readonly bool allowPartial;
        /// <summary>
        /// Best known cost from the start for each reached cell; prev gives each cell's predecessor
        /// on that cheapest route.
        /// </summary>
        private readonly Dictionary<Cell, float> cost = new Dictionary<Cell, float>();
        private readonly Dictionary<Cell, Cell> prev = new Dictionary<Cell, Cell>();
        /// <summary>
        /// Cells already expanded are never reopened, even if a cheaper route to them turns up
        /// later.
        /// </summary>
        private readonly HashSet<Cell> closed = new HashSet<Cell>();
        /// <summary>
        /// Frontier kept as a plain list; the lowest cost-plus-heuristic cell is found by a linear
        /// scan.
        /// </summary>
        private readonly List<Cell> open = new List<Cell>();
        /// <summary>
        /// Expanded cell with the smallest heuristic so far, used to build a partial route.
        /// </summary>
        private Cell closest;
        private float closestDistance;
        private int expanded;
        internal bool Partial { get; private set; }
        internal bool Finished { get; private set; }
        /// <summary>
        /// Null until a route is built; stays null when the search ends without one.
        /// </summary>
        internal List<Cell> Path { get; private set; }

        internal GridRoute(Cell a, Cell b, Func<Cell, Cell, bool> traversable,
                            int bound = 36, int maxExpanded = 1500,
                            bool allowPartial = false)
        {
            start = a; end = b; pass = traversable;
            this.bound = bound; this.maxExpanded = maxExpanded;
            this.allowPartial = allowPartial;
            // closest starts at the start cell, so a search that never gets nearer cannot yield a
            // partial route.
            closest = a; closestDistance = Heuristic(a, b);
            open.Add(a); cost[a] = 0;
        }

        /// <summary>
        /// Octile distance with straight steps costing 1 and diagonal steps about 1.414, the same
        /// step costs Advance uses; e.g. dx 3 and dz 1 give 3 + .414 = 3.414.
        /// </summary>
        private static float Heuristic(Cell a, Cell b)
        {
            int dx = Math.Abs(a.X - b.X), dz = Math.Abs(a.Z - b.Z);
            return Math.Max(dx, dz) + (1.41421356f - 1f) * Math.Min(dx, dz);
        }

        /// <summary>
        /// Walks predecessors back from c to the start and reverses, so Path runs from the start to
        /// c inclusive.
        /// </summary>
        private void Finish(Cell c, bool partial)
        {
            Path = new List<Cell> { c };
            while (!c.Equals(start)) { c = prev[c]; Path.Add(c); }
            Path.Reverse(); Partial = partial; Finished = true;
        }

        private void Exhausted()
        {
            // When allowed, return the closest reached cell as a partial route
            // if it made enough progress toward the goal.
            if (allowPartial && !closest.Equals(start)
                && Heuristic(start, end) - closestDistance >= 4f) Finish(closest, true);
            else Finished = true;
        }

        // Expands at most budget cells per call, so a search can be spread
        // over several frames.
        internal void Advance(int budget)
        {
            // Each iteration expands one cell; once the search has finished, Advance returns at
            // once.
            while (!Finished && budget-- > 0)
            {
                // The cap is checked before another cell is taken, so at most maxExpanded cells
                // are closed.
                if (open.Count == 0 || expanded >= maxExpanded) { Exhausted(); return; }
                int best = 0; float bestCost = float.PositiveInfinity;
                for (int i = 0; i < open.Count; i++)
                {
                    float score = cost[open[i]] + Heuristic(open[i], end);
                    // Strict < keeps the earliest list entry on equal scores.
                    if (score < bestCost) { bestCost = score; best = i; }
                }
                Cell c = open[best]; open.RemoveAt(best);
                closed.Add(c);
                expanded++;
                float h = Heuristic(c, end);
                if (h < closestDistance) { closestDistance = h; closest = c; }
                // The goal is accepted when it is taken from the frontier, not when first
                // discovered.
                if (c.Equals(end)) { Finish(c, false); return; }
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    var n = new Cell(c.X + dx, c.Z + dz);
                    // Neighbours more than bound cells from the start on either axis lie outside
                    // the search square; with the default 36 that square is 73 cells wide.
                    if (Math.Abs(n.X - start.X) > bound || Math.Abs(n.Z - start.Z) > bound
                        || closed.Contains(n)) continue;
                    // No clipping through a pinched corner between two blocked cells.
                    if (dx != 0 && dz != 0
                        && (!pass(c, new Cell(c.X + dx, c.Z))
                            || !pass(c, new Cell(c.X, c.Z + dz)))) continue;
                    if (!pass(c, n)) continue;
                    float g = cost[c] + (dx != 0 && dz != 0 ? 1.41421356f : 1f);
                    float old;
                    // A cell's recorded cost and predecessor are replaced only by a strictly
                    // cheaper route.
                    if (cost.TryGetValue(n, out old) && old <= g) continue;
                    cost[n] = g; prev[n] = c;
                    if (!open.Contains(n)) open.Add(n);
                }
            }
        }
    }

    // ====================================================================
    //  Jump arc parameters.
    // ====================================================================
    internal static class JumpRules
    {
        /// <summary>
        /// Seconds that Tick takes to move from start to end.
        /// </summary>
        internal const float Duration = .65f;
        internal const float Height = .85f;
        /// <summary>
        /// Clamps the fraction to 0..1 and returns a parabola that is zero at both ends and peaks
        /// in the middle: Lift(.5) = 3.4 * .5 * .5 = .85, equal to Height.
        /// </summary>
        internal static float Lift(float fraction)
        {
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            return 3.4f * fraction * (1 - fraction);
        }
    }

    internal sealed class JumpMotion
    {
        internal bool Active { get; private set; }
        private Vector3 start, end, last;
        /// <summary>
        /// begun is when the current jump started; ready is the earliest time another jump may
        /// begin.
        /// </summary>
        private float begun, ready;
        /// <summary>
        /// Clearing ready also drops any pending cooldown.
        /// </summary>
        internal void Reset() { Active = false; ready = 0f; }
        /// <summary>
        /// Straight-line position at fraction t, raised by the Lift parabola; t .5 sits .85 above
        /// the midpoint of start and end.
        /// </summary>
        private Vector3 At(float t)
        {
            return Vector3.Lerp(start, end, t)
                 + Vector3.up * JumpRules.Lift(t);
        }
        /// <summary>
        /// A segment passes only when TaskNavigation.Clear accepts it at both offsets: .23 up with
        /// .16, and .72 up with .18.
        /// </summary>
        private static bool ClearArcSegment(Vector3 a, Vector3 b, Transform owner)
            => TaskNavigation.Clear(a + Vector3.up * .23f,
                                     b + Vector3.up * .23f, owner, null, .16f)
            && TaskNavigation.Clear(a + Vector3.up * .72f,
                                     b + Vector3.up * .72f, owner, null, .18f);
        /// <summary>
        /// Samples the arc at twelve equal fractions and checks each segment from the previous
        /// sample, beginning at the start point.
        /// </summary>
        private bool ValidArc(Transform owner)
        {
            Vector3 prior = start;
            for (int step = 1; step <= 12; step++)
            {
                Vector3 sample = At(step / 12f);
                if (!ClearArcSegment(prior, sample, owner)) return false;
                prior = sample;
            }
            return true;
        }
        /// <summary>
        /// Manual jump along the bot's current facing.
        /// </summary>
        internal bool Begin(Transform bot, Transform owner)
            => BeginToward(bot, owner, bot.forward, false);
        internal bool BeginToward(Transform bot, Transform owner,
                                   Vector3 direction, bool automatic)
        {
            // An active jump or an unexpired cooldown refuses a new one.
            if (Active || Time.time < ready) return false;
            // The grounded start must lie within .4 vertically of the bot.
            if (!TaskNavigation.Ground(bot.position, owner, out start)
                || Mathf.Abs(bot.position.y - start.y) > .4f) return false;
            // Height is dropped from the direction; a near-vertical or zero direction is refused.
            Vector3 flat = TaskNavigation.Flat(direction).normalized;
            if (flat.sqrMagnitude < .01f) return false;
            // The landing is sought 1.35 ahead and must be within .45 in height of the start,
            // standable, and reachable by a clear arc.
            if (!TaskNavigation.Ground(start + flat * 1.35f, owner, out end)
                || Mathf.Abs(end.y - start.y) > .45f
                || !TaskNavigation.Standable(end, owner, null, .18f)
                || !ValidArc(owner))
            {
                // A failed automatic attempt still starts the 1.2 second cooldown, so it cannot be
                // retried until that passes.
                if (automatic) { ready = Time.time + 1.2f; return false; }
                // Manual stay-put remains a safe fallback.
                end = start;
                // The in-place arc is still checked, because the hop rises above the start.
                if (!TaskNavigation.Standable(end, owner, null, .18f)
                    || !ValidArc(owner)) return false;
            }
            // Automatic jumps are refused where the direct floor segment is
            // clear or the jump would be too short.
            if (automatic && (TaskNavigation.Segment(start, end, owner,
                    null, .18f, true)
                || FlatDistance(start, end) < .7f))
            {
                ready = Time.time + 1.2f; return false;
            }
            // last holds the previous arc sample so that Tick checks only each frame's step.
            last = start;
            // The cooldown is counted from the start of the jump, so with a .65 second jump the
            // next may begin .55 seconds after landing.
            begun = Time.time; ready = Time.time + 1.2f; Active = true; return true;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
            => TaskNavigation.Flat(a - b).magnitude;

        /// <summary>
        /// Returns false only when no jump is active; otherwise the bot's position has been set
        /// during this call.
        /// </summary>
        internal bool Tick(Transform bot, Transform owner)
        {
            if (!Active) return false;
            // Progress is elapsed time over Duration: .325 seconds in gives t .5, the top of the
            // arc.
            float t = Mathf.Clamp01((Time.time - begun) / JumpRules.Duration);
            Vector3 next = At(t);
            // A blocked step ends the jump and puts the bot back at the start point.
            if (!ClearArcSegment(last, next, owner))
            {
                bot.position = start; Active = false; return true;
            }
            bot.position = next;
            last = next;
            // The final step snaps exactly onto end.
            if (t >= 1f) { Active = false; bot.position = end; }
            return true;
        }
    }

    // ====================================================================
    //  Exploration survey over level points and NavMesh triangle centres.
    //  The list is bounded and deduplicated.
    // ====================================================================
    internal sealed class MapSurvey
    {
        /// <summary>
        /// One position per bucket; the first point added to a bucket is the one kept.
        /// </summary>
        private readonly Dictionary<(int, int, int), Vector3> points
            = new Dictionary<(int, int, int), Vector3>();
        private readonly HashSet<(int, int, int)> visited
            = new HashSet<(int, int, int)>();
        /// <summary>
        /// Bucket to the unscaled time until which Pick skips it.
        /// </summary>
        private readonly Dictionary<(int, int, int), float> deferred
            = new Dictionary<(int, int, int), float>();
        /// <summary>
        /// Unscaled time of the next allowed Refresh.
        /// </summary>
        private float refresh;
        private bool hasMapPoints, active;
        /// <summary>
        /// Bucket of the point last returned by Pick, meaningful while active is set.
        /// </summary>
        private (int, int, int) activeKey;
        internal int Visited => visited.Count;
        internal int Count => points.Count;
        internal bool HasMapPoints => hasMapPoints;
        /// <summary>
        /// Buckets are 4 wide in x and z and 2 high, e.g. (5, 1, -1) maps to (1, 0, -1).
        /// </summary>
        private static (int, int, int) Key(Vector3 p)
            => (Mathf.FloorToInt(p.x / 4), Mathf.FloorToInt(p.y / 2), Mathf.FloorToInt(p.z / 4));
        /// <summary>
        /// Setting refresh to 0 makes the next Pick gather points again at once.
        /// </summary>
        internal void Reset()
        {
            points.Clear(); visited.Clear(); deferred.Clear(); refresh = 0;
            hasMapPoints = false; active = false;
        }
        private void Add(Vector3 p)
        {
            // Points with NaN or infinite coordinates are dropped, and nothing is added once 2048
            // buckets exist.
            if (float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y)
                || float.IsInfinity(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.z)
                || points.Count >= 2048) return;
            var k = Key(p);
            if (!points.ContainsKey(k)) points[k] = p;
        }
        private void Refresh()
        {
            // Gathering runs at most once every 12 unscaled seconds and only adds points; only
            // Reset removes them.
            if (Time.unscaledTime < refresh) return;
            refresh = Time.unscaledTime + 12f;
            var level = GameBridge.Find("LevelPoint");
            // Level objects are added first, so their positions claim buckets before NavMesh
            // centres.
            if (level != null && typeof(Component).IsAssignableFrom(level))
                foreach (Object o in Object.FindObjectsOfType(level))
                { Component c = o as Component;
                  if (c != null && c.gameObject.activeInHierarchy) Add(c.transform.position); }
            // Any exception from triangulation is swallowed, keeping the level points already
            // added.
            try
            {
                UnityEngine.AI.NavMeshTriangulation tri = UnityEngine.AI.NavMesh.CalculateTriangulation();
                Vector3[] v = tri.vertices; int[] idx = tri.indices;
                // Each index triple is one triangle whose centre is the average of its three
                // vertices; triples with an index outside the vertex array are skipped.
                if (v != null && idx != null)
                    for (int i = 0; i + 2 < idx.Length && points.Count < 2048; i += 3)
                        if (idx[i] >= 0 && idx[i + 1] >= 0 && idx[i + 2] >= 0
                            && idx[i] < v.Length && idx[i + 1] < v.Length
                            && idx[i + 2] < v.Length)
                            Add((v[idx[i]] + v[idx[i + 1]] + v[idx[i + 2]]) / 3f);
            }
            catch { }
            // Counts every point gathered so far, not only those from this pass.
            hasMapPoints = points.Count > 0;
        }
        internal void Reached(Vector3 p)
        {
            // Marks the bucket handed out by Pick, falling back to the bucket of p when Pick has
            // not set one.
            if (active) visited.Add(activeKey);
            else visited.Add(Key(p));
            active = false;
        }
        internal void Blocked(Vector3 p)
        {
            // Defers for 120 seconds the same bucket that Reached would mark.
            deferred[active ? activeKey : Key(p)] = Time.unscaledTime + 120f;
            active = false;
        }
        // Nearest validated unvisited point that the caller reports available.
        internal bool Pick(Vector3 from, Transform owner, out Vector3 target,
                            Func<Vector3, bool> available = null)
        {
            // target defaults to from, which is what the caller gets on a false return.
            Refresh(); target = from;
            var sorted = new List<KeyValuePair<(int, int, int), Vector3>>();
            foreach (var pair in points)
                if (available == null || available(pair.Value))
                    if (!visited.Contains(pair.Key))
                    {
                        float until;
                        if (deferred.TryGetValue(pair.Key, out until)
                            && Time.unscaledTime < until) continue;
                        // Points within 1.7 of the searcher count as visited at once.
                        if (Vector3.Distance(pair.Value, from) < 1.7f)
                        { visited.Add(pair.Key); continue; }
                        sorted.Add(pair);
                    }
            // Nearest first, by squared distance.
            sorted.Sort((a, b) => Vector3.SqrMagnitude(a.Value - from)
                .CompareTo(Vector3.SqrMagnitude(b.Value - from)));
            const int triedLimit = 24;
            // Only the 24 nearest candidates are tried per call; farther ones wait for a later
            // call, after nearer ones are deferred or visited.
            for (int i = 0; i < Math.Min(sorted.Count, triedLimit); i++)
            {
                var k = sorted[i].Key; Vector3 first = sorted[i].Value;
                // Raw points may lie inside walls or on decorative geometry.
                // Defer those without standable ground for two minutes.
                Vector3 proven;
                if (!TaskNavigation.Ground(first, owner, out proven)
                    || !TaskNavigation.Standable(proven, owner, null, .18f))
                { deferred[k] = Time.unscaledTime + 120f; continue; }
                // available is asked again with the grounded point, which may differ from the raw
                // one; a refusal here is not deferred.
                if (available != null && !available(proven)) continue;
                target = proven;
                // The chosen bucket is remembered so that Reached and Blocked mark it even when
                // their point differs.
                activeKey = k;
                active = true;
                return true;
            }
            return false;
        }
    }
}
