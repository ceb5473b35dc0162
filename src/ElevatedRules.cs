/*
 * Pure thresholds for raised targets: a bottom more than .38 above the floor is elevated, reach
 * needs 0 to 2.3 horizontally and .35 to 3.2 vertically, and a waypoint counts as reached within
 * .055 at a speed of .18 or less.
 */
namespace VelriRix;

/// <summary>Rooftop and high-prop clearance rules.</summary>
internal static class ElevatedRules
{
    internal const float MaxReachHeight=3.2f,MaxHorizontalReach=2.3f;
    internal static bool IsElevated(float bottom,float floor)=>bottom-floor>.38f;
    internal static bool InReach(float horizontal,float vertical)=>
        horizontal<=MaxHorizontalReach&&horizontal>=0&&vertical>=.35f&&vertical<=MaxReachHeight;
    internal static bool AtWaypoint(float distance,float speed)=>distance<=.055f&&speed<=.18f;
}
