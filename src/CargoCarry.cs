/*
 * Drives one non-kinematic rigidbody toward a requested centre-of-mass point using acceleration
 * forces, and judges when it rests on a surface. Begin accepts only props whose collider
 * half-extents are all 1.1 or less; it marks orb-named or round props Fragile and records their
 * half height and radius. Target sets the goal and whether to lower gently, and Tick must run
 * every physics step to apply force and spin damping. Before each move, ClearStep box-casts it and
 * sets the Blocked flags. Support and OnSupport probe downward to decide whether a drop has
 * settled. Release forgets the body without changing its physics.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;
namespace VelriRix;

internal static class CarryRules
{
    internal const float LiftClearance = .85f, ApproachDistance=2.2f, MaxTime=120f;
    /// <summary>
    /// This is a proportional speed of 3.5 per unit of error, clamped to plus or minus max; an
    /// error of .2 gives .7, and an error of 1 with a max of 1.3 gives 1.3.
    /// </summary>
    internal static float DesiredSpeed(float error,float max)=>Math.Max(-max,Math.Min(max,error*3.5f));
    /// <summary>
    /// Subtracting gravity cancels the gravity the engine applies; with desired 0, velocity 0 and
    /// gravity -9.81, the result is a 9.81 upward push, so the prop hovers. The output is clamped
    /// to plus or minus 28.
    /// </summary>
    internal static float Acceleration(float desired,float velocity,float gravity)=>Math.Max(-28f,Math.Min(28f,(desired-velocity)*8f-gravity));
    internal static bool CanAct(bool authority,bool available,bool unheld,bool dynamic)=>authority&&available&&unheld&&dynamic;
    /// <summary>
    /// A centre no more than .13 below the target counts as lifted.
    /// </summary>
    internal static bool Lifted(float center,float target,float tolerance=.13f)=>center>=target-tolerance;
}
/// <summary>Temporary controller that moves and settles one physics prop.</summary>
internal sealed class CargoCarry
{
    private Rigidbody body;private Vector3 requested;private bool targetSet,lowering;
    internal bool Active=>body!=null;
    internal bool Fragile{get;private set;}
    internal bool Blocked{get;private set;}
    internal bool HorizontalBlocked{get;private set;}
    internal float HalfHeight{get;private set;}
    /// <summary>
    /// This is the distance from the centre of mass down to the bottom of the collider bounds,
    /// never less than .01.
    /// </summary>
    internal float BottomOffset=>body==null?0f:Mathf.Max(.01f,Center.y-BoundsFor(body).min.y);
    internal float Speed=>body==null?0f:body.velocity.magnitude;
    internal float Spin=>body==null?0f:body.angularVelocity.magnitude;
    internal float Radius{get;private set;}
    internal Vector3 Center=>body==null?Vector3.zero:body.worldCenterOfMass;
    internal void Release()
    {
        body=null;targetSet=lowering=false;Fragile=false;Blocked=HorizontalBlocked=false;
        HalfHeight=Radius=0f;
    }
    /// <summary>
    /// Merges enabled, non-trigger colliders that belong to rb itself; with none, the result is a
    /// .2 cube around the centre of mass.
    /// </summary>
    internal static Bounds BoundsFor(Rigidbody rb)
    {
        var cs=rb.GetComponentsInChildren<Collider>();
        var b=new Bounds(rb.worldCenterOfMass,Vector3.one*.2f);var set=false;
        foreach(var c in cs)if(c.enabled&&!c.isTrigger&&c.attachedRigidbody==rb)
        {if(!set){b=c.bounds;set=true;}else b.Encapsulate(c.bounds);}
        return b;
    }
    internal bool Begin(Rigidbody rb,string label=null)
    {
        // Releasing first means a rejected Begin leaves the controller inactive.
        Release();
        if(rb==null||rb.isKinematic||!rb.gameObject.activeInHierarchy)return false;
        var bounds=BoundsFor(rb);
        if(bounds.extents.x>1.1f||bounds.extents.z>1.1f||bounds.extents.y>1.1f)return false;
        body=rb;
        Fragile=FragileDropRules.NamedOrb(label)||FragileDropRules.NamedOrb(rb.name);
        // The prop is also fragile when a sphere collider's bounds match its overall shape under
        // RoundBounds.
        foreach(var sphere in rb.GetComponentsInChildren<SphereCollider>())
            if(sphere.enabled&&!sphere.isTrigger&&sphere.attachedRigidbody==rb&&
               FragileDropRules.RoundBounds(sphere.bounds.size.x,sphere.bounds.size.y,sphere.bounds.size.z,bounds.size.x,bounds.size.y,bounds.size.z))
            {Fragile=true;break;}
        // The offset between the bounds centre and the centre of mass is added; extents.y of .3
        // with the centre .05 above the centre of mass gives .35.
        HalfHeight=Mathf.Max(.08f,bounds.extents.y+Mathf.Abs(bounds.center.y-rb.worldCenterOfMass.y));
        Radius=Mathf.Max(.15f,Mathf.Max(bounds.extents.x,bounds.extents.z)+.05f);
        // The prop starts by holding its current position.
        requested=rb.worldCenterOfMass;targetSet=true;rb.WakeUp();
        return true;
    }
    internal bool CanPlaceAt(Vector3 center)
    {
        if(body==null)return false;
        var local=BoundsFor(body);
        var half=local.extents*.9f;
        if(Fragile){half.x=local.extents.x+FragileDropRules.Clearance;half.z=local.extents.z+FragileDropRules.Clearance;}
        half.x=Mathf.Max(.025f,half.x);
        half.y=Mathf.Max(.025f,half.y);
        half.z=Mathf.Max(.025f,half.z);
        // The box is shifted so the centre of mass would sit at center and lifted .025 off the
        // floor; it uses 90% of the extents, or extents plus .12 on x and z for fragile props.
        var hits=Physics.OverlapBox(local.center+(center-Center)+Vector3.up*.025f,half,
            Quaternion.identity,Physics.AllLayers,QueryTriggerInteraction.Ignore);
        // Any collider that belongs to neither this body nor its children makes the spot unusable.
        foreach(var c in hits)
            if(c!=null&&c.attachedRigidbody!=body&&c.transform!=body.transform&&
               !c.transform.IsChildOf(body.transform))return false;
        return true;
    }
    internal void Target(Vector3 p,bool gentle=false){if(body!=null){requested=p;targetSet=true;lowering=gentle;}}
    internal bool CanAlignForDrop(Vector3 target)=>body!=null&&ClearStep(TaskNavigation.Flat(target-Center));
    private bool ClearStep(Vector3 displacement)
    {
        if(displacement.sqrMagnitude<1e-6f)return true;
        var bounds=BoundsFor(body);
        // Shrinking the box to 86%, with at least .04 per axis, keeps grazing contacts from
        // blocking.
        var half=bounds.extents*.86f;
        half.x=Mathf.Max(.04f,half.x);half.y=Mathf.Max(.04f,half.y);half.z=Mathf.Max(.04f,half.z);
        var hits=Physics.BoxCastAll(bounds.center,half,displacement.normalized,Quaternion.identity,
            displacement.magnitude,Physics.AllLayers,QueryTriggerInteraction.Ignore);
        foreach(var hit in hits)
        {
            if(hit.collider==null||hit.collider.attachedRigidbody==body||hit.transform==body.transform||
               hit.transform.IsChildOf(body.transform))continue;
            // Touching contacts do not block a step that moves away from them
            // or rises off a supporting surface.
            if(hit.distance<=.001f)
            {
                // A positive dot means the step moves away from the touching surface.
                var closest=hit.collider.ClosestPoint(bounds.center);
                if(Vector3.Dot(displacement,bounds.center-closest)>0f||
                   (hit.normal.y>.65f&&displacement.y>0f))continue;
            }
            return false;
        }
        return true;
    }
    private bool Support(out float gap)
    {
        // gap ends as the smallest height of the prop's bottom above a static, gently sloped
        // surface.
        gap=float.PositiveInfinity;if(body==null)return false;
        var bounds=BoundsFor(body);
        for(var ray=0;ray<(Fragile?1:5);ray++)
        {
            // Orb-shaped props expose a tiny bottom vertex, so they are probed
            // from the center only.
            var origin=new Vector3(bounds.center.x,bounds.min.y+.13f,bounds.center.z);
            if(ray>0)
            {
                // Besides the centre ray, rays 1 to 4 sit at 55% of the extents toward +x, +z, -x
                // and -z.
                var angle=(ray-1)*Mathf.PI*.5f;
                origin.x+=Mathf.Cos(angle)*bounds.extents.x*.55f;
                origin.z+=Mathf.Sin(angle)*bounds.extents.z*.55f;
            }
            var hits=Physics.RaycastAll(origin,Vector3.down,.33f,Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            foreach(var hit in hits)
            {
                if(hit.collider==null||hit.collider.attachedRigidbody==body||hit.transform.IsChildOf(body.transform))continue;
                // Surfaces with a normal.y below .6, or below .9 for fragile props, are too steep
                // and are ignored.
                if(hit.normal.y<(Fragile?.9f:.6f))continue;
                // Moving dynamic bodies are not treated as support.
                if(hit.rigidbody!=null&&!hit.rigidbody.isKinematic)continue;
                var rawGap=bounds.min.y-hit.point.y;
                // A surface more than .1 inside the bounds is rejected.
                if(rawGap>=-.1f&&rawGap<gap)gap=rawGap;
            }
        }
        return !float.IsInfinity(gap);
    }
    internal bool OnSupport(Vector3 point)
    {
        float gap;
        if(!Support(out gap))return false;
        // The horizontal distance to point, the gap, the speed and the spin feed the settle rules;
        // fragile props also need room at point.
        if(!Fragile)return AutoLootRules.SettledOnSupport(TaskNavigation.Flat(Center-point).magnitude,gap,Speed,Spin);
        return FragileDropRules.Settled(TaskNavigation.Flat(Center-point).magnitude,gap,Speed,Spin)&&
               CanPlaceAt(point);
    }
    internal void Tick(float horizontal=1.3f,float vertical=.85f)
    {
        if(!targetSet||body==null||body.isKinematic)return;
        var error=requested-body.worldCenterOfMass;
        var v=body.velocity;
        // Gentle lowering caps speed at .25 horizontally and .28 vertically.
        var desired=new Vector3(CarryRules.DesiredSpeed(error.x,lowering?.25f:horizontal),
            CarryRules.DesiredSpeed(error.y,lowering?.28f:vertical),
            CarryRules.DesiredSpeed(error.z,lowering?.25f:horizontal));
        // A fragile prop being lowered uses a .22 horizontal cap and takes its vertical speed from
        // the fragile rules, based on height error and horizontal distance.
        var fragileLowering=Fragile&&lowering;
        if(fragileLowering)
        {
            desired.x=CarryRules.DesiredSpeed(error.x,FragileDropRules.HorizontalSpeed);
            desired.z=CarryRules.DesiredSpeed(error.z,FragileDropRules.HorizontalSpeed);
            var flatError=TaskNavigation.Flat(error);
            desired.y=FragileDropRules.VerticalSpeed(error.y,flatError.magnitude);
        }
        // Clamping the horizontal vector keeps diagonal moves from exceeding the cap.
        var flatDesired=Vector3.ClampMagnitude(new Vector3(desired.x,0,desired.z),
            fragileLowering?FragileDropRules.HorizontalSpeed:lowering?.25f:horizontal);
        desired.x=flatDesired.x;desired.z=flatDesired.z;
        // Desired velocity is scaled to a short look-ahead distance for the clearance checks: .24
        // for speeds above the default 1.3, otherwise .16.
        var lookAhead=horizontal>1.3f?.24f:.16f;
        var lookAheadStep=desired*lookAhead;
        Blocked=HorizontalBlocked=false;
        // Vertical and horizontal moves are checked separately, so a blocked lift still allows a
        // sideways move, and the reverse.
        if(Mathf.Abs(lookAheadStep.y)>.005f&&!ClearStep(new Vector3(0,lookAheadStep.y,0)))
        {desired.y=0;Blocked=true;}
        if(flatDesired.sqrMagnitude>.001f&&!ClearStep(flatDesired*lookAhead))
        {
            desired.x=0;desired.z=0;Blocked=HorizontalBlocked=true;
        }
        var flat=TaskNavigation.Flat(error);
        float gap;
        // A non-fragile prop being lowered within .4 horizontally and at most .14 above support
        // stops moving sideways and descends at no more than .12.
        var support=!fragileLowering&&lowering&&flat.magnitude<=.4f&&Support(out gap)&&gap<=.14f;
        if(support)
        {
            desired.y=Mathf.Clamp(desired.y,-.12f,body.useGravity?0f:-.035f);
            desired.x=0;desired.z=0;
        }
        // On support the gravity term is zeroed, so the force no longer cancels gravity and the
        // prop settles under its own weight.
        var gravity=body.useGravity&&!support?Physics.gravity:Vector3.zero;
        if(fragileLowering&&Support(out var restingGap))
        {
            flat=TaskNavigation.Flat(error);
            if(FragileDropRules.MaySeat(flat.magnitude,restingGap))
            {
                desired.y=Mathf.Min(0,desired.y);
                // Raising gravity.y by .65 weakens the upward compensation, leaving a net .65
                // downward acceleration that seats the prop gently.
                gravity.y+=FragileDropRules.SeatingAcceleration;
            }
        }
        var force=new Vector3(
            CarryRules.Acceleration(desired.x,v.x,gravity.x),
            CarryRules.Acceleration(desired.y,v.y,gravity.y),
            CarryRules.Acceleration(desired.z,v.z,gravity.z));
        // Waking the body ensures a sleeping body still responds to the force.
        body.WakeUp();body.AddForce(force,ForceMode.Acceleration);
        // Torque opposes spin at 3 times angular velocity, capped at 7; a fragile drop uses 8
        // times, capped at 12.
        body.AddTorque(Vector3.ClampMagnitude(-body.angularVelocity*(fragileLowering?8f:3f),
            fragileLowering?12f:7f),ForceMode.Acceleration);
    }
}
