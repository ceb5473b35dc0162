/*
 * Lets the host's companion bots target the nearest other live player within 10 m, ring them and
 * deal capped damage through the game's HurtOther method, found by reflection. Toggle switches the
 * mode on after host and API checks. UpdateTarget then rescans at most every half second,
 * PositionFor gives each bot its ring point, and TryHit lands at most one hit per 1.25 s.
 */
using System; using System.Collections.Generic; using System.Reflection; using UnityEngine;
namespace VelriRix {
/// <summary>
/// HitAmount always leaves at least 1 health: 20 gives 5, 3 gives 2, and 1 or less gives 0, which
/// also makes a player untargetable.
/// </summary>
internal static class CombatRules { internal const int Damage=5; internal const float Cooldown=1.25f,SearchDistance=10f,HitDistance=1.5f; internal static int HitAmount(int health){return health>1?Math.Min(Damage,health-1):0;} internal static bool IsHurtOtherSignature(Type[] types){return (types.Length==4||types.Length==5)&&types[0]==typeof(int)&&types[1]==typeof(Vector3)&&types[2]==typeof(bool)&&types[3]==typeof(int)&&(types.Length==4||types[4]==typeof(bool));} }
internal sealed class PlayerCombat { private Type photon,avatarType,healthType; private MethodInfo hurtOther; private Component target; private float nextScan,nextHit; internal bool Active{get;private set;} internal string Status{get;private set;}="OFF"; internal Component Target{get{return target;}}
 internal bool IsHost{get{photon=photon??GameBridge.Find("Photon.Pun.PhotonNetwork");return GameBridge.Bool(GameBridge.Read(photon,"InRoom"))&&GameBridge.Bool(GameBridge.Read(photon,"IsMasterClient"));}}
 /// <summary>
 /// Prefers the five-parameter HurtOther overload and caches it; type lookups repeat until both
 /// resolve to Component types.
 /// </summary>
 private bool Resolve(){avatarType=avatarType??GameBridge.Find("PlayerAvatar");healthType=healthType??GameBridge.Find("PlayerHealth");if(avatarType==null||healthType==null||!typeof(Component).IsAssignableFrom(avatarType)||!typeof(Component).IsAssignableFrom(healthType))return false;if(hurtOther!=null)return true;MethodInfo old=healthType.GetMethod("HurtOther",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new Type[]{typeof(int),typeof(Vector3),typeof(bool),typeof(int)},null);MethodInfo modern=healthType.GetMethod("HurtOther",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new Type[]{typeof(int),typeof(Vector3),typeof(bool),typeof(int),typeof(bool)},null);hurtOther=modern??old;return hurtOther!=null;}
 /// <summary>
 /// The first hit waits at least 0.25 s, or longer if a cooldown is still running.
 /// </summary>
 internal bool Toggle(){if(Active){Stop("OFF");return false;}if(!IsHost){Status="HOST ONLY";return false;}if(!Resolve()){Status="API UNAVAILABLE";return false;}Active=true;target=null;nextScan=0f;nextHit=Mathf.Max(nextHit,Time.unscaledTime+.25f);Status="SEARCHING";return true;}
 internal void Stop(string reason="OFF"){Active=false;target=null;Status=reason;}
 private Component Health(Component avatar){return avatar==null?null:GameBridge.Read(avatar,"playerHealth") as Component??avatar.GetComponent(healthType);}
 /// <summary>
 /// Rejects the local avatar, avatars owned locally or with unreadable ownership, dead, disabled or
 /// spectating avatars, and players HitAmount gives 0.
 /// </summary>
 private bool Valid(Component avatar){if(avatar==null||!avatar.gameObject.activeInHierarchy||avatar==GameBridge.Read(avatarType,"instance") as Component)return false;object mine=GameBridge.Read(GameBridge.Read(avatar,"photonView"),"IsMine");if(!(mine is bool)||GameBridge.Bool(mine))return false;if(GameBridge.Bool(GameBridge.Read(avatar,"deadSet"))||GameBridge.Bool(GameBridge.Read(avatar,"isDisabled"))||GameBridge.Bool(GameBridge.Read(avatar,"isDead"))||GameBridge.Bool(GameBridge.Read(avatar,"spectating")))return false;Component h=Health(avatar);object hp=GameBridge.Read(h,"health");return h!=null&&hp is int&&CombatRules.HitAmount((int)hp)>0;}
 /// <summary>
 /// A kept target is dropped when invalid or beyond 10 m, and each rescan replaces it with the
 /// closest valid avatar or none.
 /// </summary>
 internal void UpdateTarget(Transform owner){if(!Active)return;if(!IsHost||owner==null){Stop("HOST ONLY");return;}if(!Resolve()){Stop("API UNAVAILABLE");return;}if(!Valid(target)||Vector3.Distance(owner.position,target.transform.position)>CombatRules.SearchDistance)target=null;if(Time.unscaledTime>=nextScan){nextScan=Time.unscaledTime+.5f;float best=CombatRules.SearchDistance;Component chosen=null;foreach(UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(avatarType)){Component c=o as Component;if(!Valid(c))continue;float d=Vector3.Distance(owner.position,c.transform.position);if(d<best){best=d;chosen=c;}}target=chosen;}Status=target!=null?"ATTACKING":"NO TARGET";}
 /// <summary>
 /// With 4 bots, slot 1 sits at angle π/2, which is 0.85 m along +x from the target.
 /// </summary>
 internal Vector3 PositionFor(int slot,int count){if(target==null)return Vector3.zero;float angle=slot*Mathf.PI*2f/Mathf.Max(1,count);return target.transform.position+new Vector3(Mathf.Sin(angle)*.85f,0f,Mathf.Cos(angle)*.85f);}
 /// <summary>
 /// Only the first unheld bot within 1.5 m with a clear line strikes. The cooldown starts before
 /// the call, and any exception from the call ends the mode.
 /// </summary>
 internal void TryHit(IList<MiniBot> bots){if(!Active||!IsHost||target==null||Time.unscaledTime<nextHit||!Valid(target))return;Component health=Health(target);if(health==null)return;int amount=CombatRules.HitAmount((int)GameBridge.Read(health,"health"));if(amount<=0)return;foreach(MiniBot bot in bots){if(bot==null||bot.Root==null||bot.IsHeld)continue;Vector3 from=bot.Root.transform.position+Vector3.up*.45f,to=target.transform.position+Vector3.up*.65f;if(Vector3.Distance(from,to)>CombatRules.HitDistance||(Physics.Linecast(from,to,out RaycastHit hit,~0,QueryTriggerInteraction.Ignore)&&(hit.transform==null||!hit.transform.IsChildOf(target.transform))))continue;if(!IsHost||!Valid(target))return;nextHit=Time.unscaledTime+CombatRules.Cooldown;try{object[] args=hurtOther.GetParameters().Length==5?new object[]{amount,from,false,-1,false}:new object[]{amount,from,false,-1};hurtOther.Invoke(health,args);Status="HIT";}catch(Exception){Stop("DAMAGE API FAILED");}return;}}
}}
