/*
 * Holds the fixed ranges and checks for a helper's melee attacks, and wraps one enemy for
 * targeting. EnemyTarget is built by FromHealth from a health component, which looks up the enemy
 * body and parent through GameBridge reflection. Alive and Center read game fields by name.
 * Approach and Contact pick a standing point and the closest visible collider point in hit range.
 * HurtMethod and Hit then call the game's Hurt method and report how much HP actually dropped.
 * Collider lists are cached per target for half a second.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace VelriRix
{
  internal static class EnemyCombatRules
  {
    internal const float HitRange = 1.8f, Cooldown = 1.5f, SearchRange = 18f,
      OwnerLeash = 28f, DefendRange = 5f;

    /// <summary>
    /// In defend mode only the owner's distance counts. Otherwise both limits apply, so an enemy 20
    /// from the owner and 10 from the fighter passes normal mode but fails defend mode.
    /// </summary>
    internal static bool InRange(bool defend, float fromOwner, float fromFighter)
    {
      return defend ? fromOwner <= DefendRange :
        fromOwner <= OwnerLeash && fromFighter <= SearchRange;
    }

    /// <summary>
    /// A negative distance counts as no valid measurement and blocks the hit.
    /// </summary>
    internal static bool CanHit(bool authority, bool alive, bool clear,
      float distance, bool jumping)
    {
      return authority && alive && clear && !jumping && distance >= 0f &&
        distance <= HitRange;
    }

    /// <summary>
    /// HP below zero counts as zero and any rise counts as no damage: before 30 and after -5 gives
    /// 30, while before 30 and after 35 gives 0.
    /// </summary>
    internal static int ActualDamage(int before, int after)
    {
      return Math.Max(0, before - Math.Max(0, after));
    }

    /// <summary>
    /// A case-insensitive substring match; Hit uses it to decide whether Hurt's second argument
    /// gets a unit direction or a world point.
    /// </summary>
    internal static bool DirectionParameter(string name)
    {
      return !string.IsNullOrEmpty(name) && (name.IndexOf("direction",
        StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("normal",
        StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("force",
        StringComparison.OrdinalIgnoreCase) >= 0);
    }
  }

  internal sealed class EnemyTarget
  {
    /// <summary>
    /// Health drives Id and HP, while Body and Parent may be null; Root and Name prefer Parent,
    /// then Body, then Health.
    /// </summary>
    internal Component Health, Body, Parent;
    private float nextCache;
    private Collider[] cached = Array.Empty<Collider>();
    internal int Id { get { return Health == null ? 0 : Health.GetInstanceID(); } }
    internal Transform Root
    {
      get { return Parent != null ? Parent.transform : (Body != null ?
        Body.transform : (Health == null ? null : Health.transform)); }
    }
    internal string Name
    {
      get { return Parent != null ? Parent.gameObject.name : (Body != null ?
        Body.gameObject.name : (Health == null ? "enemy" : Health.gameObject.name)); }
    }

    /// <summary>
    /// A component counts as live when it is active in the hierarchy and none of four death or
    /// disable flags read as true.
    /// </summary>
    internal static bool Live(Component c)
    {
      return c != null && c.gameObject.activeInHierarchy &&
        !GameBridge.Bool(GameBridge.Read(c, "isDisabled")) &&
        !GameBridge.Bool(GameBridge.Read(c, "deadSet")) &&
        !GameBridge.Bool(GameBridge.Read(c, "dead")) &&
        !GameBridge.Bool(GameBridge.Read(c, "isDead"));
    }

    /// <summary>
    /// Gives -1 when there is no health component or healthCurrent does not read as an int.
    /// </summary>
    internal int HP { get {
      return Health == null ? -1 : GameBridge.Read(Health, "healthCurrent") is int v ? v : -1; } }

    internal bool Alive
    {
      // Spawned and SetupDone block only when they read as a false bool, so a parent without those
      // members still counts.
      get { return Live(Health) && HP > 0 && (Body == null || Live(Body)) &&
          (Parent == null || Live(Parent) && !(GameBridge.Read(Parent, "Spawned") is
            bool ready && !ready) && !(GameBridge.Read(Parent, "SetupDone") is
            bool setup && !setup)); }
    }

    /// <summary>
    /// Prefers the named member's value when it has the requested type, then searches the component
    /// itself, its parents and its children. A type that is not a Component type yields null.
    /// </summary>
    private static Component Resolve(Component c, Type type, string member)
    {
      if (c == null || type == null || !typeof(Component).IsAssignableFrom(type))
        return null;
      Component result = GameBridge.Read(c, member) as Component;
      return (object)result != null && type.IsInstanceOfType(result) ? result :
        c.GetComponent(type) ?? c.GetComponentInParent(type) ?? c.GetComponentInChildren(type);
    }

    internal static EnemyTarget FromHealth(Component h)
    {
      if (h == null)
        return null;
      Component body = Resolve(h, GameBridge.Find("Enemy"), "enemy");
      // The parent is first looked up from the body when one was found, then retried on the health
      // component with the lowercase member name.
      Component root = Resolve(body != null ? body : h, GameBridge.Find("EnemyParent"), "EnemyParent");
      if (root == null)
        root = Resolve(h, GameBridge.Find("EnemyParent"), "enemyParent");
      return new EnemyTarget { Health = h, Body = body, Parent = root };
    }

    internal Vector3 Center
    {
      get
      {
        Component source = Body != null ? Body : Health;
        if (source == null)
          return Vector3.zero;
        // Accepts either member casing; a value that is not a Transform falls back to that
        // component's transform, and then to the source's own position.
        object centerObject = GameBridge.Read(source, "CenterTransform") ??
          GameBridge.Read(source, "centerTransform");
        Transform center = centerObject as Transform;
        if (center == null)
        {
          Component component = centerObject as Component;
          return component == null ? source.transform.position :
            component.transform.position;
        }
        return center.position;
      }
    }

    private Collider[] Colliders()
    {
      // Refreshes at most every 0.5 seconds of unscaled time, so a removed or added collider can
      // stay stale for up to half a second.
      if (Time.unscaledTime >= nextCache)
      {
        nextCache = Time.unscaledTime + 0.5f;
        cached = Root == null ? Array.Empty<Collider>() : Root.GetComponentsInChildren<Collider>();
      }
      return cached;
    }

    private bool Own(Transform t)
    {
      return Root != null && t != null && (t == Root || t.IsChildOf(Root));
    }

    /// <summary>
    /// Looks for any blocking hit between the points. The enemy's own colliders and colliders that
    /// TaskNavigation.OwnerCollider matches for the owner do not block, and spans under 0.01 always
    /// count as visible.
    /// </summary>
    private bool Visible(Vector3 from, Vector3 to, Transform owner)
    {
      Vector3 delta = to - from;
      if (delta.sqrMagnitude < 0.0001f)
        return true;
      foreach (RaycastHit hit in Physics.RaycastAll(from, delta.normalized,
        delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
      {
        if (hit.collider == null || Own(hit.transform) ||
          TaskNavigation.OwnerCollider(hit.transform, owner))
          continue;
        return false;
      }
      return true;
    }

    private bool Usable(Collider c)
    {
      // Only enabled, solid, active colliders within 4 of Center count, and none under an
      // EnemyBombThrowerHead when that type exists. The shape filter keeps colliders for which
      // Unity's ClosestPoint is valid.
      if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.isTrigger ||
        Vector3.Distance(c.bounds.center, Center) > 4f)
        return false;
      Type head = GameBridge.Find("EnemyBombThrowerHead");
      return (head == null || !typeof(Component).IsAssignableFrom(head) ||
        c.GetComponentInParent(head) == null) && (c is BoxCollider || c is SphereCollider ||
        c is CapsuleCollider || c is MeshCollider mesh && mesh.convex);
    }

    /// <summary>
    /// Keeps the nearest visible closest point within HitRange. The Center fallback runs only when
    /// no collider was usable at all; if usable colliders exist but none is in reach, it returns
    /// false and hit stays Center.
    /// </summary>
    internal bool Contact(Vector3 from, Transform owner, out Vector3 hit,
      out float distance)
    {
      hit = Center;
      distance = float.PositiveInfinity;
      bool found = false;
      foreach (Collider c in Colliders())
      {
        if (!Usable(c))
          continue;
        found = true;
        Vector3 point = c.ClosestPoint(from);
        float d = Vector3.Distance(from, point);
        if (d < distance && d <= EnemyCombatRules.HitRange && Visible(from, point, owner))
        {
          hit = point;
          distance = d;
        }
      }
      if (!found)
      {
        float center = Vector3.Distance(from, hit);
        if (center <= EnemyCombatRules.HitRange && Visible(from, hit, owner))
          distance = center;
      }
      return !float.IsInfinity(distance);
    }

    internal bool Approach(Vector3 from, Transform owner, int slot, int count,
      out Vector3 point)
    {
      point = from;
      // Probes from 0.45 above the feet; when the helper already reaches, point stays at from.
      if (Contact(from + Vector3.up * 0.45f, owner, out Vector3 _, out float _))
        return true;
      Vector3 center = Center;
      Vector3 away = TaskNavigation.Flat(from - center).normalized;
      if (away.sqrMagnitude < 0.001f)
        away = Vector3.forward;
      // Searches three rings of radius 0.95, 1.75 and 2.55, with 12 points 30 degrees apart
      // starting on the helper's side. Cost is walking distance plus 4 when the straight line is
      // blocked, so a blocked spot 2 away (cost 6) beats a clear one 6.5 away.
      float start = Mathf.Atan2(away.x, away.z), best = float.PositiveInfinity;
      for (int ring = 0; ring < 3; ring++)
        for (int step = 0; step < 12; step++)
        {
          float angle = start + step * Mathf.PI / 6f, d = 0.95f + ring * 0.8f;
          Vector3 raw = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * d;
          raw.y = from.y;
          if (!TaskNavigation.Ground(raw, owner, out Vector3 candidate) ||
            !TaskNavigation.Standable(candidate, owner, null, 0.18f) ||
            !Contact(candidate + Vector3.up * 0.45f, owner, out Vector3 _, out float _))
            continue;
          float cost = Vector3.Distance(from, candidate) +
            (TaskNavigation.Clear(from + Vector3.up * 0.42f,
            candidate + Vector3.up * 0.42f, owner, null, 0.13f) ? 0f : 4f);
          if (cost < best)
          {
            point = candidate;
            best = cost;
          }
        }
      return !float.IsInfinity(best);
    }

    internal MethodInfo HurtMethod()
    {
      // Finds Hurt(int, Vector3), public or not; gives null when there is no health component or
      // no such overload.
      return Health?.GetType().GetMethod("Hurt", BindingFlags.Instance | BindingFlags.Public |
        BindingFlags.NonPublic, null, new[] { typeof(int), typeof(Vector3) }, null);
    }

    internal int Hit(MethodInfo method, int amount, Vector3 from, Vector3 hit)
    {
      // When HP reads -1 before or after the call, the result is 0. A health component gone after
      // the call counts as 0 HP, so the whole previous HP is reported.
      int before = HP;
      Vector3 argument = EnemyCombatRules.DirectionParameter(method.GetParameters()[1].Name) ?
        (hit - from).normalized : hit;
      method.Invoke(Health, new object[] { amount, argument });
      int after = Health == null ? 0 : HP;
      return after >= 0 ? EnemyCombatRules.ActualDamage(before, after) : 0;
    }
  }
}
