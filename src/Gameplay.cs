/*
 * Tests whether an item looks round and supplies the speed and tolerance limits used while
 * lowering it. It also reads game objects by reflection. GameBridge caches types found across the
 * loaded assemblies and reads named properties or fields, which are static members when given a
 * Type. With these reads it returns the local player's transform and the distance, within a limit,
 * to the nearest active enemy not flagged disabled.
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
    // ===========================================================================
    //  Pure rules
    // ===========================================================================
    internal static class FragileDropRules
    {
        internal const float Clearance = .12f;
        internal const float HorizontalSpeed = .22f;
        internal const float Dwell = .65f;
        internal const float Timeout = 28f;
        internal const float SeatingAcceleration = .65f;

        /// <summary>
        /// Case-insensitive substring test: true when the name contains "orb" or "sphere" anywhere;
        /// null or empty gives false.
        /// </summary>
        internal static bool NamedOrb(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("orb", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("sphere", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The item counts as round when its smallest extent exceeds .03, is at least 80% of its
        /// largest, and each axis reaches 75% of the matching bx, by, bz value. Example: extents
        /// .3, .3, .36 pass the shape part, since .3 &gt;= .36 * .8 = .288.
        /// </summary>
        internal static bool RoundBounds(float x, float y, float z,
                                          float bx, float by, float bz)
        {
            float minimum = Math.Min(x, Math.Min(y, z));
            float maximum = Math.Max(x, Math.Max(y, z));
            return minimum > .03f && minimum >= maximum * .8f
                && x >= bx * .75f && y >= by * .75f && z >= bz * .75f;
        }

        /// <summary>
        /// Within 3 units the speed is capped at .65; farther out the original is kept, e.g.
        /// remaining 2 with original 1.5 gives .65.
        /// </summary>
        internal static float ApproachSpeed(float remaining, float original)
            => remaining < 3f ? Math.Min(original, .65f) : original;
        /// <summary>
        /// A negative error while still more than .08 off horizontally yields zero, so motion in
        /// that direction waits until the item is lined up; otherwise CarryRules.DesiredSpeed gets
        /// .18 as its second argument for negative error and .2 otherwise.
        /// </summary>
        internal static float VerticalSpeed(float error, float planar)
            => error < 0f && planar > .08f
                ? 0f
                : CarryRules.DesiredSpeed(error, error < 0f ? .18f : .2f);
        /// <summary>
        /// MaySeat allows a gap up to .012, while Settled requires at most .008 plus speed &lt;= .1
        /// and spin &lt;= .18, so seating can begin before the item counts as settled.
        /// </summary>
        internal static bool MaySeat(float planar, float gap)
            => planar <= .08f && gap >= -.025f && gap <= .012f;
        internal static bool Settled(float planar, float gap,
                                      float speed, float spin)
            => planar <= .08f && gap >= -.025f && gap <= .008f
                && speed <= .1f && spin <= .18f;
    }

    // ===========================================================================
    //  Game reflection
    // ===========================================================================
    internal static class GameBridge
    {
        /// <summary>
        /// Covers instance and static, public and non-public members, so Read can reach private
        /// fields and static singletons.
        /// </summary>
        private const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Only successful lookups are stored; a name that is not found is searched for again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, Type> knownTypes
            = new Dictionary<string, Type>();
        private static Type avatarType;
        private static Type controllerType;
        private static Type enemyType;

        /// <summary>
        /// Returns the type from the first loaded assembly that defines the full name, or null.
        /// </summary>
        internal static Type Find(string name)
        {
            if (knownTypes.TryGetValue(name, out Type cached)) return cached;
            foreach (System.Reflection.Assembly assembly in
                     AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) { knownTypes[name] = type; return type; }
            }
            return null;
        }

        internal static object Read(object target, string name)
        {
            if (target == null) return null;
            // Any exception from the lookup or the getter yields null, the same result as a
            // missing member.
            try
            {
                // A Type argument selects static members with a null instance; any other object
                // selects its runtime type's instance members.
                Type type = target as Type ?? target.GetType();
                object instance = target is Type ? null : target;
                // Some game members are properties; others are fields.
                // Read both.
                System.Reflection.PropertyInfo property = type.GetProperty(name, Flags);
                // Indexed properties are skipped, so a name that is only an indexer falls through
                // to the field lookup.
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property.GetValue(instance, null);
                System.Reflection.FieldInfo field = type.GetField(name, Flags);
                return field == null ? null : field.GetValue(instance);
            }
            catch { return null; }
        }

        /// <summary>
        /// True only for a boxed true; null and non-bool values count as false.
        /// </summary>
        internal static bool Bool(object o) => o is bool b && b;

        /// <summary>
        /// Returns null when there is no active avatar instance, when in a room the view reports
        /// IsMine false, or when the avatar is disabled or dead; otherwise prefers the active
        /// controller's transform over the avatar's.
        /// </summary>
        internal static Transform LocalPlayer(bool inRoom)
        {
            // Cache the looked-up types; do not search the assemblies every tick.
            avatarType = avatarType ?? Find("PlayerAvatar");
            controllerType = controllerType ?? Find("PlayerController");
            Component avatar = Read(avatarType, "instance") as Component;
            if (avatar == null || !avatar.gameObject.activeInHierarchy) return null;
            object view = Read(avatar, "photonView");
            // IsMine only rejects the avatar when it reads as a bool, so a missing view or member
            // lets it through.
            if (inRoom && view != null && Read(view, "IsMine") is bool
                && !Bool(Read(view, "IsMine"))) return null;
            if (Bool(Read(avatar, "isDisabled")) || Bool(Read(avatar, "isDead")))
                return null;
            Component controller = Read(controllerType, "instance") as Component;
            return controller != null && controller.gameObject.activeInHierarchy
                ? controller.transform : avatar.transform;
        }

        // Distance to the nearest live hostile within max, or -1 when there is none.
        internal static float EnemyDistance(Vector3 origin, float max)
        {
            enemyType = enemyType ?? Find("Enemy");
            // FindObjectsOfType below needs a Component type; without one no enemy is reported.
            if (enemyType == null || !typeof(Component).IsAssignableFrom(enemyType)) return -1f;
            // Starting at max and comparing with <= lets an enemy exactly at max count. Example:
            // max 10 with enemies at 12 and 6 returns 6; with only the one at 12 it returns -1.
            float distance = max; bool found = false;
            foreach (Object o in Object.FindObjectsOfType(enemyType))
            {
                Component e = o as Component;
                if (e == null || !e.gameObject.activeInHierarchy
                    || Bool(Read(e, "isDisabled"))) continue;
                float d = Vector3.Distance(origin, e.transform.position);
                if (d <= distance) { distance = d; found = true; }
            }
            return found ? distance : -1f;
        }
    }
}
