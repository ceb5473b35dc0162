/*
 * Finds and follows a short path that takes a companion out of the footprint of an item it has
 * just dropped. DropExitRules holds the pure test, and DropExit applies it with a .48 margin
 * against both the item's current bounds and bounds shifted by Project. Find searches rings of
 * ground points for the nearest reachable one. Step then advances toward it by one ground-checked
 * increment per frame.
 */
using System;
using UnityEngine;
namespace VelriRix;

/// <summary>Pure horizontal exit predicate.</summary>
internal static class DropExitRules
{
    /// <summary>
    /// The position is outside if either axis exceeds extent plus margin; with a centre of 0, an
    /// extent of .3 and a margin of .48, x=.8 is outside.
    /// </summary>
    internal static bool Outside(float x, float z, float centerX, float centerZ,
        float extentX, float extentZ, float margin) =>
        Math.Abs(x - centerX) > extentX + margin || Math.Abs(z - centerZ) > extentZ + margin;
}
internal static class DropExit
{
    private const float Margin = .48f;
    private const float BodyRadius = .2f;
    internal static bool Outside(Vector3 position, Bounds bounds) =>
        DropExitRules.Outside(position.x, position.z, bounds.center.x, bounds.center.z,
            bounds.extents.x, bounds.extents.z, Margin);
    internal static Bounds Project(Bounds bounds, Vector3 from, Vector3 to)
    {
        bounds.center += to - from;
        return bounds;
    }
    internal static bool ClearOf(Vector3 position, Bounds a, Bounds b) =>
        Outside(position, a) && Outside(position, b);
    internal static bool Find(Vector3 from, Bounds actual, Bounds projected, Transform owner, Transform item, out Vector3 goal)
    {
        goal=from;var best=float.PositiveInfinity;
        // The projected bounds are searched first, and the actual bounds only if no point is
        // found.
        foreach(var bounds in new[]{projected,actual})
        {
            // There are three rings of 16 points at 22.5° steps; ring 0 lies .66 beyond the
            // extents, and each further ring adds .5.
            for(var ring=0;ring<3;ring++)for(var i=0;i<16;i++)
            {
                var angle=i*Mathf.PI/8f;var x=Mathf.Sin(angle);var z=Mathf.Cos(angle);
                var point=bounds.center+new Vector3(x*(bounds.extents.x+Margin+.18f+ring*.5f),0f,
                    z*(bounds.extents.z+Margin+.18f+ring*.5f));
                point.y=from.y;
                // A candidate is skipped if it has no ground, changes height by more than .6, lies
                // inside either footprint, is not standable, or cannot be reached along a clear
                // segment.
                if(!TaskNavigation.Ground(point,owner,out var ground)||Mathf.Abs(ground.y-from.y)>.6f||
                   !ClearOf(ground,actual,projected)||
                   !TaskNavigation.Standable(ground,owner,null,BodyRadius)||
                   !TaskNavigation.Segment(from,ground,owner,item,BodyRadius,
                       allowDrop:true))continue;
                var d=Vector3.Distance(from,ground);if(d<best){goal=ground;best=d;}
            }
            if(!float.IsInfinity(best))break;
        }
        return !float.IsInfinity(best);
    }
    internal static bool Step(Vector3 from,Vector3 goal,Transform owner,Transform ignore,out Vector3 next)
    {
        next=from;var delta=TaskNavigation.Flat(goal-from);
        if(delta.magnitude<.025f)return false;
        // Each step covers at most 1.5 per second; it fails when within .025 of the goal or when
        // blocked.
        if(!TaskNavigation.Ground(from+Vector3.ClampMagnitude(delta,1.5f*Time.deltaTime),owner,out var ground)||Mathf.Abs(ground.y-from.y)>.6f||
           !TaskNavigation.Segment(from,ground,owner,ignore,BodyRadius,allowDrop:true))return false;
        next=ground;return true;
    }
}
