/*
 * Decides whether a helper standing at a floor point can reach a loose rigidbody, and plans a
 * lift, pull and carry path for items resting on raised spots. Reach checks plain distance and a
 * clear line for low items, and for raised ones tries a line up from the floor and then across to
 * a point just above the item. Plan reuses Reach and then sweeps the item's shrunken bounds box
 * along each leg with EnvelopeClear.
 */
using UnityEngine;

namespace VelriRix
{
  internal static class ElevatedLoot
  {
    /// <summary>
    /// Computes the bounds once here; Plan calls the bounds overload directly with bounds it
    /// already holds.
    /// </summary>
    internal static bool Reach(Transform owner, Vector3 floor, Rigidbody body)
    {
      return Reach(owner, floor, body, CargoCarry.BoundsFor(body));
    }

    internal static bool Reach(Transform owner, Vector3 floor, Rigidbody body, Bounds b)
    {
      Vector3 target = body.worldCenterOfMass;
      // An item whose bounds bottom is not raised above the floor needs only to be within 2.2 of
      // the floor point plus one clear line from 0.42 above the floor to its centre of mass.
      if (!ElevatedRules.IsElevated(b.min.y, floor.y))
        return Vector3.Distance(floor, target) <= CarryRules.ApproachDistance && TaskNavigation.Clear(
          floor + Vector3.up * 0.42f, target, owner, body.transform, 0.08f);
      if (!ElevatedRules.InReach(TaskNavigation.Flat(target - floor).magnitude,
        target.y - floor.y))
        return false;
      // Tries lift heights lowest first, returning at the first one where both legs are clear: up
      // at the helper's spot, then straight across to just above the item.
      foreach (float lift in new[] { 0.1f, 0.25f, 0.43f })
      {
        float y = target.y + lift;
        Vector3 pull = new Vector3(floor.x, y, floor.z);
        Vector3 lifted = new Vector3(target.x, y, target.z);
        if (TaskNavigation.Clear(floor + Vector3.up * 0.42f, pull, owner,
          body.transform, 0.08f) && TaskNavigation.Clear(pull, lifted, owner,
          body.transform, 0.08f))
          return true;
      }
      return false;
    }

    private static bool EnvelopeClear(Rigidbody body, Bounds bounds, Vector3 from,
      Vector3 to)
    {
      Vector3 motion = to - from;
      float distance = motion.magnitude;
      if (distance < 0.005f)
        return true;
      // Moves the bounds as if the centre of mass sat at from; the box is then shrunk to 90% and
      // floored at 0.025 per axis so very thin items still cast a box.
      Vector3 worldCenter = bounds.center + (from - body.worldCenterOfMass);
      Vector3 extents = bounds.extents * 0.9f;
      extents.x = Mathf.Max(0.025f, extents.x);
      extents.y = Mathf.Max(0.025f, extents.y);
      extents.z = Mathf.Max(0.025f, extents.z);
      foreach (RaycastHit hit in Physics.BoxCastAll(worldCenter, extents,
        motion / distance, Quaternion.identity, distance, ~0,
        QueryTriggerInteraction.Ignore))
      {
        if (hit.collider == null || hit.collider.attachedRigidbody == body ||
          hit.transform.IsChildOf(body.transform))
          continue;
        // Ignores a touch at the very start of an upward move against an upward-facing surface,
        // which is what the item rests on, so it can leave a shelf.
        if (hit.distance <= 0.001f && motion.y > 0f && hit.normal.y > 0.6f)
          continue;
        return false;
      }
      // A leg also fails if the box at its end overlaps any collider that does not belong to the
      // item.
      foreach (Collider candidate in Physics.OverlapBox(worldCenter + motion,
        extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        if (candidate != null && candidate.attachedRigidbody != body &&
          !candidate.transform.IsChildOf(body.transform))
          return false;
      return true;
    }

    internal static bool Plan(Transform owner, Vector3 floor, Rigidbody body,
      out Vector3 lift, out Vector3 pull, out Vector3 carry)
    {
      Vector3 target = body.worldCenterOfMass;
      Bounds b = CargoCarry.BoundsFor(body);
      // The out values are filled before any check, so callers get defined points even when this
      // returns false.
      lift = pull = target;
      // Carry height is 0.85 plus the item's half height and the offset of its bounds centre from
      // its centre of mass, at least 0.08; half height 0.3 with offset 0.1 gives 1.25 above the
      // floor.
      carry = floor + Vector3.up * (CarryRules.LiftClearance + Mathf.Max(0.08f,
        b.extents.y + Mathf.Abs(b.center.y - target.y)));
      if (!Reach(owner, floor, body, b) || !ElevatedRules.IsElevated(b.min.y, floor.y))
        return false;
      // Each height is checked as three legs: target to lift, lift to pull, pull to carry. If
      // every height fails, lift and pull keep the 0.72 attempt.
      foreach (float dy in new[] { 0.16f, 0.30f, 0.48f, 0.72f })
      {
        lift = target + Vector3.up * dy;
        pull = new Vector3(floor.x, lift.y, floor.z);
        if (EnvelopeClear(body, b, target, lift) &&
          EnvelopeClear(body, b, lift, pull) && EnvelopeClear(body, b, pull, carry))
          return true;
      }
      return false;
    }
  }
}
