/*
 * Lets a player aim at a companion, pick it up, hold it in front of the camera and lower it onto a
 * standable spot. GrabRules holds the pure range and permission checks. BotGrab tracks at most one
 * held bot: Find chooses a target along the aim ray, Begin records the hold offset, radius and
 * distance, and Tick runs each frame to follow the aim or to carry out the lowering. Release
 * chooses a landing point, and Clear ends the carry. Every move goes through a
 * TaskNavigation.Clear sweep, and a blocked move is either skipped or ends the carry where the bot
 * stands.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
namespace VelriRix;

/// <summary>Deterministic player-carry rules.</summary>
internal static class GrabRules
{
    internal const float Reach = 3.5f, MinHold = 1.1f, MaxHold = 2.7f;
    /// <summary>
    /// The hold distance is clamped to the range 1.1 to 2.7; a grab made at 0.6 is held at 1.1, and
    /// one made at 3.0 is held at 2.7.
    /// </summary>
    internal static float HoldDistance(float initial) => Math.Max(MinHold, Math.Min(MaxHold, initial));
    internal static bool CanPick(bool gameInput, bool buttonDown,
        bool occupied, bool carrying, bool jumping) => gameInput && buttonDown && !occupied && !carrying && !jumping;
    /// <summary>
    /// A hit must be non-negative, within Reach, and strictly nearer than the closest obstruction.
    /// </summary>
    internal static bool Visible(float hitDistance, float obstruction) =>
        hitDistance >= 0f && hitDistance <= Reach && hitDistance < obstruction;
}

/// <summary>Raycast carrying and smooth release for a sentinel.</summary>
internal sealed class BotGrab
{
    private MiniBot held;
    private float holdDistance, bodyRadius;
    private Vector3 offset, lastSafe, landing;
    private bool lowering, hasSafe;
    internal MiniBot Held => held;
    internal bool Active => held != null;
    internal bool Lowering => lowering;
    internal bool Owns(MiniBot bot) => ReferenceEquals(held, bot);
    internal static Ray Aim(Camera camera) => camera.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
    /// <summary>
    /// Merges the bounds of every enabled renderer that is active under Root; a bot with nothing
    /// drawn returns false and cannot be picked.
    /// </summary>
    private static bool BoundsFor(MiniBot bot, out Bounds bounds)
    {
        bounds = default;
        if (bot == null || bot.Root == null) return false;
        var set = false;
        foreach (var r in bot.Root.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!set) { bounds = r.bounds; set = true; } else bounds.Encapsulate(r.bounds);
        }
        return set;
    }
    internal int Find(IList<MiniBot> bots, Transform owner, Ray aim)
    {
        // Starting just past Reach lets any bot within Reach pass the strict closer-than test when
        // nothing is in the way.
        var blocker = GrabRules.Reach + .001f;
        var cargoType = GameBridge.Find("PhysGrabObject");
        foreach (var h in Physics.RaycastAll(aim, GrabRules.Reach, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || TaskNavigation.OwnerCollider(h.transform, owner)) continue;
            // A hit on anything with a PhysGrabObject parent cancels the whole search with -1;
            // when that type is not found, this test is skipped.
            if (cargoType != null && h.collider.GetComponentInParent(cargoType) != null) return -1;
            blocker = Mathf.Min(blocker, h.distance);
        }
        // bestDistance shrinks with each accepted bot, so the result is the index of the nearest
        // bot in front of every obstruction, or -1.
        var best = -1; var bestDistance = blocker;
        for (var i = 0; i < bots.Count; i++)
            if (BoundsFor(bots[i], out var bounds) && bounds.IntersectRay(aim, out var distance) &&
                GrabRules.Visible(distance, bestDistance)) { bestDistance = distance; best = i; }
        return best;
    }
    /// <summary>
    /// A floor counts only if it is found, lies at most .12 above the position, and is standable
    /// for the held body's radius.
    /// </summary>
    private bool SafeFloor(Vector3 pos, Transform owner, out Vector3 floor) =>
        TaskNavigation.Ground(pos, owner, out floor) && floor.y <= pos.y + .12f &&
        TaskNavigation.Standable(floor, owner, null, bodyRadius);
    internal bool Begin(MiniBot bot, Ray ray, Transform owner)
    {
        if (Active || !BoundsFor(bot, out var bounds)) return false;
        held = bot; lowering = false; held.IsHeld = true;
        offset = bounds.center - held.Root.transform.position;
        // Only the vertical part of the offset is kept, clamped to .2 to 1.1, so the hold point
        // sits directly above the root.
        offset = new Vector3(0f, Mathf.Clamp(offset.y, .2f, 1.1f), 0f);
        // The radius is the larger horizontal half-extent, capped at offset.y minus .06 and
        // clamped to .12 to .45; extents of .3 and .5 with an offset.y of .4 give min(.5, .34),
        // which is .34.
        bodyRadius = Mathf.Clamp(Mathf.Min(Mathf.Max(bounds.extents.x, bounds.extents.z), offset.y - .06f), .12f, .45f);
        holdDistance = GrabRules.HoldDistance(Vector3.Distance(ray.origin, bounds.center));
        // The pickup spot seeds lastSafe, so Release has a fallback even if the bot never passes
        // over safe floor while held.
        lastSafe = held.Root.transform.position; hasSafe = SafeFloor(lastSafe, owner, out var floor);
        if (hasSafe) lastSafe = floor;
        return true;
    }
    internal void Release(Transform owner)
    {
        if (!Active || lowering) return;
        if (held.Root == null) { Clear(); return; }
        var pos = held.Root.transform.position;
        if (!SafeFloor(pos, owner, out landing))
        {
            var found = false;
            // When the floor below is not usable, this tries eight points on a .65 ring at 45°
            // steps and takes the first one with safe floor and a clear sweep at hold height.
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4f;
                var candidate = pos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * .65f;
                if (SafeFloor(candidate, owner, out var floor) && TaskNavigation.Clear(pos + offset,
                    floor + offset, owner, null, bodyRadius)) { landing = floor; found = true; break; }
            }
            // The last fallback is the most recent safe floor, if it is within 3 and clear;
            // otherwise the bot is let go in place without lowering.
            if (!found && hasSafe && Vector3.Distance(pos, lastSafe) < 3f && TaskNavigation.Clear(
                pos + offset, lastSafe + offset, owner, null, bodyRadius)) landing = lastSafe;
            else if (!found) { Clear(); return; }
        }
        lowering = true;
    }
    internal void Tick(Camera camera, Transform owner, bool continueHolding)
    {
        if (!Active) return;
        if (held.Root == null || owner == null) { Clear(); return; }
        // Release may call Clear, so Active is checked again before the held bot is used.
        if (!continueHolding || camera == null) Release(owner);
        if (!Active) return;
        var t = held.Root.transform;
        // Capping dt at .05 stops one long frame from causing a large jump.
        var dt = Mathf.Min(Time.deltaTime, .05f);
        if (lowering)
        {
            // The bot descends at 2.1 per second; a blocked sweep ends the carry where it stands.
            var pos = Vector3.MoveTowards(t.position, landing, 2.1f * dt);
            if (TaskNavigation.Clear(t.position + offset, pos + offset, owner, null, bodyRadius)) t.position = pos;
            else { Clear(); return; }
            if (Vector3.Distance(t.position, landing) < .035f) { t.position = landing; Clear(); }
            return;
        }
        var ray = Aim(camera); var goal = ray.GetPoint(holdDistance);
        // Each sphere-cast hit pulls the goal back to .06 short of it, but never nearer than .2 to
        // the eye and never beyond the current goal, so the nearest hit wins.
        foreach (var h in Physics.SphereCastAll(ray.origin, bodyRadius, ray.direction, holdDistance,
            Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || TaskNavigation.OwnerCollider(h.transform, owner))
                continue;
            goal = ray.GetPoint(Mathf.Min(Vector3.Distance(ray.origin, goal),
                Mathf.Max(.2f, h.distance - .06f)));
        }
        var root = goal - offset;
        // The bot moves at up to 8 per second; a blocked sweep leaves it in place for that frame.
        var proposed = Vector3.MoveTowards(t.position, root, 8f * dt);
        if (TaskNavigation.Clear(t.position + offset, proposed + offset, owner, null, bodyRadius)) t.position = proposed;
        // If the bot lags more than 4.5 from the eye, for example when it is caught behind
        // geometry, it is released.
        if (Vector3.Distance(t.position + offset, ray.origin) > GrabRules.Reach + 1f) { Release(owner); return; }
        if (SafeFloor(t.position, owner, out var floor)) { lastSafe = floor; hasSafe = true; }
        // The bot turns on the horizontal plane to face the camera.
        var face = TaskNavigation.Flat(camera.transform.position - t.position);
        if (face.sqrMagnitude > .01f)
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(face), dt * 10f);
    }
    /// <summary>
    /// IsHeld is reset before the reference is dropped, so the bot is never left marked as held.
    /// </summary>
    internal void Clear() { if (held != null) held.IsHeld = false; held = null; lowering = false; hasSafe = false; }
}
