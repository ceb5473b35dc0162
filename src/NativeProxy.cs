/*
 * Pairs summoned companion bots with idle stock Feather Drone items and tows each paired drone
 * beside its bot, only while the host is in a level run. Bind adds at most one pair per call. Tick
 * is called repeatedly with the current bot list: it drops pairs that stop qualifying and pushes
 * the rest toward a point behind and to the right of their bot. Game types are found by name and
 * cached in fields, and Status holds the latest outcome.
 */
using System; using System.Collections.Generic; using System.Reflection; using UnityEngine;
namespace VelriRix {
internal sealed class NativeProxy {
 private sealed class Pair { internal MiniBot Bot; internal Component Grab,Toggle,Equip,View; internal Rigidbody Body; }
 private readonly List<Pair> pairs=new List<Pair>();
 private Type photon,feather,grab,toggle,equip,view; internal string Status{get;private set;}="Not paired";
 internal int Count{get{return pairs.Count;}}
 /// <summary>
 /// True only in a Photon room as master client when the game's static RunIsLevel returns true; an
 /// exception from that call counts as false.
 /// </summary>
 internal bool Available{get{photon=photon??GameBridge.Find("Photon.Pun.PhotonNetwork"); if(!GameBridge.Bool(GameBridge.Read(photon,"InRoom")) || !GameBridge.Bool(GameBridge.Read(photon,"IsMasterClient"))) return false; MethodInfo m=GameBridge.Find("SemiFunc")?.GetMethod("RunIsLevel",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic,null,Type.EmptyTypes,null); try{return m!=null&&m.Invoke(null,null) is bool b&&b;}catch{return false;}}}
 private static bool IsFalse(object o){return o is bool b&&!b;}
 /// <summary>
 /// A drone qualifies only if its body is active and non-kinematic, its view is locally owned with
 /// a positive ID, its grab, toggle and equip flags read as real false values, it is not dead,
 /// nobody grabs it, and its grab component is one the view observes.
 /// </summary>
 private static bool Idle(Pair p){if(p.Body==null||p.Body.isKinematic||!p.Body.gameObject.activeInHierarchy||p.Grab==null||p.Toggle==null||p.Equip==null||p.View==null)return false;object q=GameBridge.Read(p.View,"IsMine");object id=GameBridge.Read(p.View,"ViewID");if(!GameBridge.Bool(q)||!(id is int)||(int)id<=0)return false;if(!IsFalse(GameBridge.Read(p.Grab,"grabbed"))||!IsFalse(GameBridge.Read(p.Grab,"grabbedLocal"))||!IsFalse(GameBridge.Read(p.Toggle,"toggleState"))||!IsFalse(GameBridge.Read(p.Equip,"isEquipped")))return false;if(GameBridge.Bool(GameBridge.Read(p.Grab,"dead")))return false;System.Collections.ICollection grabbers=GameBridge.Read(p.Grab,"playerGrabbing") as System.Collections.ICollection; if(grabbers==null||grabbers.Count!=0)return false;System.Collections.IEnumerable obs=GameBridge.Read(p.View,"ObservedComponents") as System.Collections.IEnumerable; if(obs==null)return false;foreach(object o in obs) if(o==p.Grab)return true;return false;}
 internal void Clear(string reason="Not paired"){pairs.Clear();Status=reason;}
 /// <summary>
 /// Picks the drone nearest the owner that is strictly under 2.5 m from the owner and at most 5 m
 /// from the bot, skipping bodies already paired; a bot already paired is refused.
 /// </summary>
 internal void Bind(MiniBot bot,Transform owner){if(!Available||owner==null||bot==null||bot.Root==null){Status="Host in a loot level with summoned companion required";return;}if(pairs.Exists(p=>p.Bot==bot)){Status="Selected companion already paired";return;}feather=feather??GameBridge.Find("ItemDroneFeather");grab=grab??GameBridge.Find("PhysGrabObject");toggle=toggle??GameBridge.Find("ItemToggle");equip=equip??GameBridge.Find("ItemEquippable");view=view??GameBridge.Find("Photon.Pun.PhotonView");if(feather==null||grab==null||toggle==null||equip==null||view==null){Status="Stock drone API unavailable";return;}Pair best=null;float dist=2.5f;foreach(UnityEngine.Object f in UnityEngine.Object.FindObjectsOfType(feather)){Component c=f as Component;if(c==null)continue;Component g=c.GetComponent(grab)??c.GetComponentInParent(grab);if(g==null||(g.gameObject.name!="Item Drone Feather"&&g.gameObject.name!="Item Drone Feather(Clone)"))continue;Pair p=new Pair{Bot=bot,Grab=g,Toggle=g.GetComponent(toggle),Equip=g.GetComponent(equip),View=g.GetComponent(view),Body=g.GetComponent<Rigidbody>()};if(!Idle(p)||pairs.Exists(x=>x.Body==p.Body))continue;float d=Vector3.Distance(owner.position,p.Body.worldCenterOfMass);if(d<dist&&Vector3.Distance(bot.Root.transform.position,p.Body.worldCenterOfMass)<=5f){dist=d;best=p;}}if(best==null){Status="No eligible idle, networked Feather Drone within 2.5 m";return;}pairs.Add(best);Status="Paired "+bot.Kind+" to native Feather Drone (visibility untested)";}
 /// <summary>
 /// A step passes only if a box 88% of the drone's bounds, each extent at least 0.03, can sweep
 /// 0.55 m without touching anything else. Short down rays from here and 0.55 m ahead must also
 /// both find a surface with normal y of at least 0.6 that is not a moving rigidbody. A near-zero
 /// direction always passes.
 /// </summary>
 private static bool ClearGroundStep(Rigidbody body,Vector3 flat){if(flat.sqrMagnitude<.0001f)return true;Bounds b=CargoCarry.BoundsFor(body);Vector3 e=b.extents*.88f;e.x=Mathf.Max(.03f,e.x);e.y=Mathf.Max(.03f,e.y);e.z=Mathf.Max(.03f,e.z);Vector3 step=flat.normalized*.55f;foreach(RaycastHit h in Physics.BoxCastAll(b.center+Vector3.up*.04f,e,step.normalized,Quaternion.identity,step.magnitude,~0,QueryTriggerInteraction.Ignore)){if(h.collider==null||h.collider.attachedRigidbody==body||h.transform.IsChildOf(body.transform))continue;return false;}for(int i=0;i<2;i++){bool ground=false;Vector3 start=new Vector3(b.center.x,b.min.y+.18f,b.center.z)+(i==0?Vector3.zero:step);foreach(RaycastHit h in Physics.RaycastAll(start,Vector3.down,.35f,~0,QueryTriggerInteraction.Ignore)){if(h.collider==null||h.collider.attachedRigidbody==body||h.transform.IsChildOf(body.transform)||h.normal.y<.6f||(h.rigidbody!=null&&!h.rigidbody.isKinematic)) continue;ground=true;break;}if(!ground)return false;}return true;}
 /// <summary>
 /// The loop runs backwards so that RemoveAt skips no entries. Drones over 8 m away are dropped and
 /// held bots are left alone. Example: a 1.5 m gap gives 3 m/s, clamped to 2.2, and the push is
 /// four times the velocity gap, capped at 6 m/s²; gaps under 0.25 m get no push.
 /// </summary>
 internal void Tick(bool enabled,IList<MiniBot> bots){if(pairs.Count==0)return;if(!enabled||!Available){Clear("Unpaired: host/level/setting changed");return;}for(int i=pairs.Count-1;i>=0;i--){Pair p=pairs[i];if(p.Bot==null||p.Bot.Root==null||!bots.Contains(p.Bot)||!Idle(p)){pairs.RemoveAt(i);Status="Unpaired: drone used, grabbed or authority lost";continue;}Transform owner=p.Bot.Root.transform;if((owner.position-p.Body.worldCenterOfMass).magnitude>8f){pairs.RemoveAt(i);Status="Unpaired: drone too far away";continue;}if(p.Bot.IsHeld)continue;Vector3 dir=TaskNavigation.Flat(owner.position-owner.forward*.9f+owner.right*.75f-p.Body.worldCenterOfMass);Vector3 vel=Vector3.ClampMagnitude(dir*2f,2.2f);if(dir.magnitude<.25f)continue;if(!ClearGroundStep(p.Body,dir))continue;Vector3 force=Vector3.ClampMagnitude((vel-TaskNavigation.Flat(p.Body.velocity))*4f,6f);p.Body.AddForce(force,ForceMode.Acceleration);}}
}}
