/*
 * Makes helper bots push nearby closed hinged panels and drawers open with physics forces. Near
 * scans a sphere around a bot's eye point, and Candidate filters each collider and builds a Job
 * that holds either a pivot, axis and lever point or a slide direction. The best Job is stored
 * under the bot's slot. FixedTick then rechecks reach, ownership and obstruction on each physics
 * step, measures progress, may reverse the push direction, and applies force until OpenRules says
 * to stop. Cancel puts the body on an eight-second cooldown that both Near and DoorApproach
 * respect. Status holds the latest readable outcome, and Clear resets jobs, cooldowns and scan
 * timers.
 */
using System; using System.Collections.Generic; using System.Reflection; using BepInEx; using UnityEngine;
namespace VelriRix {
sealed class AutoOpen {
 /// <summary>
 /// LocalAxis, LocalPivot and LocalLever are kept in the body's local space so they follow the
 /// panel as it turns. Sliding jobs use SlideAxis and StartPosition instead. Best is the largest
 /// progress recorded so far.
 /// </summary>
 sealed class Job { internal MiniBot Bot; internal Component Grab,Hinge; internal Collider Panel; internal Transform Owner; internal Rigidbody Body; internal Joint Joint; internal Vector3 LocalAxis,StartPosition,LocalPivot,LocalLever; internal bool Reversed; internal Quaternion StartRotation; internal Vector3 SlideAxis; internal bool Sliding; internal float Started,LastProgress,Best; internal int Category; }
 /// <summary>
 /// Jobs are keyed by slot. Cooldown is keyed by rigidbody instance ID and maps to the unscaled
 /// time until which that body is skipped.
 /// </summary>
 readonly Dictionary<int,Job> jobs=new Dictionary<int,Job>(); readonly Dictionary<int,float> cooldown=new Dictionary<int,float>(); internal int Active{get{return jobs.Count;}}
 /// <summary>
 /// due holds each slot's next scan time, so slots must lie in 0..5. The reflection members are
 /// cached once they are found and looked up again while still null.
 /// </summary>
 internal string Status {get;private set;}="Ready"; readonly float[] due=new float[6]; Type hingeType,grabType; MethodInfo levelMethod,hostMethod;
 /// <summary>
 /// Returns true only when both static methods exist and both return true. Any exception from
 /// lookup or invocation counts as false.
 /// </summary>
 bool HostLevel(){ Type semi=GameBridge.Find("SemiFunc"); if(semi==null)return false; try{hostMethod=hostMethod??semi.GetMethod("IsMasterClientOrSingleplayer",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,Type.EmptyTypes,null); levelMethod=levelMethod??semi.GetMethod("RunIsLevel",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,Type.EmptyTypes,null); return hostMethod!=null&&levelMethod!=null&&GameBridge.Bool(hostMethod.Invoke(null,null))&&GameBridge.Bool(levelMethod.Invoke(null,null));}catch{return false;}}
 /// <summary>
 /// A reason is recorded only while no job runs, so per-candidate rejections during a scan never
 /// overwrite an active "Opening ..." status.
 /// </summary>
 void Reject(Rigidbody rb,string reason){ if(jobs.Count==0&&rb!=null)Status=rb.gameObject.name+": "+reason; }
 static Component AsComponent(object value,Type type){ Component component=value as Component; return component!=null&&type!=null&&type.IsInstanceOfType(component)?component:null; }
 /// <summary>
 /// The grab object is taken from the hinge's field first, then from the body, then from the
 /// collider's parents. Resolution fails if the grab object's own rigidbody is a different body
 /// from the collider's.
 /// </summary>
 bool Resolve(Collider c,out Rigidbody rb,out Component grab,out Component hinge){ rb=c!=null?c.attachedRigidbody:null;grab=null;hinge=null;if(rb==null||grabType==null)return false;
  hinge=hingeType==null?null:(rb.GetComponent(hingeType)??c.GetComponentInParent(hingeType)); grab=AsComponent(GameBridge.Read(hinge,"physGrabObject"),grabType)??rb.GetComponent(grabType)??c.GetComponentInParent(grabType); if(grab==null)return false;
  Rigidbody grabbed=GameBridge.Read(grab,"rb") as Rigidbody??grab.GetComponent<Rigidbody>(); if(grabbed!=null&&grabbed!=rb)return false; if(hinge==null&&hingeType!=null)hinge=grab.GetComponent(hingeType); return true; }
 /// <summary>
 /// Any one of the five flags being true marks the component off-limits. A null component is not
 /// restricted.
 /// </summary>
 static bool Restricted(Component c){ return c!=null&&(GameBridge.Bool(GameBridge.Read(c,"locked"))||GameBridge.Bool(GameBridge.Read(c,"isLocked"))||GameBridge.Bool(GameBridge.Read(c,"dead"))||GameBridge.Bool(GameBridge.Read(c,"broken"))||GameBridge.Bool(GameBridge.Read(c,"isDisabled"))); }
 /// <summary>
 /// Joins the transform's name and up to two parents' names, each prefixed by a space. For example,
 /// "Lid" under "Chest" under "Room" gives " Lid Chest Room".
 /// </summary>
 static string Name(Transform t) { string s=""; for(int i=0;i<3&&t!=null;i++,t=t.parent)s+=" "+t.name; return s; }
 /// <summary>
 /// The reason is set before each group of checks, so a false result carries the reason of the
 /// group that failed.
 /// </summary>
 bool FreeBody(Job j,out string reason){ reason="inactive, kinematic, too heavy, locked or broken"; if(j.Body==null||j.Joint==null||j.Grab==null||!j.Body.gameObject.activeInHierarchy||j.Body.isKinematic||j.Body.mass>65f||Restricted(j.Grab)||Restricted(j.Hinge))return false;
  // The count is -1 when the field is not a collection, which leaves the held-state decision to
  // OpenRules.Unheld.
  reason="held by player or grab state unknown"; var players=GameBridge.Read(j.Grab,"playerGrabbing") as System.Collections.ICollection; if(!OpenRules.Unheld(GameBridge.Read(j.Grab,"grabbed"),GameBridge.Read(j.Grab,"grabbedLocal"),players!=null?players.Count:-1))return false;
  // Only inside a Photon room: the view's IsMine must be true. If IsMine cannot be read as a bool,
  // the grab's isMaster flag must be true instead.
  if(GameBridge.Bool(GameBridge.Read(GameBridge.Find("Photon.Pun.PhotonNetwork"),"InRoom"))){ object photon=GameBridge.Read(j.Grab,"photonView")??GameBridge.Read(j.Hinge,"photonView")??GameBridge.Read(j.Hinge,"photon"); Type pvType=GameBridge.Find("Photon.Pun.PhotonView"); if(photon==null&&pvType!=null)photon=j.Body.GetComponent(pvType); reason="native ownership unavailable"; if(GameBridge.Read(photon,"IsMine") is bool mine){if(!mine)return false;} else if(!GameBridge.Bool(GameBridge.Read(j.Grab,"isMaster")))return false; }
  // The category is recomputed from the current names and hinge presence and must equal the one
  // fixed when the job was created.
  reason="protected or changed category"; return OpenRules.Category(Name(j.Body.transform),j.Hinge!=null)==j.Category; }
 static bool AllowedAxis(ConfigurableJointMotion motion){ return motion==ConfigurableJointMotion.Free||motion==ConfigurableJointMotion.Limited; }
 /// <summary>
 /// Succeeds only when exactly one of the three axes (axis, secondaryAxis, their cross product) is
 /// free or limited.
 /// </summary>
 static bool Axis(ConfigurableJoint joint,bool angular,out Vector3 axis){ axis=Vector3.zero; var motions=angular?new[]{joint.angularXMotion,joint.angularYMotion,joint.angularZMotion}:new[]{joint.xMotion,joint.yMotion,joint.zMotion}; var axes=new[]{joint.axis,joint.secondaryAxis,Vector3.Cross(joint.axis,joint.secondaryAxis)}; int count=0; for(int i=0;i<3;i++)if(AllowedAxis(motions[i])){axis=axes[i].normalized;count++;} return count==1&&axis.sqrMagnitude>0.5f; }
 Job Candidate(Collider c,MiniBot bot,Transform owner,Vector3 eye,bool containers,bool carrying){ if(c==null||c.isTrigger||!Resolve(c,out Rigidbody rb,out Component grab,out Component hinge))return null; if(cooldown.TryGetValue(rb.GetInstanceID(),out float until)&&Time.unscaledTime<until)return null;
  // A body already being pushed by any slot is skipped. Category 2 needs containers allowed and
  // the bot not carrying.
  foreach(Job j in jobs.Values)if(j.Body==rb)return null; int category=OpenRules.Category(Name(rb.transform),hinge!=null); if(category==0||(category==2&&(!containers||carrying)))return null;
  // The 1.85 reach matches the scan radius in Near.
  Vector3 point=c.ClosestPoint(eye); if(Vector3.Distance(point,eye)>OpenRules.Reach||!TaskNavigation.Clear(eye,point,owner,rb.transform,.05f)){Reject(rb,"out of reach / blocked");return null;}
  Joint joint=(GameBridge.Read(hinge,"joint") as Joint)??rb.GetComponent<HingeJoint>()??(Joint)rb.GetComponent<ConfigurableJoint>(); if(joint==null||joint.GetComponent<Rigidbody>()!=rb){Reject(rb,"native joint missing");return null;}
  Job job=new Job{Bot=bot,Panel=c,Owner=owner,Body=rb,Grab=grab,Hinge=hinge,Joint=joint,Category=category,StartRotation=rb.rotation,StartPosition=rb.position}; if(!FreeBody(job,out string rejected)){Reject(rb,rejected);return null;}
  // up is the direction the panel edge should move. It is world up for lids, chests and trunks,
  // away from the eye for category 1 and toward the eye otherwise.
  string n=Name(rb.transform).ToLowerInvariant(); bool vertical=n.Contains("lid")||n.Contains("chest")||n.Contains("trunk"); Vector3 pivot=(GameBridge.Read(hinge,"hingePoint") as Transform)?.position??rb.transform.TransformPoint(joint.anchor),side=c.bounds.center; Vector3 up=vertical?Vector3.up:category==1?side-eye:eye-side;
  // A hinge reporting itself open is skipped silently unless its rest rotation is within 22
  // degrees of the current one.
  if(hinge!=null){ if(GameBridge.Read(hinge,"closed") is bool closed&&!closed&&!(GameBridge.Read(hinge,"restRotation") is Quaternion rest&&Quaternion.Angle(rest,rb.rotation)<=22f))return null; }
  // A native hinge counts as closed only within 35 degrees of zero angle.
  if(joint is HingeJoint nativeHinge){ if(hinge==null||Mathf.Abs(nativeHinge.angle)>35f){Reject(rb,"not a closed native hinge");return null;} job.LocalAxis=nativeHinge.axis.normalized; }
  else if(joint is ConfigurableJoint configurable){
   if(hinge!=null){ var motions=new[]{configurable.angularXMotion,configurable.angularYMotion,configurable.angularZMotion}; var axes=new[]{configurable.axis,configurable.secondaryAxis,Vector3.Cross(configurable.axis,configurable.secondaryAxis)};
    Vector3 credibleAxis=Vector3.zero; float bestScore=0f;
    for(int axisIndex=0;axisIndex<3;axisIndex++)if(AllowedAxis(motions[axisIndex])){
      Vector3 direction=rb.transform.TransformDirection(axes[axisIndex]).normalized;
      // For category 1, the axis must be within about 49 degrees of vertical (|dot| at least
      // 0.65).
      if(direction.sqrMagnitude<.5f||(category==1&&Mathf.Abs(Vector3.Dot(direction,Vector3.up))<.65f))continue;
      Vector3 error=Vector3.ProjectOnPlane(side-pivot,direction);
      if(error.magnitude<.035f)continue;
      // The score weighs lever length by how well the swing matches up, with a 0.2 floor. A 0.5
      // lever fully aligned scores 1.2*0.5=0.6; a perpendicular one scores 0.1.
      Vector3 torque=Vector3.Cross(direction,error).normalized; float score=(.2f+Mathf.Abs(Vector3.Dot(torque,up.normalized)))*error.magnitude;
      if(score>bestScore){bestScore=score;credibleAxis=axes[axisIndex].normalized;}
    }
    if(credibleAxis.sqrMagnitude<.5f){Reject(rb,"no usable unlocked hinge axis");return null;}
    job.LocalAxis=credibleAxis;
   }
   else {
    bool drawer=category==2&&n.Contains("drawer"); Vector3 axis;
    // A drawer needs all angular motion locked, exactly one non-free linear axis and a linear
    // limit from 0.08 to 0.8.
    if(!drawer||configurable.angularXMotion!=ConfigurableJointMotion.Locked||configurable.angularYMotion!=ConfigurableJointMotion.Locked||configurable.angularZMotion!=ConfigurableJointMotion.Locked||!Axis(configurable,false,out axis)||configurable.xMotion==ConfigurableJointMotion.Free||configurable.yMotion==ConfigurableJointMotion.Free||configurable.zMotion==ConfigurableJointMotion.Free||configurable.linearLimit.limit<.08f||configurable.linearLimit.limit>.8f){Reject(rb,"unsupported drawer joint");return null;}
    Vector3 worldAnchor=rb.transform.TransformPoint(configurable.anchor),worldConnected=configurable.connectedBody!=null?configurable.connectedBody.transform.TransformPoint(configurable.connectedAnchor):configurable.connectedAnchor;
    // If the anchors are more than 0.13 apart, the drawer is skipped without a status message.
    if(Vector3.Distance(worldAnchor,worldConnected)>.13f)return null;
    Vector3 direction=rb.transform.TransformDirection(axis).normalized;
    if(Mathf.Abs(Vector3.Dot(direction,Vector3.up))>.35f)return null;
    // The slide direction is turned toward the eye, so drawers are pulled toward the bot. A drawer
    // returns here because it needs no pivot or lever.
    if(Vector3.Dot(direction,eye-rb.worldCenterOfMass)<0)direction=-direction;
    job.Sliding=true;job.SlideAxis=direction;
    return job;
   } }
  else { Reject(rb,"unsupported joint"); return null; }
  Vector3 worldAxis=rb.transform.TransformDirection(job.LocalAxis).normalized;
  // A lever under 0.04 means the panel centre lies on the axis, so no useful torque can be
  // applied.
  Vector3 tangent=Vector3.ProjectOnPlane(side-pivot,worldAxis); if(tangent.magnitude<.04f)tangent=Vector3.ProjectOnPlane(c.bounds.center-pivot,worldAxis); if(tangent.magnitude<.04f)return null;
  // desired is the edge motion for positive rotation about the axis. The axis is negated so this
  // motion agrees with up.
  Vector3 desired=Vector3.Cross(worldAxis,tangent).normalized; if(Mathf.Abs(Vector3.Dot(worldAxis,Vector3.up))<.55f&&vertical)up=Vector3.up; if(Vector3.Dot(desired,up)<0)job.LocalAxis=-job.LocalAxis;
  // Flips the direction when fewer than 25 degrees remain before the limit that way. For example,
  // with the axis aligned, max 90 and angle 70, 20 is under 25, so the push is reversed.
  if(joint is HingeJoint closedHinge&&closedHinge.useLimits){ JointLimits limits=closedHinge.limits; if(Vector3.Dot(job.LocalAxis,closedHinge.axis)>0&&limits.max-closedHinge.angle<25f)job.LocalAxis=-job.LocalAxis; else if(Vector3.Dot(job.LocalAxis,closedHinge.axis)<0&&closedHinge.angle-limits.min<25f)job.LocalAxis=-job.LocalAxis;}
  // Applies the same limit-room test to a configurable joint when the chosen axis nearly matches
  // its primary axis and X rotation is limited.
  if(joint is ConfigurableJoint motor&&Mathf.Abs(Vector3.Dot(job.LocalAxis,motor.axis.normalized))>.95f&&motor.angularXMotion==ConfigurableJointMotion.Limited){ if(Vector3.Dot(job.LocalAxis,motor.axis)>0&&motor.highAngularXLimit.limit<25f&&motor.lowAngularXLimit.limit<-25f)job.LocalAxis=-job.LocalAxis; else if(Vector3.Dot(job.LocalAxis,motor.axis)<0&&motor.lowAngularXLimit.limit>-25f&&motor.highAngularXLimit.limit>25f)job.LocalAxis=-job.LocalAxis;}
  // The push point is the bounds point nearest a spot 1.75 lever-lengths out from the pivot, which
  // lands the force near the far edge.
  job.LocalPivot=rb.transform.InverseTransformPoint(pivot); Vector3 target=c.bounds.ClosestPoint(pivot+tangent*1.75f); if(Vector3.ProjectOnPlane(target-pivot,worldAxis).magnitude<.04f){Reject(rb,"hinge lever too short");return null;}
  job.LocalLever=rb.transform.InverseTransformPoint(target); return job; }
 /// <summary>
 /// Scans are throttled per slot at 0.28s plus 0.025s per slot index; slot 2, for example, waits
 /// 0.33s. A slot with a running job reports true immediately.
 /// </summary>
 internal bool Near(int slot,MiniBot bot,Transform owner,Vector3 target,bool hasTarget,bool containers,bool carrying,bool stalled=false){ if(jobs.ContainsKey(slot))return true; if(Time.unscaledTime<due[slot])return false; due[slot]=Time.unscaledTime+.28f+slot*.025f;
  if(!HostLevel()){Status="Host/level unavailable";return false;}
  hingeType=hingeType??GameBridge.Find("PhysGrabHinge");grabType=grabType??GameBridge.Find("PhysGrabObject");if(grabType==null){Status="PhysGrabObject API missing";return false;}
  Vector3 eye=bot.Root.transform.position+Vector3.up*.55f,aim=TaskNavigation.Flat(target-eye);Job best=null;float score=float.PositiveInfinity;
  // Doors are considered only when stalled or when roughly ahead of the aim. Non-doors get a 0.25
  // distance penalty, so a door wins unless another panel is more than 0.25 closer.
  foreach(Collider c in Physics.OverlapSphere(eye,OpenRules.Reach,-1,QueryTriggerInteraction.Ignore))
   { Job job=Candidate(c,bot,owner,eye,containers,carrying); if(job==null)continue; Vector3 side=TaskNavigation.Flat(c.ClosestPoint(eye)-eye); if(job.Category==1&&!stalled&&!(hasTarget&&aim.sqrMagnitude>=.04f&&Vector3.Dot(side.normalized,aim.normalized)>=.15f))continue; float candidate=Vector3.Distance(c.ClosestPoint(eye),eye)+(job.Category==1?0:.25f); if(candidate<score){score=candidate;best=job;}}
  // A more specific rejection reason already set during the scan is kept.
  if(best==null){if(Status=="Ready")Status="No nearby eligible physical hinge";return false;}
  // Started and LastProgress seed the timers that FixedTick measures against.
  best.Started=best.LastProgress=Time.unscaledTime;jobs.Add(slot,best);Status="Opening "+best.Body.gameObject.name;return true; }
 /// <summary>
 /// Casts up to 4 units toward the target. The nearest hit that is not the owner's and lies beyond
 /// reach gives a standing point if it is a closed, unrestricted category-1 door off cooldown.
 /// Otherwise the method returns false with point left as from.
 /// </summary>
 internal bool DoorApproach(Vector3 from,Vector3 target,Transform owner,out Vector3 point){
  point=from;if(!HostLevel()||hingeType==null||grabType==null)return false;
  Vector3 eye=from+Vector3.up*.55f,direction=TaskNavigation.Flat(target-from);float want=Mathf.Min(4f,direction.magnitude);
  // A target under 1.85 away is already within opening reach, so no approach point is needed.
  if(want<OpenRules.Reach)return false;Collider best=null;float first=want;Vector3 hitPoint=eye;foreach(RaycastHit hit in Physics.RaycastAll(eye,direction.normalized,want,-1,QueryTriggerInteraction.Ignore))
   { if(hit.collider==null||TaskNavigation.OwnerCollider(hit.transform,owner)||hit.distance>=first)continue;best=hit.collider;first=hit.distance;hitPoint=hit.point; }
  if(best==null||first<=OpenRules.Reach||!Resolve(best,out Rigidbody rb,out Component grab,out Component hinge))return false;
  if(OpenRules.Category(Name(rb.transform),hinge!=null)!=1||rb.isKinematic||Restricted(grab)||hinge==null)return false;
  if(GameBridge.Read(hinge,"closed") is bool closed&&!closed)return false;
  if(Restricted(hinge))return false;if(cooldown.TryGetValue(rb.GetInstanceID(),out float until)&&Time.unscaledTime<until)return false;
  // The standing point is 1.05 before the hit, at the bot's own height, then grounded and checked
  // for a clear segment.
  Vector3 contact=hitPoint-direction.normalized*1.05f;contact.y=from.y;
  return TaskNavigation.Ground(contact,owner,out point)&&TaskNavigation.Segment(from,point,owner,null,.18f,true); }
 /// <summary>
 /// The eight-second cooldown keeps Near and DoorApproach from picking the same body again
 /// immediately.
 /// </summary>
 internal void Cancel(int slot){ if(jobs.TryGetValue(slot,out Job job)){if(job.Body!=null)cooldown[job.Body.GetInstanceID()]=Time.unscaledTime+OpenRules.Retry;jobs.Remove(slot);} }
 internal void Clear(){jobs.Clear();cooldown.Clear();Array.Clear(due,0,due.Length);Status="Ready";}
 internal void FixedTick(Func<int,bool> canAct,Action<int> replan)
 { if(jobs.Count==0)return; bool level=HostLevel(); foreach(int slot in new List<int>(jobs.Keys)){Job job=jobs[slot]; float now=Time.unscaledTime; if(!level||!canAct(slot)||job.Bot==null||job.Bot.Root==null||job.Bot.IsHeld||job.Panel==null||Vector3.Distance(job.Panel.ClosestPoint(job.Bot.Root.transform.position+Vector3.up*.55f),job.Bot.Root.transform.position+Vector3.up*.55f)>2.6f){Status="Opening cancelled: lost reach or task";Cancel(slot);replan(slot);continue;}
   if(!FreeBody(job,out string reason)){Status=job.Body!=null?job.Body.gameObject.name+": "+reason:"Panel unavailable";Cancel(slot);replan(slot);continue;}
   if(!TaskNavigation.Clear(job.Bot.Root.transform.position+Vector3.up*.55f,job.Panel.ClosestPoint(job.Bot.Root.transform.position+Vector3.up*.55f),job.Owner,job.Body.transform,.05f)){Status="Opening cancelled: obstructed reach";Cancel(slot);replan(slot);continue;}
   // Progress is metres along the slide axis or degrees from the start rotation. Only gains above
   // 0.025 m or 3 degrees refresh LastProgress.
   float progress=job.Sliding?Vector3.Dot(job.Body.position-job.StartPosition,job.SlideAxis):Quaternion.Angle(job.StartRotation,job.Body.rotation); if(progress>job.Best+(job.Sliding?.025f:3f)){job.Best=progress;job.LastProgress=now;}
   if(OpenRules.MayReverse(job.Reversed,progress,now-job.LastProgress,job.Sliding)){job.Reversed=true;job.LocalAxis=-job.LocalAxis;job.LastProgress=now;Status="Retrying opposite swing: "+job.Body.gameObject.name;}
   // The final status says "panel moved" past 0.12 m or 20 degrees, otherwise "blocked / skipped".
   if(!OpenRules.Continue(now-job.Started,now-job.LastProgress,progress,job.Sliding)){Status=job.Body.gameObject.name+": "+(progress>(job.Sliding?.12f:20f)?"panel moved":"blocked / skipped")+" ("+progress.ToString("0.0")+(job.Sliding?" m)":" degrees)");Cancel(slot);replan(slot);continue;}
   // Drawer acceleration is (0.42 - speed)*6, clamped to 0..3. At speed 0.1 it is 1.92; at 0.42 or
   // faster, no force is applied.
   if(job.Sliding){ float speed=Vector3.Dot(job.Body.velocity,job.SlideAxis); job.Body.AddForce(job.SlideAxis*Mathf.Clamp((.42f-speed)*6,0,3),ForceMode.Acceleration); continue; }
   // Axis, pivot and lever are rebuilt from local space each step so the push follows the rotated
   // panel.
   Vector3 axis=job.Body.transform.TransformDirection(job.LocalAxis).normalized,pivot=job.Body.transform.TransformPoint(job.LocalPivot),lever=job.Body.transform.TransformPoint(job.LocalLever),arm=Vector3.ProjectOnPlane(lever-pivot,axis);
   if(arm.magnitude<.035f){Cancel(slot);replan(slot);continue;} Vector3 swing=Vector3.Cross(axis,arm).normalized;
   // WakeUp makes a sleeping body respond. The OpenRules.EdgeForce result is applied at the lever
   // along the swing tangent.
   float tangentialSpeed=Vector3.Dot(job.Body.GetPointVelocity(lever),swing); float force=OpenRules.EdgeForce(job.Body.mass,tangentialSpeed,arm.magnitude); job.Body.WakeUp();job.Body.AddForceAtPosition(swing*force,lever,ForceMode.Force);} }}
}
