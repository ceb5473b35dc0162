/*
 * Holds the decision rules for automatic looting, plus one small cache. AutoLootPace clamps a
 * speed mode to 0–2 and maps it to factors for searching, carrying and lifting. CarrySpeed then
 * lowers the carry factor when the path is blocked, lag is high or little distance remains.
 * LootIndex keeps the last FindObjectsOfType result for one type and reuses it for 0.55 seconds of
 * unscaled time. AutoLootRules and OpenRules answer yes/no questions and compute values from
 * measurements the caller passes in, and they keep no state.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VelriRix;

internal static class AutoLootPace
{
    /// <summary>
    /// Clamps any mode into 0..2, so every preset reads -5 as mode 0 and 7 as mode 2.
    /// </summary>
    internal static int Safe(int mode) => Math.Max(0, Math.Min(2, mode));
    internal static float SearchFactor(int mode) => Safe(mode) == 0 ? 1f : Safe(mode) == 1 ? 1.3f : 1.6f;
    internal static float WalkingCarry(int mode) => Safe(mode) == 0 ? 1f : Safe(mode) == 1 ? 1.6f : 2.2f;
    internal static float ServoCarry(int mode) => Safe(mode) == 0 ? 1.3f : Safe(mode) == 1 ? 2.1f : 2.8f;
    internal static float OrdinaryLift(int mode) => Safe(mode) == 0 ? 0.85f : Safe(mode) == 1 ? 1.05f : 1.25f;
    internal static float SearchDelay(int mode) => Safe(mode) == 0 ? 1.5f : Safe(mode) == 1 ? 0.85f : 0.55f;

    internal static float CarrySpeed(int mode, float remaining, float lag, bool blocked)
    {
        float carry = WalkingCarry(mode);
        // Mode 0 or below skips throttling and returns the base factor 1. For example, mode 2 with
        // 2 units left and lag 0.5 gives min(2.2, 1) = 1.
        if (mode <= 0) return carry;
        if (blocked || lag > 0.95f) return Math.Min(carry, 0.6f);
        if (remaining < 3f || lag > 0.75f) return Math.Min(carry, 1f);
        return carry;
    }
}

internal sealed class LootIndex
{
    private UnityEngine.Object[] snapshot = Array.Empty<UnityEngine.Object>();
    private Type kind;
    private float due;

    internal UnityEngine.Object[] Read(Type type)
    {
        // A request for a different type, or reaching the 0.55 s expiry, triggers a fresh scene
        // search. Otherwise the same array is returned, so callers share one array between
        // refreshes.
        if (kind != type || Time.unscaledTime >= due)
        {
            snapshot = UnityEngine.Object.FindObjectsOfType(type);
            kind = type;
            due = Time.unscaledTime + 0.55f;
        }
        return snapshot;
    }

    internal void Reset()
    {
        // Clearing the type and the expiry makes the next Read search again, whatever the time.
        kind = null;
        due = 0f;
        snapshot = Array.Empty<UnityEngine.Object>();
    }
}

internal static class AutoLootRules
{
    /// <summary>
    /// NaN, infinite or negative distances are always out of range, and mapWide only lifts the
    /// localRange limit.
    /// </summary>
    internal static bool InSearchRange(bool mapWide, float distance, float localRange) => distance >= 0f && !float.IsNaN(distance) && !float.IsInfinity(distance) && (mapWide || distance <= localRange);
    internal static float ApproachTimeout(bool mapWide) => !mapWide ? 15f : 30f;
    internal static bool MayScan(bool autonomous, bool lootLevel, bool allComplete, bool holding, bool hasTarget)
    {
        if (holding || hasTarget) return false;
        // Outside autonomous mode, scanning is allowed whenever nothing is held or targeted.
        if (!autonomous) return true;
        return lootLevel && !allComplete;
    }
    internal static bool MayStage(bool enabled, bool lootLevel, bool allComplete) => enabled && lootLevel && !allComplete;
    // Extraction desire never revokes memory: a confirmed container remains payable during the walk.
    internal static bool SkipStaged(bool extractionActive, bool staged) => !extractionActive && staged;
    internal static bool AlreadyNearExtraction(float horizontal, float vertical) => horizontal < 2f && vertical < 1.8f;
    internal static bool Settled(float distance, float speed, float spin) => distance < 0.065f && speed < 0.12f && spin < 0.3f;
    internal static bool SettledOnSupport(float planar, float gap, float speed, float spin) => planar <= 0.4f && gap >= -0.1f && gap <= 0.1f && speed <= 0.35f && spin <= 0.75f;
    internal static bool TryHop(bool enabled, bool carrying, bool planning, float blockedSeconds, bool walking) => enabled && !carrying && !planning && blockedSeconds > 0.9f && !walking;
}

internal static class OpenRules
{
    internal const float Reach = 1.85f, Timeout = 4.2f, Retry = 8f;
    internal static int Category(string name, bool native = false)
    {
        name = (name ?? "").ToLowerInvariant();
        // Exclusion words are checked first, so "safe cabinet" returns 0, not 2. Matching is by
        // substring on the lower-cased name.
        foreach (string bad in new[] { "truck", "extract", "vault", "safe", "locked", "lockbox", "elevator", "security", "shop", "secret", "gate", "keypad", "trap", "enemy" }) if (name.Contains(bad)) return 0;
        foreach (string furniture in new[] { "cabinet", "cupboard", "drawer", "chest", "trunk", "dresser", "wardrobe", "closet", "locker", "lid" }) if (name.Contains(furniture)) return 2;
        // A result of 1 means door, 2 means furniture and 0 means never open. The native flag
        // turns any name that is neither excluded nor furniture into a door.
        return name.Contains("door") || native ? 1 : 0;
    }
    internal static bool Allowed(bool enabled, bool active, bool held, bool jumping) => enabled && active && !held && !jumping;
    internal static bool Continue(float elapsed, float sinceProgress, float progress, bool sliding)
    {
        // Stops after 4.2 s in total or after 1.15 s with no progress. Otherwise sliding parts
        // continue while progress is below 0.32, and other parts while it is below 82.
        if (elapsed >= Timeout || sinceProgress >= 1.15f) return false;
        return sliding ? progress < 0.32f : progress < 82f;
    }
    /// <summary>
    /// Force is capped at 65 and at 8 per unit of mass, and drops to zero once speed reaches 1.45
    /// times arm. For example, mass 10, speed 1 and arm 1 give 10 × 0.45 × 9 = 40.5.
    /// </summary>
    internal static float EdgeForce(float mass, float speed, float arm) => Math.Max(0f, Math.Min(Math.Min(65f, mass * 8f), mass * Math.Max(0f, 1.45f * arm - speed) * 9f));
    // Reverse a stiff door only if it has actually stalled against peak tangential pushing.
    internal static bool MayReverse(bool tried, float progress, float stalled, bool sliding) => !tried && !sliding && progress < 7f && stalled > 0.85f;
    // Neither source may report a hold, and the count must be clear.
    internal static bool Unheld(object held, object local, int count) => (!(held is bool a && a) && !(local is bool b && b) && count <= 0) && (held is bool || count >= 0);
}
