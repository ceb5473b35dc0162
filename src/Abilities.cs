/*
 * Drives one companion worker's behaviour for the chosen ability: healing the player, fighting or
 * avoiding enemies, patrolling, dancing, and carrying valuables to the active extraction, a stage
 * point or the owner. Update runs a rescan on a timer that refreshes host authority, the combat
 * target, the active extraction and the nearest eligible valuable. It then steps a cargo state
 * machine: Idle, Lift, optionally PullElevated and AlignElevated, Carry, ClearDrop, Lower, and
 * back to Idle. FixedTick drives the physics suspension that holds the cargo. In auto-loot mode
 * several instances share one LootParty, which arbitrates item claims, lift slots, the single
 * delivery turn, scout points and drop reservations; ReleaseCargo gives back this worker's share
 * of them.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelriRix
{
    /// <summary>
    /// Per-worker ability state. Most float fields are deadlines compared with Time.unscaledTime:
    /// the *Since fields use -1 for "not started", and the retry and next fields use 0 for "try
    /// immediately".
    /// </summary>
    internal sealed class Abilities
    {
        /// <summary>
        /// Hide mode's nearest enemy health component and its body, filled by ScanEnemy.
        /// </summary>
        private Component enemy;
        private Component enemyBody;
        /// <summary>
        /// loot is the valuable's component and cargo is its Rigidbody; extraction is refreshed by
        /// FindExtraction on every carrying rescan.
        /// </summary>
        private Component loot;
        private Component extraction;
        /// <summary>
        /// Current combat target plus the bookkeeping that SkipCombat uses to abandon it: the time
        /// of last progress, the closest approach so far and the count of hits that did no damage.
        /// </summary>
        private EnemyTarget combatTarget;
        private float combatProgress;
        private float bestEnemyDistance;
        private float lastDamageUntil;
        private int ineffectiveHits;
        private int enemyHits;
        private bool enemyApiMissing;
        /// <summary>
        /// The body being approached or carried; cargoPhase only leaves Idle once suspension.Begin
        /// has succeeded.
        /// </summary>
        private Rigidbody cargo;
        private CargoPhase cargoPhase;
        private Vector3 liftTarget;
        private Vector3 dropTarget;
        private Vector3 lastCarryCenter;
        private Vector3 workerPosition;
        /// <summary>
        /// Shelf pickups use three waypoints (lift, pull, carry) planned by ElevatedLoot.Plan and
        /// cached in the plan* fields for a short time.
        /// </summary>
        private bool elevatedPickup;
        private Vector3 elevatedPull;
        private Vector3 elevatedCarry;
        private float pickupPlanUntil;
        private Vector3 planOrigin;
        private Vector3 planItem;
        private Vector3 planLift;
        private Vector3 planPull;
        private Vector3 planCarry;
        private bool pickupPlanValid;
        /// <summary>
        /// Floor height under the drop point, kept so that retargeting during Lower keeps the
        /// cargo's bottom on the same floor.
        /// </summary>
        private float dropFloorY;
        private float nextFragileClearance;
        private bool fragileDropBlocked;
        /// <summary>
        /// The retreat fields steer the lead bot out of the cargo's drop path during ClearDrop; the
        /// exit fields do the same around a body that was just released.
        /// </summary>
        private Vector3 retreatGoal;
        private Vector3 retreatHold;
        private bool retreatGoalValid;
        private float retreatRetry;
        private float retreatStart;
        private Rigidbody exitBody;
        private Vector3 exitGoal;
        private bool exitGoalValid;
        private float exitRetry;
        private float exitClearSince = -1f;
        /// <summary>
        /// Instance id of the claimed Rigidbody, used to defer it in the party when this worker
        /// rejects it or set it down in recovery.
        /// </summary>
        private int claimedBody;
        /// <summary>
        /// Delivery-traffic state: queueing for the party's single delivery turn, the waiting bay,
        /// and the last position sample used to detect stalls.
        /// </summary>
        private float deliveryWaitSince = -1f;
        private float crowdBlockedSince = -1f;
        private bool deliveryWaiting;
        private bool deliveryGoalSet;
        private bool pickupWaiting;
        private bool baySet;
        private bool trafficSampleSet;
        private bool deliveryYielded;
        private Vector3 bayGoal;
        private Vector3 trafficBot;
        private Vector3 trafficCargo;
        private CargoPhase trafficPhase;
        private float trafficProgressAt;
        private float bayRetry;
        private float recoveryRetry;
        private float nextPlacementRetry;
        private int lowerRetries;
        private int routeGoalRetries;
        private Vector3 deliveryGoal;
        private float settledSince = -1f;
        private float phaseTime;
        private float carryProgress;
        private float roamUntil;
        private int roamIndex;
        /// <summary>
        /// Per-run tallies of items set down near the assigned extraction versus elsewhere; Stop
        /// resets both to zero.
        /// </summary>
        private int deliveredCount;
        private int stagedCount;
        /// <summary>
        /// party, lootIndex and survey are used by every auto-loot worker; staged and delivered
        /// point at the party's shared sets, so one worker's placement stops the others from
        /// picking the item up again.
        /// </summary>
        private readonly LootParty party;
        private readonly int worker;
        private readonly LootIndex lootIndex;
        private readonly MapSurvey survey = new MapSurvey();
        /// <summary>
        /// Speed setting passed to AutoLootPace; 0 also lengthens the pause after a placement to 1
        /// s.
        /// </summary>
        internal int Pace;
        private readonly HashSet<int> staged;
        private Vector3 lastWorkerProgress;
        private Vector3 roamProgressPosition;
        private float mapScoutRetry;
        /// <summary>
        /// Maximum number of workers the party lets lift at once, passed to party.TryLift.
        /// </summary>
        internal int ConcurrentCarriers = 2;
        private Vector3 stagePoint;
        private bool stageSet;
        private bool extractionComplete;
        private Vector3 roamPoint;
        private bool recovering;
        private bool roamSet;
        /// <summary>
        /// Map-wide search applies only in AutoLoot mode, even when MapWideSearch is set.
        /// </summary>
        internal bool MapWide => Autonomous && MapWideSearch;
        internal bool MapWideSearch = true;
        private bool stopRequested;
        /// <summary>
        /// Starts true and stays true when the game's level check is missing or throws, so scanning
        /// is not blocked by an absent API.
        /// </summary>
        private bool lootLevel = true;
        /// <summary>
        /// The extraction that was active when the lift began; if the active extraction changes
        /// mid-carry, the load is set down in recovery instead of being counted as delivered.
        /// </summary>
        private Component destinationExtraction;
        private readonly HashSet<int> delivered;
        /// <summary>
        /// scan is the next rescan time, hit the shared melee cooldown, healReady the heal
        /// cooldown, start the scaled Time.time at which the mode began, and blockedUntil the end
        /// of a reported route block.
        /// </summary>
        private float scan;
        private float hit;
        private float healReady;
        private float start;
        private float blockedUntil;
        private Vector3 searchAnchor;
        private bool anchorSet;
        private bool authority;
        private Vector3 approachPoint;
        private Vector3 approachCargo;
        private Vector3 lastCargoPosition;
        private float bestWorkerDistance;
        private float nextApproach;
        private float progressTime;
        private bool approachValid;
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        internal string ScanDetail { get; private set; } = "waiting for scan";
        internal string ExtractionDetail { get; private set; } = "not checked";
        internal bool StageWithoutExtraction = true;
        /// <summary>
        /// Valuable instance id mapped to the time until which ScanCargo ignores it.
        /// </summary>
        private readonly Dictionary<int, float> rejected = new Dictionary<int, float>();
        /// <summary>
        /// Without a shared party or index each worker gets its own private ones. roamIndex = slot
        /// * 3 staggers the first scouting sector; for example, slot 2 starts at sector 6.
        /// </summary>
        internal Abilities(LootParty shared = null, int slot = 0, LootIndex index = null)
        {
            party = shared ?? new LootParty();
            worker = slot;
            lootIndex = index ?? new LootIndex();
            staged = party.Staged;
            delivered = party.Delivered;
            roamIndex = slot * 3;
        }
        internal int DeliveredCount => deliveredCount;
        internal int StagedCount => stagedCount;

        /// <summary>
        /// One-line debug summary; map cell progress is appended only when map-wide search is
        /// active.
        /// </summary>
        internal string Diagnostics =>
            ExtractionDetail + " | traffic=" + TrafficState + " | cargo=" + CargoLabel +
            " | " + ScanDetail + (MapWide ? " | map cells visited " + survey.Visited + "/" + survey.Count : "");
        internal Ability Mode { get; private set; }
        internal bool Autonomous => Mode == Ability.AutoLoot;

        internal string CombatSummary => Fighting ? " • " + enemyHits + " confirmed hits" : "";

        internal bool CombatActive => Fighting;

        /// <summary>
        /// Returns the cached shelf plan unless it is 0.45 s old or the leader or item has moved
        /// more than 0.12 m; setting pickupPlanUntil to 0 elsewhere forces a replan on the next
        /// call.
        /// </summary>
        private bool ElevatedPlan(Transform owner, Vector3 leader, Rigidbody body,
            out Vector3 lift, out Vector3 pull, out Vector3 carry)
        {
            if (Time.unscaledTime >= pickupPlanUntil ||
                Vector3.Distance(leader, planOrigin) > 0.12f ||
                Vector3.Distance(body.worldCenterOfMass, planItem) > 0.12f)
            {
                planOrigin = leader;
                planItem = body.worldCenterOfMass;
                pickupPlanUntil = Time.unscaledTime + 0.45f;
                pickupPlanValid = ElevatedLoot.Plan(owner, leader, body, out planLift, out planPull, out planCarry);
            }
            lift = planLift;
            pull = planPull;
            carry = planCarry;
            return pickupPlanValid;
        }

        /// <summary>
        /// Yields the delivery destination while holding cargo, or the cargo's centre of mass while
        /// it is targeted but not yet lifted; false when CanOpen blocks or there is no cargo.
        /// </summary>
        internal bool TryOpenGoal(Transform owner, out Vector3 point)
        {
            point = Vector3.zero;
            if (!CanOpen) return false;
            if (HoldingCargo)
            {
                point = CargoDestination(owner);
                return true;
            }
            if (cargo != null)
            {
                point = cargo.worldCenterOfMass;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only in autonomous mode with no stop, recovery, delivery queue or exit in progress,
        /// and while idle or in free carry.
        /// </summary>
        internal bool CanOpen =>
            Autonomous && !stopRequested && !recovering && !deliveryWaiting && !ExitingDrop &&
            (cargoPhase == CargoPhase.Idle || cargoPhase == CargoPhase.Carry);

        internal bool AutoJumpAllowed => (Autonomous || Fighting) && !HoldingCargo;
        private bool ToExtraction => Mode == Ability.Deliver || Autonomous;
        internal string AutoSummary =>
            Autonomous ? "AUTO LOOT • " + deliveredCount + " delivered / " + stagedCount + " staged" : "";

        /// <summary>
        /// Drops every pickup plan, claim and scout point, but returns first when cargo is held, so
        /// an active carry is never cut short here; scan = 0 makes the next Update search again.
        /// </summary>
        internal void PauseForGrab()
        {
            if (HoldingCargo) return;
            failedPickupSpots.Clear();
            pickupPlanUntil = 0f;
            ClearDeparture();
            pickupWaiting = false;
            party.Release(worker);
            party.ReleaseScout(worker);
            loot = null;
            cargo = null;
            roamSet = false;
            approachValid = false;
            nextApproach = 0f;
            scan = 0f;
        }

        internal string Status { get; private set; } = "OFF";
        private readonly Dictionary<int, float> skippedEnemies = new Dictionary<int, float>();
        private readonly Vector3[] enemyGoals = new Vector3[6];
        private readonly Vector3[] enemyGoalCenters = new Vector3[6];
        private readonly bool[] enemyGoalValid = new bool[6];
        private readonly float[] enemyGoalUntil = new float[6];
        private string damageStatus = "";
        private readonly CargoCarry suspension = new CargoCarry();
        private readonly List<Vector3> failedPickupSpots = new List<Vector3>();
        /// <summary>
        /// Needs both a non-idle phase and an active suspension; when they disagree, ClearLostCargo
        /// releases the claim.
        /// </summary>
        internal bool HoldingCargo => cargoPhase != CargoPhase.Idle && suspension.Active;

        internal Transform CarryObject => HoldingCargo && cargo != null ? cargo.transform : null;

        /// <summary>
        /// Carried cargo widens the path-clearance radius to the suspension's radius, clamped to
        /// 0.18–1.1 m.
        /// </summary>
        internal float CarryClearance => HoldingCargo ? Mathf.Clamp(suspension.Radius, 0.18f, 1.1f) : 0.18f;

        /// <summary>
        /// Looks up an exact overload by parameter types; a null type yields null.
        /// </summary>
        private static MethodInfo Method(Type t, string name, params Type[] args)
            => t?.GetMethod(name, Flags, null, args, null);

        /// <summary>
        /// Checks in order: the game's master-or-singleplayer query when present; otherwise, inside
        /// a Photon room, PhotonNetwork.IsMasterClient; otherwise true only when a static
        /// multiplayer query exists and reports offline. Any exception, or no usable API, gives
        /// false.
        /// </summary>
        private static bool Authority()
        {
            try
            {
                MethodInfo master = Method(GameBridge.Find("SemiFunc"), "IsMasterClientOrSingleplayer");
                if (master != null && master.IsStatic && master.Invoke(null, null) is bool isMaster) return isMaster;
                Type photon = GameBridge.Find("Photon.Pun.PhotonNetwork");
                if (GameBridge.Read(photon, "InRoom") is bool inRoom && inRoom)
                    return GameBridge.Bool(GameBridge.Read(photon, "IsMasterClient"));
                MethodInfo multiplayer = Method(GameBridge.Find("SemiFunc"), "IsMultiplayer") ??
                    Method(GameBridge.Find("GameManager"), "Multiplayer");
                return multiplayer != null && multiplayer.IsStatic &&
                    multiplayer.Invoke(null, null) is bool online && !online;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A component counts as live when it is active in the hierarchy and neither its isDisabled
        /// nor its deadSet field reads as true.
        /// </summary>
        private static bool Live(Component c) =>
            c != null && c.gameObject.activeInHierarchy &&
            !GameBridge.Bool(GameBridge.Read(c, "isDisabled")) &&
            !GameBridge.Bool(GameBridge.Read(c, "deadSet"));

        /// <summary>
        /// Accepts the component itself when it already has the type, otherwise looks the type up
        /// on a GameObject or on the other component's object.
        /// </summary>
        private static Component AsComponent(object obj, Type type)
        {
            if (type == null) return null;
            if (obj is Component component && type.IsInstanceOfType(component)) return component;
            if (obj is GameObject gameObject) return gameObject.GetComponent(type);
            if (obj is Component other) return other.GetComponent(type);
            return null;
        }

        /// <summary>
        /// Prefers the object stored in the named member, then searches the component's own object,
        /// its parents and its children.
        /// </summary>
        private static Component Related(Component c, string typeName, string member = null)
        {
            if (c == null) return null;
            Type type = GameBridge.Find(typeName);
            if (type == null || !typeof(Component).IsAssignableFrom(type)) return null;
            Component found = member == null ? null : AsComponent(GameBridge.Read(c, member), type);
            return found ?? c.GetComponent(type) ?? c.GetComponentInParent(type) ?? c.GetComponentInChildren(type);
        }

        /// <summary>
        /// Requires a readable int healthCurrent above zero, so an enemy with unknown health is
        /// never treated as damageable.
        /// </summary>
        private static bool Damageable(Component c) =>
            Live(c) && GameBridge.Read(c, "healthCurrent") is int health && health > 0;

        /// <summary>
        /// Uses the body's centre transform when one is exposed, falling back to the body or health
        /// transform; used both for distance ranking and for the Hide flee direction.
        /// </summary>
        private static Vector3 EnemyPosition(Component health, Component body)
        {
            if (body == null) return health.transform.position;
            object center = GameBridge.Read(body, "CenterTransform") ?? GameBridge.Read(body, "centerTransform");
            if (center is Transform centerTransform && centerTransform != null) return centerTransform.position;
            if (center is Component centerComponent && centerComponent != null) return centerComponent.transform.position;
            return body.transform.position;
        }

        private static Rigidbody SafeCargo(Component c, bool requireDynamic) => SafeCargo(c, requireDynamic, out _);

        /// <summary>
        /// The reason string is tallied by ScanCargo into ScanDetail. An item is refused when it is
        /// destroyed, when any grab flag is true or the list of grabbing players is non-empty, and
        /// also when neither grab field has a known shape, since then held state cannot be told.
        /// requireDynamic receives the authority flag, so clients may target kinematic copies for
        /// approach only.
        /// </summary>
        private static Rigidbody SafeCargo(Component c, bool requireDynamic, out string reason)
        {
            reason = "inactive";
            if (!Live(c)) return null;
            Component grab = Related(c, "PhysGrabObject", "physGrabObject");
            if (grab == null) { reason = "no grab API"; return null; }
            if (GameBridge.Bool(GameBridge.Read(grab, "dead"))) { reason = "destroyed"; return null; }
            object grabbed = GameBridge.Read(grab, "grabbed");
            object grabbing = GameBridge.Read(grab, "playerGrabbing");
            object grabbedLocal = GameBridge.Read(grab, "grabbedLocal");
            if (GameBridge.Bool(grabbed) || GameBridge.Bool(grabbedLocal) ||
                GameBridge.Bool(GameBridge.Read(grab, "grabbedByLocalPlayer")) ||
                (grabbing is ICollection holders && holders.Count > 0))
            {
                reason = "held";
                return null;
            }
            if (!(grabbed is bool) && !(grabbing is ICollection)) { reason = "unknown grab state"; return null; }
            // Tries the grab object's rb field, then the valuable's rb field, then Rigidbody
            // components on the grab object, the valuable and its parents, and finally the grab
            // object's children.
            Rigidbody body = GameBridge.Read(grab, "rb") as Rigidbody ??
                GameBridge.Read(c, "rb") as Rigidbody ??
                grab.GetComponent<Rigidbody>() ??
                c.GetComponent<Rigidbody>() ??
                c.GetComponentInParent<Rigidbody>() ??
                grab.GetComponentInChildren<Rigidbody>();
            if (body == null) { reason = "no rigidbody"; return null; }
            if (requireDynamic && body.isKinematic) { reason = "kinematic"; return null; }
            // Bodies heavier than 25 mass units are never carried.
            if (body.mass > 25f) { reason = "too heavy"; return null; }
            reason = "eligible";
            return body;
        }

        /// <summary>
        /// Besides returning the active extraction, this refreshes lootLevel and extractionComplete
        /// on every call, and StageAllowed, Roam and Update all read those. A current extraction is
        /// returned only when it is live, is not a shop, and the active flag is either true or
        /// unreadable.
        /// </summary>
        private Component FindExtraction()
        {
            object director = GameBridge.Read(GameBridge.Find("RoundDirector"), "instance");
            Type type = GameBridge.Find("ExtractionPoint");
            MethodInfo isLevel = Method(GameBridge.Find("SemiFunc"), "RunIsLevel");
            lootLevel = true;
            try
            {
                if (isLevel != null && isLevel.IsStatic && isLevel.Invoke(null, null) is bool level) lootLevel = level;
            }
            catch
            {
            }
            extractionComplete = GameBridge.Bool(GameBridge.Read(director, "allExtractionPointsCompleted"));
            if (extractionComplete) { ExtractionDetail = "all extractions complete"; return null; }
            if (!lootLevel) { ExtractionDetail = "not a loot level"; return null; }
            Component current = AsComponent(GameBridge.Read(director, "extractionPointCurrent"), type);
            if (Live(current) && !GameBridge.Bool(GameBridge.Read(current, "isShop")))
            {
                object activeFlag = GameBridge.Read(director, "extractionPointActive");
                if (!(activeFlag is bool active) || active)
                {
                    ExtractionDetail = "active extraction: " + current.gameObject.name;
                    return current;
                }
            }
            // The detail names the first missing piece: the director, then the extraction type,
            // then simply no active point.
            ExtractionDetail = director == null ? "RoundDirector unavailable" :
                type == null ? "ExtractionPoint API unavailable" : "no active extraction (activate red button)";
            return null;
        }

        private bool StageAllowed =>
            Autonomous && AutoLootRules.MayStage(StageWithoutExtraction, lootLevel, extractionComplete);

        /// <summary>
        /// Keeps the stage point until the owner moves 10 m away on the flat, then tries 8 points
        /// 2.2 m around the owner, 45° apart and starting at angle worker × 45°. For example,
        /// worker 1 tries 45° first and takes the first grounded, standable spot.
        /// </summary>
        private void UpdateStage(Transform owner)
        {
            if (stageSet && TaskNavigation.Flat(stagePoint - owner.position).magnitude < 10f) return;
            stageSet = false;
            for (int i = 0; i < 8; i++)
            {
                float angle = (i + worker) * Mathf.PI / 4f;
                Vector3 candidate = owner.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 2.2f;
                if (TaskNavigation.Ground(candidate, owner, out Vector3 ground) &&
                    TaskNavigation.Standable(ground, owner, null, 0.3f))
                {
                    stagePoint = ground;
                    stageSet = true;
                    return;
                }
            }
        }

        private bool Fighting => Mode == Ability.Attack || Mode == Ability.Defend || Mode == Ability.Chomp;

        /// <summary>
        /// Collect, Deliver and AutoLoot all use the cargo branch of Update.
        /// </summary>
        private bool Carrying => Mode == Ability.Collect || ToExtraction;

        /// <summary>
        /// Decides whether the bot in this slot receives goals from the ability; Ride assigns only
        /// slot 0, and Heal and Dance assign none.
        /// </summary>
        internal bool Assigned(MiniBot bot, int slot)
        {
            if (Mode == Ability.None || Mode == Ability.Heal || Mode == Ability.Dance) return false;
            return Mode != Ability.Ride || slot == 0;
        }

        /// <summary>
        /// Returns a speed multiplier that is below 1 only during free carry. cargoGap measures how
        /// far the cargo lags behind its carry point 0.85 m plus half its height above the lead
        /// bot, so AutoLootPace can slow the walk while the load catches up. Fragile loads are
        /// slowed further near the goal.
        /// </summary>
        internal float CarrySpeed(float remaining)
        {
            if (cargoPhase != CargoPhase.Carry || deliveryWaiting || recovering) return 1f;
            float cargoGap = Vector3.Distance(suspension.Center, workerPosition + Vector3.up * (CarryRules.LiftClearance + suspension.HalfHeight));
            float trafficSpeed = Autonomous
                ? AutoLootPace.CarrySpeed(Pace, remaining, cargoGap, suspension.HorizontalBlocked)
                : 1f;
            return suspension.Fragile
                ? FragileDropRules.ApproachSpeed(remaining, trafficSpeed)
                : trafficSpeed;
        }
        /// <summary>
        /// Detects that the suspension lost the body while the phase still says carrying, and frees
        /// the claim so the item can be found again.
        /// </summary>
        private void ClearLostCargo()
        {
            if (cargoPhase != CargoPhase.Idle && !suspension.Active)
            {
                ReleaseCargo();
                loot = null;
                cargo = null;
                scan = 0f;
                Status = "CARGO LOST - CLAIM RELEASED";
            }
        }

        /// <summary>
        /// Physics-step driver for the suspension. Carrying stops when the mode no longer carries,
        /// when the party no longer lists this worker as carrier and claim owner, or when
        /// CarryRules rejects the state: no authority, cargo gone, the valuable resolving to a
        /// different or held body, or a kinematic body. An autonomous host releases the item and
        /// searches again; any other case stops the ability.
        /// </summary>
        internal void FixedTick()
        {
            ClearLostCargo();
            if (!HoldingCargo) return;
            if (!Carrying || (Autonomous && (!party.OwnsCarrier(worker) ||
                 !party.OwnsClaim(cargo != null ? cargo.GetInstanceID() : 0, worker))) ||
                 !CarryRules.CanAct(
                    Authority(),
                    cargo != null,
                    SafeCargo(loot, true) == cargo,
                    cargo != null && !cargo.isKinematic))
            {
                if (Autonomous && Authority())
                {
                    // Recording the departure before release makes the lead bot step out of the
                    // dropped item's bounds before Update resumes.
                    RememberDeparture(cargo);
                    ReleaseCargo();
                    loot = null;
                    cargo = null;
                    scan = 0f;
                    Status = "ITEM UNAVAILABLE - FINDING ANOTHER";
                }
                else Stop("CARGO RELEASED - HELD, LOST, OR AUTHORITY CHANGED");
                return;
            }
            int speed = Autonomous ? Pace : 0;
            // The pace-based acceleration limit applies only to free carry; queueing, recovery,
            // stopping and other phases use a gentle 1.3. The pace-based lift limit applies only
            // to ordinary floor lifts, and shelf lifts stay at 0.85.
            bool freeCarry = cargoPhase == CargoPhase.Carry && !deliveryWaiting && !recovering && !stopRequested;
            float maxAcceleration = freeCarry ? AutoLootPace.ServoCarry(speed) : 1.3f;
            float maxLift = cargoPhase == CargoPhase.Lift && !elevatedPickup ? AutoLootPace.OrdinaryLift(speed) : 0.85f;
            suspension.Tick(maxAcceleration, maxLift);
        }

        /// <summary>
        /// While true, Update returns immediately, so TryDropExitStep must finish the exit and call
        /// ClearDeparture before the worker picks its next task.
        /// </summary>
        internal bool ExitingDrop => exitBody != null;

        internal void ClearDeparture()
        {
            exitBody = null;
            exitGoalValid = false;
            exitRetry = 0f;
            exitClearSince = -1f;
        }

        internal string TrafficState =>
            deliveryWaiting ? "QUEUED" :
            deliveryYielded ? "YIELDING" :
            HoldingCargo ? cargoPhase.ToString() : "FREE";
        internal bool WaitingForDelivery => deliveryWaiting;
        internal string CargoLabel => loot != null ? loot.gameObject.name : "none";

        /// <summary>
        /// Grounds the desired point and raises it to the cargo centre height, minus 7.5 cm (8.3 cm
        /// for fragile loads), so the target sits slightly below resting height. A recovery path
        /// also needs room to align. An autonomous worker must additionally reserve the spot with
        /// the party, with 12 cm extra radius for fragile loads. On failure point may hold the
        /// adjusted floor point.
        /// </summary>
        private bool DropFloor(Transform owner, Vector3 desired, out Vector3 point, bool recoveryPath = false)
        {
            point = desired;
            if (!TaskNavigation.Ground(desired, owner, out Vector3 floor)) return false;
            point = floor + Vector3.up * (suspension.BottomOffset - (suspension.Fragile ? 0.083f : 0.075f));
            if (suspension.CanPlaceAt(point) &&
                (!recoveryPath || suspension.CanAlignForDrop(point)))
            {
                return !Autonomous || party.ReserveDrop(
                    worker,
                    point,
                    suspension.Radius + (suspension.Fragile ? FragileDropRules.Clearance : 0f));
            }
            return false;
        }

        /// <summary>
        /// Tries the goal itself, then 8 points on a 0.85 m ring, and for fragile loads a second
        /// ring at 1.2 m. Points more than 1.3 m from a live extraction are skipped, so an
        /// extraction delivery stays on the pad. The start angle is worker × 45°; for example,
        /// worker 2 begins at 90°.
        /// </summary>
        private bool ExtractionDrop(Transform owner, Vector3 center, out Vector3 point)
        {
            if (DropFloor(owner, center, out point)) return true;
            int attempts = suspension.Fragile ? 2 : 1;
            for (int attempt = 0; attempt < attempts; attempt++)
                for (int i = 0; i < 8; i++)
                {
                    float angle = (i + worker) * Mathf.PI / 4f;
                    Vector3 candidate = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (attempt == 0 ? 0.85f : 1.2f);
                    if (Live(extraction) && TaskNavigation.Flat(candidate - extraction.transform.position).magnitude > 1.3f) continue;
                    if (DropFloor(owner, candidate, out point)) return true;
                }
            point = center;
            return false;
        }

        /// <summary>
        /// Finishes a set-down. A recovery set-down defers the body in the party for 30 s and marks
        /// the loot rejected for 25 s, so it is not picked straight back up. A normal autonomous
        /// placement counts as delivered only within 1.8 m flat and 2 m vertically of the
        /// extraction pinned at lift time; otherwise it counts as staged. Manual modes stop after
        /// one item.
        /// </summary>
        private void CompletePlacement()
        {
            Rigidbody placed = cargo;
            RememberDeparture(placed);
            if (Autonomous && recovering && claimedBody != 0) party.Defer(claimedBody, Time.unscaledTime + 30f);
            if (stopRequested)
            {
                Stop(Autonomous ? "AUTO LOOT STOPPED - ITEM SET DOWN" : "TASK STOPPED - ITEM SET DOWN");
                return;
            }
            if (!Autonomous)
            {
                Stop(recovering ? "VALUABLE SAFELY STAGED - RELEASED" : "VALUABLE DELIVERED - RELEASED");
                return;
            }
            if (!recovering && loot != null)
            {
                bool nearAssignedExtraction =
                    Live(destinationExtraction) && TaskNavigation.Flat(suspension.Center - destinationExtraction.transform.position).magnitude < 1.8f &&
                    Mathf.Abs(suspension.Center.y - destinationExtraction.transform.position.y) < 2f;
                if (nearAssignedExtraction) { delivered.Add(loot.GetInstanceID()); deliveredCount++; }
                else { staged.Add(loot.GetInstanceID()); stagedCount++; }
            }
            else if (loot != null) rejected[loot.GetInstanceID()] = Time.unscaledTime + 25f;
            // recovering must be read before ReleaseCargo, because ReleaseCargo clears it.
            bool placedSafely = recovering;
            ReleaseCargo();
            loot = null;
            cargo = null;
            approachValid = false;
            nextApproach = 0f;
            scan = Time.unscaledTime + (Pace == 0 ? 1f : 0.25f);
            roamSet = false;
            Status = placedSafely ? "SAFE SET-DOWN - RETRYING" : "AUTO LOOT: ITEM PLACED - SEARCHING";
        }

        /// <summary>
        /// Starts the post-release exit around this body; a null body leaves any current exit
        /// untouched.
        /// </summary>
        private void RememberDeparture(Rigidbody placed)
        {
            if (placed == null) return;
            exitBody = placed;
            exitGoalValid = false;
            exitRetry = 0f;
            exitClearSince = -1f;
        }

        /// <summary>
        /// Enters ClearDrop, holding the cargo still at its current centre while the lead bot steps
        /// out of the space the load will sweep on its way down. It also resets the settle,
        /// fragile-check and retreat timers, so calling it again restarts the whole set-down.
        /// </summary>
        private void StartLower(Vector3 target)
        {
            dropTarget = target;
            dropFloorY = target.y - suspension.BottomOffset;
            retreatHold = suspension.Center;
            retreatGoalValid = false;
            retreatRetry = 0f;
            retreatStart = Time.unscaledTime;
            settledSince = -1f;
            nextFragileClearance = 0f;
            fragileDropBlocked = false;
            cargoPhase = CargoPhase.ClearDrop;
            phaseTime = Time.unscaledTime;
            suspension.Target(retreatHold, false);
            Status = "STEPPING CLEAR BEFORE SET-DOWN";
        }

        /// <summary>
        /// Lowering starts only once the leader is outside both the cargo's current bounds and
        /// those bounds projected onto the drop target. After 8 s stuck it tries, in order, up to
        /// two nearby alternate drop points (sharing the lowerRetries budget with Lower), then a
        /// recovery drop up to 2.7 m from the leader, which gives up the delivery turn. Otherwise
        /// it holds and checks again after another 8 s.
        /// </summary>
        private void UpdateClearDrop(Transform owner, Vector3 leader)
        {
            if (cargo == null) return;
            suspension.Target(retreatHold, false);
            Bounds actual = CargoCarry.BoundsFor(cargo);
            Bounds projected = DropExit.Project(actual, suspension.Center, dropTarget);
            if (DropExit.ClearOf(leader, actual, projected))
            {
                cargoPhase = CargoPhase.Lower;
                phaseTime = Time.unscaledTime;
                settledSince = -1f;
                retreatGoalValid = false;
                suspension.Target(dropTarget, true);
                Status = suspension.Fragile ? "GENTLY PLACING FRAGILE ORB" : "SETTING DOWN VALUABLE";
                return;
            }
            Status = "STEPPING CLEAR BEFORE SET-DOWN";
            if (Time.unscaledTime - retreatStart > 8f)
            {
                retreatStart = Time.unscaledTime;
                if (lowerRetries < 2 && AlternateRetreatDrop(owner, dropTarget, out Vector3 alternate))
                {
                    lowerRetries++;
                    dropTarget = alternate;
                    dropFloorY = alternate.y - suspension.BottomOffset;
                    retreatGoalValid = false;
                    retreatRetry = 0f;
                    return;
                }
                if (TryRecoveryRetreat(owner, leader, actual, out Vector3 expanded))
                {
                    recovering = true;
                    party.ReleaseDelivery(worker);
                    deliveryWaiting = false;
                    StartLower(expanded);
                    // StartLower reset the hold to the current centre; this moves the hold
                    // sideways over the new spot at the same height, so the cargo slides clear
                    // before descending.
                    retreatHold = new Vector3(expanded.x, suspension.Center.y, expanded.z);
                    suspension.Target(retreatHold, false);
                    Status = "CLEAR EXIT BLOCKED - REPOSITIONING CARGO";
                }
                else Status = "NO CLEAR SET-DOWN EXIT - HOLDING";
            }
        }

        /// <summary>
        /// Steers the lead bot by writing bot.position directly with DropExit steps, and returns
        /// true while doing so. During ClearDrop it walks the bot out of the projected drop path.
        /// After a release it walks the bot out of the released body's bounds and requires 0.65 s
        /// of continuous clearance before ending. Goal searches are throttled to one per 0.45 s.
        /// </summary>
        internal bool TryDropExitStep(Transform owner, Transform bot, out bool moving)
        {
            moving = false;
            Vector3 botPosition = bot.position;
            if (cargoPhase == CargoPhase.ClearDrop && HoldingCargo && cargo != null)
            {
                Bounds carriedBody = CargoCarry.BoundsFor(cargo);
                Bounds carriedBar = DropExit.Project(carriedBody, suspension.Center, dropTarget);
                // Being clear only stops the stepping; the phase switch to Lower happens in
                // UpdateClearDrop.
                if (DropExit.ClearOf(botPosition, carriedBody, carriedBar)) return true;
                if (retreatGoalValid && !DropExit.ClearOf(retreatGoal, carriedBody, carriedBar))
                    retreatGoalValid = false;
                if (!retreatGoalValid && Time.unscaledTime >= retreatRetry)
                {
                    retreatGoalValid = DropExit.Find(
                        botPosition, carriedBody, carriedBar, owner,
                        cargo.transform, out retreatGoal);
                    retreatRetry = Time.unscaledTime + 0.45f;
                }
                if (retreatGoalValid)
                {
                    if (DropExit.Step(
                        botPosition, retreatGoal, owner,
                        cargo.transform, out Vector3 next))
                    {
                        bot.position = next;
                        moving = true;
                    }
                    else retreatGoalValid = false;
                }
                return true;
            }
            // A released body that is destroyed or deactivated ends the exit at once.
            if (exitBody == null || !exitBody.gameObject.activeInHierarchy)
            {
                ClearDeparture();
                return false;
            }
            Bounds body = CargoCarry.BoundsFor(exitBody);
            if (DropExit.Outside(botPosition, body))
            {
                if (exitClearSince < 0f) exitClearSince = Time.unscaledTime;
                if (Time.unscaledTime - exitClearSince >= 0.65f)
                {
                    ClearDeparture();
                    return false;
                }
                Status = "VERIFYING CLEAR OF VALUABLE";
                return true;
            }
            exitClearSince = -1f;
            Status = "CLEARING RELEASED VALUABLE";
            if (exitGoalValid && !DropExit.Outside(exitGoal, body)) exitGoalValid = false;
            if (!exitGoalValid && Time.unscaledTime >= exitRetry)
            {
                exitGoalValid = DropExit.Find(
                    botPosition, body, body, owner, exitBody.transform, out exitGoal);
                exitRetry = Time.unscaledTime + 0.45f;
            }
            if (exitGoalValid)
            {
                if (DropExit.Step(botPosition, exitGoal, owner, exitBody.transform, out Vector3 next))
                {
                    bot.position = next;
                    moving = true;
                }
                else exitGoalValid = false;
            }
            return true;
        }

        /// <summary>
        /// Tries 8 points on a 0.65 m ring at the remembered floor height. Unless recovering, each
        /// must stay within 1.3 m of the pinned extraction, so a retried delivery still lands on
        /// the pad.
        /// </summary>
        private bool AlternateRetreatDrop(Transform owner, Vector3 center, out Vector3 point)
        {
            for (int i = 0; i < 8; i++)
            {
                float angle = (i + worker) * Mathf.PI / 4f;
                Vector3 candidate = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.65f;
                candidate.y = dropFloorY;
                if (!recovering && Live(destinationExtraction) && TaskNavigation.Flat(candidate - destinationExtraction.transform.position).magnitude > 1.3f) continue;
                if (DropFloor(owner, candidate, out point)) return true;
            }
            point = center;
            return false;
        }

        /// <summary>
        /// Searches rings at 0.9, 1.8 and 2.7 m around the leader and keeps only points whose
        /// projected drop bounds leave the leader outside; recovery drops must also pass the
        /// alignment check.
        /// </summary>
        private bool TryRecoveryRetreat(Transform owner, Vector3 leader, Bounds actual, out Vector3 point)
        {
            for (int ring = 1; ring <= 3; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float angle = (i + worker) * Mathf.PI / 4f;
                    Vector3 candidate = leader + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (ring * 0.9f);
                    if (!DropExit.Outside(leader, DropExit.Project(actual, suspension.Center, candidate))) continue;
                    if (DropFloor(owner, candidate, out point, true)) return true;
                }
            point = leader;
            return false;
        }

        /// <summary>
        /// Searches 24 points on rings of 0.6, 1.2 and 1.8 m around the spot under the cargo,
        /// ignoring extraction limits.
        /// </summary>
        private bool RecoveryDrop(Transform owner, Vector3 center, out Vector3 point)
        {
            for (int ring = 1; ring <= 3; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float angle = (i + worker) * Mathf.PI / 4f;
                    Vector3 candidate = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (ring * 0.6f);
                    if (DropFloor(owner, candidate, out point, true)) return true;
                }
            point = center;
            return false;
        }

        /// <summary>
        /// Switches to a safe set-down near the current position. Without held cargo it just
        /// rejects the item. In ClearDrop the existing exit is kept and only marked as recovery. A
        /// recovery Lower already in progress is left alone. Otherwise the delivery turn and scout
        /// point are released, and a floor spot is searched at most every 0.7 s, first straight
        /// below the cargo and then on rings around it.
        /// </summary>
        private void Recover(Transform owner)
        {
            if (!HoldingCargo) { RejectCargo(); return; }
            if (cargoPhase == CargoPhase.ClearDrop) { recovering = true; return; }
            if (cargoPhase == CargoPhase.Lower && recovering) return;
            recovering = true;
            if (deliveryWaiting) party.ReleaseDelivery(worker);
            deliveryWaiting = false;
            party.ReleaseScout(worker);
            baySet = false;
            if (Time.unscaledTime < recoveryRetry) return;
            recoveryRetry = Time.unscaledTime + 0.7f;
            Vector3 desired = suspension.Center - Vector3.up * suspension.BottomOffset;
            if (!DropFloor(owner, desired, out Vector3 floor, true) && !RecoveryDrop(owner, desired, out floor))
            {
                Status = "NO SAFE SET-DOWN - HOLDING";
                // With no placeable floor, the suspension is told to hold the cargo where it is
                // until the next attempt.
                suspension.Target(suspension.Center, true);
                return;
            }
            StartLower(floor);
            Status = "SAFE SET-DOWN - CLEARING SPACE";
        }

        /// <summary>
        /// Reports the carrier's cargo position to the party. The progress time is renewed only
        /// after the bot or cargo moves 0.25 m or the phase changes, so the stall checks measure
        /// real movement rather than jitter.
        /// </summary>
        private void TrackTraffic(Vector3 leader)
        {
            if (!Autonomous || !HoldingCargo) return;
            party.UpdateCarrier(worker, suspension.Center);
            if (!trafficSampleSet || Vector3.Distance(trafficBot, leader) > 0.25f ||
                Vector3.Distance(trafficCargo, suspension.Center) > 0.25f ||
                trafficPhase != cargoPhase)
            {
                trafficSampleSet = true;
                trafficBot = leader;
                trafficCargo = suspension.Center;
                trafficPhase = cargoPhase;
                trafficProgressAt = Time.unscaledTime;
                party.TouchDelivery(worker, trafficProgressAt);
            }
        }

        /// <summary>
        /// Gives a fragile load 28 s of lowering before it can yield. When the party reports this
        /// delivery stalled, it gives up the turn and switches to recovery. It returns true only
        /// when Recover took over; during ClearDrop or Lower it returns false so the set-down keeps
        /// running as a recovery.
        /// </summary>
        private bool YieldStalledDelivery(Transform owner)
        {
            if (!Autonomous || !HoldingCargo) return false;
            if (suspension.Fragile && cargoPhase == CargoPhase.Lower &&
                Time.unscaledTime - phaseTime < FragileDropRules.Timeout) return false;
            if (!party.DeliveryStalled(worker, Time.unscaledTime)) return false;
            party.ReleaseDelivery(worker);
            party.ReleaseScout(worker);
            deliveryYielded = true;
            deliveryWaiting = false;
            baySet = false;
            recovering = true;
            Status = "DELIVERY STALLED - YIELDING TURN";
            if (cargoPhase != CargoPhase.ClearDrop && cargoPhase != CargoPhase.Lower)
            {
                Recover(owner);
                return true;
            }
            // A committed set-down may keep momentum, but it remains recovery.
            return false;
        }

        /// <summary>
        /// Looks for a place to wait out another worker's delivery: 12 points 3.5 m from the
        /// destination, 30° apart, starting at an offset of 60° per worker. A point must be within
        /// 0.65 m of the leader's height, standable with the carry clearance, reachable in a
        /// straight clear line, and not scouted by another worker. The nearest such point wins;
        /// false when none passed.
        /// </summary>
        private bool FindWaitingBay(
            Transform owner, Vector3 leader, Vector3 dest, out Vector3 bay)
        {
            bay = leader;
            float best = float.PositiveInfinity;
            for (int ring = 0; ring < 12; ring++)
            {
                float angle = (ring + worker * 2) * Mathf.PI / 6f;
                Vector3 candidate = dest +
                    new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 3.5f;
                candidate.y = leader.y;
                if (!TaskNavigation.Ground(candidate, owner, out Vector3 ground)) continue;
                if (Mathf.Abs(ground.y - leader.y) > 0.65f) continue;
                if (!TaskNavigation.Standable(ground, owner, CarryObject, CarryClearance)) continue;
                if (!TaskNavigation.Segment(leader, ground, owner, CarryObject,
                        CarryClearance, true)) continue;
                if (!party.ScoutAvailable(ground, worker)) continue;
                float distance = Vector3.Distance(leader, ground);
                if (distance >= best) continue;
                best = distance;
                bay = ground;
            }
            return !float.IsInfinity(best);
        }

        /// <summary>
        /// Chooses a scouting goal for the lead bot while there is no cargo. A current roam point
        /// is kept while the bot makes progress: each 0.65 m moved extends the deadline by 10 s, or
        /// 35 s map-wide. Arriving within 0.6 m marks the survey cell visited, and a timeout marks
        /// it blocked. Map-wide mode asks the survey for a cell, retrying every 5 s, and waits
        /// rather than roaming locally while the survey still has points.
        /// </summary>
        private bool Roam(Transform owner, Vector3 leader, out Vector3 point)
        {
            point = leader;
            if (extractionComplete || !lootLevel) return false;
            if (roamSet)
            {
                if (Vector3.Distance(roamPoint, leader) < 0.6f)
                {
                    if (MapWide) survey.Reached(roamPoint);
                    roamSet = false;
                    party.ReleaseScout(worker);
                }
                else
                {
                    if (Vector3.Distance(leader, roamProgressPosition) > 0.65f)
                    {
                        roamProgressPosition = leader;
                        roamUntil = Time.unscaledTime + (MapWide ? 35f : 10f);
                    }
                    if (Time.unscaledTime < roamUntil) { point = roamPoint; return true; }
                    if (MapWide) survey.Blocked(roamPoint);
                    party.ReleaseScout(worker);
                }
            }
            if (MapWide && Time.unscaledTime >= mapScoutRetry)
            {
                if (survey.Pick(leader, owner, out Vector3 mapPoint,
                    p => party.ScoutAvailable(p, worker)))
                {
                    roamPoint = mapPoint;
                    party.Scout(worker, mapPoint);
                    roamProgressPosition = leader;
                    roamUntil = Time.unscaledTime + 35f;
                    roamSet = true;
                    point = mapPoint;
                    return true;
                }
                mapScoutRetry = Time.unscaledTime + 5f;
            }
            if (MapWide && survey.HasMapPoints)
            {
                roamSet = false;
                Status = "MAP SURVEY: WAITING FOR AVAILABLE VALUABLES";
                return false;
            }
            roamSet = false;
            Vector3 best = leader;
            float bestScore = float.PositiveInfinity;
            // Local fallback over 16 sectors: indices 0–7 lie 3 m away and 8–15 lie 6 m away, 45°
            // apart, starting at roamIndex. The score is the sector's order plus 20 when the
            // straight path is blocked, so the earliest clear sector wins. For example, roamIndex
            // 3 tries sector 3 first (135°, 3 m), and sector 11 is 135° at 6 m.
            for (int offset = 0; offset < 16; offset++)
            {
                int sectorIndex = (roamIndex + offset) % 16;
                float angle = sectorIndex % 8 * Mathf.PI / 4f;
                float radius = sectorIndex < 8 ? 3f : 6f;
                Vector3 candidate = leader + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                // Outside map-wide mode, scouting stays within 30 m of the owner.
                if (!MapWide && Vector3.Distance(candidate, owner.position) > 30f) continue;
                if (!TaskNavigation.Ground(candidate, owner, out Vector3 ground)) continue;
                if (!TaskNavigation.Standable(ground, owner, null, 0.18f)) continue;
                if (Mathf.Abs(ground.y - leader.y) > 1.2f) continue;
                if (!party.ScoutAvailable(ground, worker)) continue;
                float score = offset + (TaskNavigation.Segment(
                    leader, ground, owner, null, 0.18f, true) ? 0f : 20f);
                if (score >= bestScore) continue;
                best = ground;
                bestScore = score;
            }
            // Advancing by 3 each call spreads successive searches around the circle.
            roamIndex = (roamIndex + 3) % 16;
            if (float.IsInfinity(bestScore))
            {
                Status = "AUTO LOOT: NO WALKABLE SCOUT POINT";
                return false;
            }
            roamPoint = best;
            party.Scout(worker, best);
            roamProgressPosition = leader;
            roamUntil = Time.unscaledTime + 10f;
            roamSet = true;
            point = best;
            return true;
        }

        /// <summary>
        /// Per-frame driver. It rescans on a timer, then handles the one-shot heal, combat, the
        /// cargo state machine, and status for the remaining modes, in that order. Each cargo step
        /// returns after acting, so at most one phase runs per call.
        /// </summary>
        internal void Update(Transform owner, IList<MiniBot> bots, bool workerJumping = false, Func<int, bool> isJumping = null)
        {
            ClearLostCargo();
            if (Mode == Ability.None || owner == null || bots.Count == 0 || ExitingDrop) return;
            if (!anchorSet) { searchAnchor = owner.position; anchorSet = true; }
            // bots[0] is the lead bot that carries and approaches; the other bots only follow
            // offsets around it.
            workerPosition = bots[0].Root.transform.position;
            // MapWide searches are independent pickups, so a completed delivery
            // should immediately hunt for the next item. Human carries retain
            // the original calm cadence.
            float rescanDelay = MapWide && !HoldingCargo && loot == null
                ? AutoLootPace.SearchDelay(Pace) + worker * 0.04f
                : 0.55f;
            // Besides refreshing targets, this is the only place authority is refreshed, so the
            // cached flag can lag by up to one rescan delay; the lift and hit paths re-check
            // Authority() directly.
            if (Time.unscaledTime >= scan)
            {
                scan = Time.unscaledTime + rescanDelay;
                authority = Authority();
                if (Fighting) ScanCombat(owner, bots);
                if (Mode == Ability.Hide) ScanEnemy(owner.position, EnemyCombatRules.SearchRange);
                if (Carrying)
                {
                    if (ToExtraction) extraction = FindExtraction();
                    if (Autonomous && !Live(extraction) && !HoldingCargo) UpdateStage(owner);
                    // A still-eligible current target suppresses rescans unless the rules allow
                    // them, so the worker does not keep switching items.
                    if (AutoLootRules.MayScan(Autonomous, lootLevel, extractionComplete,
                        HoldingCargo, SafeCargo(loot, authority) != null))
                        ScanCargo(bots[0].Root.transform.position);
                }
            }

            // Heal is one-shot and every path ends in Stop. It restores up to 15 HP: 80/100 heals
            // 15 and 95/100 heals 5. healReady survives Stop, so the 30 s cooldown holds across
            // restarts.
            if (Mode == Ability.Heal)
            {
                if (!authority) { Stop("HEAL: HOST OR SOLO REQUIRED"); return; }
                if (Time.unscaledTime < healReady) { Stop("HEAL COOLDOWN"); return; }
                Component avatar = GameBridge.Read(GameBridge.Find("PlayerAvatar"), "instance") as Component;
                Component health = GameBridge.Read(avatar, "playerHealth") as Component;
                MethodInfo heal = Method(health?.GetType(), "HealOther", new[] { typeof(int), typeof(bool) });
                if (!Live(avatar) || health == null || heal == null || !(GameBridge.Read(health, "health") is int current) || !(GameBridge.Read(health, "maxHealth") is int maximum) || current <= 0) { Stop("HEAL API UNAVAILABLE"); return; }
                int amount = Math.Min(15, maximum - current);
                if (amount <= 0) { Stop("HEALTH FULL"); return; }
                healReady = Time.unscaledTime + 30;
                heal.Invoke(health, new object[] { amount, true });
                Stop("HEALED " + amount.ToString());
                return;
            }
            if (Fighting) { Fight(owner, bots, isJumping); return; }
            if (Carrying)
            {
                // Manual carries time out after 120 s of scaled time; a held load is set down
                // instead of dropped.
                if (!Autonomous && Time.time - start > CarryRules.MaxTime && !stopRequested) { if (HoldingCargo) RequestSetDown(); else { Stop("TASK TIMED OUT"); return; } }
                if (Autonomous && !Authority()) { Stop("AUTO LOOT: HOST AUTHORITY LOST"); return; }
                if (stopRequested && !HoldingCargo) { Stop(Autonomous ? "AUTO LOOT STOPPED" : "TASK STOPPED"); return; }
                // With no loot level, or all extractions done, an autonomous worker without cargo
                // frees its claims and idles.
                if (Autonomous && !HoldingCargo && (!lootLevel || extractionComplete))
                {
                    pickupWaiting = false;
                    party.Release(worker);
                    loot = null;
                    cargo = null;
                    Status = extractionComplete ? "AUTO LOOT: EXTRACTIONS COMPLETE" : "AUTO LOOT: WAITING FOR LOOT LEVEL";
                    return;
                }
                // Without a live extraction, an idle worker may only continue when staging is
                // allowed and a stage point exists.
                if (Autonomous && !HoldingCargo && !Live(extraction) && (!StageAllowed || !stageSet))
                {
                    pickupWaiting = false;
                    party.Release(worker);
                    loot = null;
                    cargo = null;
                    Status = "AUTO LOOT: SCOUTING - ACTIVATE EXTRACTION";
                    return;
                }
                // A null result means the target vanished, is held by someone, or became
                // ineligible; any held load is released and the bot steps clear.
                Rigidbody body = SafeCargo(loot, authority);
                if (body == null)
                {
                    if (HoldingCargo) { RememberDeparture(cargo); ReleaseCargo(); }
                    pickupWaiting = false;
                    party.Release(worker);
                    cargo = null;
                    loot = null;
                    Status = Autonomous ? "AUTO LOOT: SEARCHING (" + ScanDetail.Split(new[] { " (" }, StringSplitOptions.None)[0] + ")" : "NO UNHELD LIGHT VALUABLE - SEARCHING";
                    return;
                }
                // If the valuable now resolves to a different body, the old hold is dropped before
                // the new body is adopted.
                if (HoldingCargo && body != cargo) ReleaseCargo();
                // A failed claim means another worker owns the item, so it is rejected and
                // deferred.
                if (Autonomous && !party.Claim(body.GetInstanceID(), worker)) { RejectCargo(); return; }
                cargo = body;
                claimedBody = body.GetInstanceID();
                // Manual tasks refuse items more than 45 m from where the mode started.
                if (!Autonomous && !stopRequested && Vector3.Distance(cargo.position, searchAnchor) > 45f)
                {
                    if (HoldingCargo) RequestSetDown();
                    else { Stop("VALUABLE TOO FAR"); return; }
                }
                if (HoldingCargo)
                {
                    TrackTraffic(bots[0].Root.transform.position);
                    if (YieldStalledDelivery(owner)) return;
                }

                // Set-down in progress. A stop or a change of active extraction turns it into a
                // recovery, so CompletePlacement will not count it as delivered.
                if (cargoPhase == CargoPhase.ClearDrop && HoldingCargo)
                {
                    if (stopRequested || (destinationExtraction != null && destinationExtraction != extraction)) recovering = true;
                    UpdateClearDrop(owner, bots[0].Root.transform.position);
                    return;
                }
                // Pins the destination extraction the first time a load is held while an
                // extraction is live.
                if (Autonomous && HoldingCargo && Live(extraction) &&
                    destinationExtraction == null && cargoPhase != CargoPhase.Lower && !recovering)
                {
                    destinationExtraction = extraction;
                    deliveryGoalSet = false;
                }
                // Fires when the extraction disappears and staging is not allowed, or when the
                // active extraction changed mid-carry. A held load is sent into recovery, and
                // processing continues only when the cargo is already in Lower, so an ongoing
                // set-down keeps running below.
                if (ToExtraction && ((!Live(extraction) && !StageAllowed) || (HoldingCargo && destinationExtraction != null && destinationExtraction != extraction)))
                {
                    if (HoldingCargo)
                    {
                        if (!Autonomous) RequestSetDown();
                        Recover(owner);
                        if (cargoPhase != CargoPhase.Lower) return;
                    }
                    else
                    {
                        ReleaseCargo();
                        Status = "WAITING FOR ACTIVE EXTRACTION";
                        return;
                    }
                }
                Vector3 goal = CargoDestination(owner);
                Vector3 focus = bots[0].Root.transform.position;
                workerPosition = focus;
                // Pickup stage: walk to an approach point, confirm reach, wait for a lift slot,
                // then begin the lift.
                if (!HoldingCargo)
                {
                    pickupWaiting = false;
                    float workerCargo = Vector3.Distance(focus, cargo.position);
                    // Progress means the cargo moved 0.55 m, the bot got 0.6 m closer than its
                    // best, or, map-wide, the bot moved 0.8 m; without any of these for the rules'
                    // timeout, the item is rejected.
                    if (Vector3.Distance(cargo.position, lastCargoPosition) > 0.55f || workerCargo < bestWorkerDistance - 0.6f || (MapWide && Vector3.Distance(focus, lastWorkerProgress) > 0.8f))
                    {
                        progressTime = Time.unscaledTime;
                        lastCargoPosition = cargo.position;
                        bestWorkerDistance = Mathf.Min(bestWorkerDistance, workerCargo);
                        lastWorkerProgress = focus;
                    }
                    if (workerJumping) { party.CancelLift(worker); Status = "JUMPING - RESUMING TASK"; return; }
                    if (Time.unscaledTime - progressTime > AutoLootRules.ApproachTimeout(MapWide))
                    {
                        RejectCargo();
                        return;
                    }
                    if (!Approach(owner, focus, out Vector3 approach))
                    {
                        party.CancelLift(worker);
                        Status = "NO CLEAR APPROACH: " + loot.gameObject.name;
                        return;
                    }
                    Bounds pickupBounds = CargoCarry.BoundsFor(cargo);
                    // Shelf pickups need the bot within 0.32 m of the approach point; floor
                    // pickups accept 1.1 m.
                    bool elevatedPickupGoal = ElevatedRules.IsElevated(pickupBounds.min.y, focus.y);
                    bool reached = Vector3.Distance(focus, approach) <= (elevatedPickupGoal ? 0.32f : 1.1f) &&
                        ElevatedLoot.Reach(owner, focus, cargo, pickupBounds);
                    // Standing on the spot without reach marks it failed, and Approach then skips
                    // spots within 0.45 m of it.
                    if (!reached && Vector3.Distance(focus, approach) < 0.3f)
                    {
                        failedPickupSpots.Add(approach);
                        approachValid = false;
                        nextApproach = 0f;
                        pickupPlanUntil = 0f;
                        party.CancelLift(worker);
                        Status = "REACH OBSTRUCTED - TRYING ANOTHER SIDE";
                        return;
                    }
                    if (Vector3.Distance(focus, approach) > (elevatedPickupGoal ? 0.32f : 1.1f) || !reached)
                    {
                        party.CancelLift(worker);
                        Status = "APPROACHING " + loot.gameObject.name + (MapWide ? " (" + workerCargo.ToString("0") + "m)" : "");
                        return;
                    }
                    // Clients can walk up to an item, but only the host lifts.
                    if (!authority || !Authority()) { Status = "AT VALUABLE - HOST NEEDED TO PICK UP"; return; }
                    if (Autonomous && !party.OwnsClaim(body.GetInstanceID(), worker))
                    {
                        RejectCargo();
                        return;
                    }
                    Vector3 shelfLift = Vector3.zero, shelfPull = Vector3.zero, shelfCarry = Vector3.zero;
                    if (elevatedPickupGoal && !ElevatedPlan(owner, focus, cargo,
                        out shelfLift, out shelfPull, out shelfCarry))
                    {
                        failedPickupSpots.Add(approach);
                        pickupPlanUntil = 0f;
                        approachValid = false;
                        nextApproach = 0f;
                        party.CancelLift(worker);
                        Status = "SHELF PATH BLOCKED - TRYING ANOTHER SIDE";
                        return;
                    }
                    // Waiting for a lift slot renews progressTime, so queueing does not count as a
                    // failed approach.
                    if (Autonomous && !party.TryLift(worker, cargo.worldCenterOfMass, ConcurrentCarriers))
                    {
                        pickupWaiting = true;
                        progressTime = Time.unscaledTime;
                        Status = "WAITING FOR TRANSPORT SLOT";
                        return;
                    }
                    if (!suspension.Begin(cargo, loot.gameObject.name)) { Status = "VALUABLE TOO LARGE TO CARRY"; RejectCargo(); return; }
                    elevatedPickup = elevatedPickupGoal;
                    if (elevatedPickup)
                    {
                        liftTarget = shelfLift;
                        elevatedPull = shelfPull;
                        elevatedCarry = shelfCarry;
                    }
                    else
                    {
                        // A floor lift rises at least 0.25 m and at least to carry height above
                        // the supporting floor. For example, with centre y 1.0, floor 0.6 and half
                        // height 0.2 the target is max(1.25, 1.65) = 1.65.
                        if (!TaskNavigation.Ground(cargo.worldCenterOfMass -
                            Vector3.up * suspension.BottomOffset, owner, out Vector3 supportFloor))
                        {
                            RejectCargo();
                            return;
                        }
                        liftTarget = cargo.worldCenterOfMass;
                        liftTarget.y = Mathf.Max(
                            liftTarget.y + 0.25f,
                            supportFloor.y + CarryRules.LiftClearance + suspension.HalfHeight);
                    }
                    // A fresh carry clears all delivery-traffic state left from the previous item.
                    destinationExtraction = extraction;
                    deliveryGoalSet = false;
                    deliveryWaiting = false;
                    baySet = trafficSampleSet = deliveryYielded = false;
                    bayRetry = 0f;
                    claimedBody = cargo.GetInstanceID();
                    suspension.Target(liftTarget, false);
                    cargoPhase = CargoPhase.Lift;
                    phaseTime = carryProgress = Time.unscaledTime;
                    lastCarryCenter = cargo.worldCenterOfMass;
                    Status = elevatedPickup ? "LIFTING ELEVATED VALUABLE" : "PICKING UP VALUABLE";
                    return;
                }
                // Holding branch: every phase below needs authority, and losing it releases the
                // load.
                if (!Authority()) { ReleaseCargo(); Status = "HOST AUTHORITY LOST - CARGO RELEASED"; return; }
                if (Autonomous) party.UpdateCarrier(worker, suspension.Center);
                // carryProgress moves forward whenever the cargo centre travels 0.25 m; the stall
                // timeouts below measure from it.
                if (Vector3.Distance(suspension.Center, lastCarryCenter) > 0.25f) { carryProgress = Time.unscaledTime; lastCarryCenter = suspension.Center; }
                // Stop and recovery re-run Recover each frame until the set-down reaches Lower.
                if (stopRequested || recovering)
                {
                    if (cargoPhase != CargoPhase.Lower)
                    {
                        Recover(owner);
                        return;
                    }
                }
                // The delivery owner gets one route retry after 10 s without progress, by
                // recomputing the cached destination.
                if (Autonomous && cargoPhase == CargoPhase.Carry && !deliveryWaiting &&
                    party.DeliveryOwner == worker && routeGoalRetries < 1 &&
                    Time.unscaledTime - carryProgress > 10f)
                {
                    routeGoalRetries++;
                    deliveryGoalSet = false;
                    carryProgress = Time.unscaledTime;
                    goal = CargoDestination(owner);
                }
                // Any phase except Lower that makes no progress for 15 s (35 s map-wide) ends the
                // carry: autonomous workers recover and manual ones request a set-down.
                if (cargoPhase != CargoPhase.Lower &&
                    Time.unscaledTime - carryProgress > (MapWide ? 35f : 15f))
                {
                    if (Autonomous) { Recover(owner); return; }
                    RequestSetDown();
                    return;
                }
                // A lift has 7 s to reach its target height or shelf waypoint; shelf lifts
                // continue to the pull stage and floor lifts go straight to Carry.
                if (cargoPhase == CargoPhase.Lift)
                {
                    suspension.Target(liftTarget, false);
                    if (elevatedPickup
                        ? ElevatedRules.AtWaypoint(
                            Vector3.Distance(suspension.Center, liftTarget), suspension.Speed)
                        : CarryRules.Lifted(suspension.Center.y, liftTarget.y, 0.13f))
                    {
                        cargoPhase = elevatedPickup ? CargoPhase.PullElevated : CargoPhase.Carry;
                        phaseTime = Time.unscaledTime;
                        carryProgress = Time.unscaledTime;
                        Status = "VALUABLE PICKED UP";
                    }
                    else if (Time.unscaledTime - phaseTime > 7f)
                    {
                        if (Autonomous) { Recover(owner); return; }
                        RequestSetDown();
                    }
                    else Status = suspension.Blocked
                        ? "LIFT BLOCKED - RETRYING"
                        : elevatedPickup ? "LIFTING ELEVATED VALUABLE" : "LIFTING VALUABLE";
                    return;
                }
                // Shelf extraction moves the load through the pull and then the align waypoint,
                // with a 10 s limit for each.
                if (cargoPhase == CargoPhase.PullElevated ||
                    cargoPhase == CargoPhase.AlignElevated)
                {
                    bool pulling = cargoPhase == CargoPhase.PullElevated;
                    Vector3 stage = pulling ? elevatedPull : elevatedCarry;
                    suspension.Target(stage, false);
                    Status = pulling
                        ? "PULLING VALUABLE CLEAR OF SHELF"
                        : "ALIGNING VALUABLE FOR TRANSPORT";
                    if (ElevatedRules.AtWaypoint(
                        Vector3.Distance(suspension.Center, stage), suspension.Speed))
                    {
                        cargoPhase = pulling ? CargoPhase.AlignElevated : CargoPhase.Carry;
                        phaseTime = carryProgress = Time.unscaledTime;
                    }
                    else if (Time.unscaledTime - phaseTime > 10f)
                    {
                        if (Autonomous) { Recover(owner); return; }
                        RequestSetDown();
                    }
                    return;
                }
                if (cargoPhase == CargoPhase.Carry)
                {
                    // The cargo rides 0.85 m plus its half height above the lead bot; the lag from
                    // that point decides stalls and whether arrival counts.
                    Vector3 target = focus + Vector3.up * (CarryRules.LiftClearance + suspension.HalfHeight);
                    suspension.Target(target, false);
                    float cargoAssignmentError = Vector3.Distance(suspension.Center, target);
                    if (Autonomous)
                    {
                        float distance = TaskNavigation.Flat(focus - goal).magnitude;
                        bool ownsDelivery = party.DeliveryOwner == worker;
                        // A yielded carrier does not reclaim the delivery turn.
                        if (!deliveryYielded && Live(extraction) &&
                            (deliveryWaiting || (distance < 2.8f && Mathf.Abs(focus.y - goal.y) < 2.5f)))
                        {
                            // Denied workers queue, look for a bay once per second, and hold their
                            // progress clock. They give up after 10 s of waiting, or after 4 s
                            // with other carriers crowding within 2.6 m, and then set the load
                            // down in recovery.
                            if (!party.TryDelivery(worker, Time.unscaledTime))
                            {
                                deliveryWaiting = true;
                                if (deliveryWaitSince < 0f)
                                {
                                    deliveryWaitSince = Time.unscaledTime;
                                    baySet = false;
                                    bayRetry = 0f;
                                }
                                if (!baySet && Time.unscaledTime >= bayRetry)
                                {
                                    baySet = FindWaitingBay(owner, focus, goal, out bayGoal);
                                    if (baySet) party.Scout(worker, bayGoal);
                                    bayRetry = Time.unscaledTime + 1f;
                                }
                                carryProgress = Time.unscaledTime;
                                Status = baySet ? "YIELDING TO DELIVERY BAY" : "WAITING FOR DELIVERY TURN";
                                if (party.ShouldYield(worker, suspension.Center, 2.6f))
                                {
                                    if (crowdBlockedSince < 0f) crowdBlockedSince = Time.unscaledTime;
                                }
                                else crowdBlockedSince = -1f;
                                if (Time.unscaledTime - deliveryWaitSince > 10f ||
                                    (crowdBlockedSince >= 0f && Time.unscaledTime - crowdBlockedSince > 4f))
                                {
                                    party.ReleaseDelivery(worker);
                                    deliveryWaiting = false;
                                    deliveryYielded = true;
                                    baySet = false;
                                    Recover(owner);
                                }
                                return;
                            }
                        }
                        // Without a live extraction, a staging carry holds no delivery turn.
                        if (!Live(extraction)) party.ReleaseDelivery(worker);
                        deliveryWaiting = false;
                        deliveryWaitSince = -1f;
                        if (baySet) party.ReleaseScout(worker);
                        baySet = false;
                        // Gaining the turn this frame drops the cached goal so a fresh drop-side
                        // point is chosen.
                        if (!ownsDelivery && party.DeliveryOwner == worker)
                        {
                            deliveryGoalSet = false;
                            goal = CargoDestination(owner);
                        }
                        // A blocked carry with other carriers within 3.5 m gives up after 4 s;
                        // crowdBlockedSince is shared with the queue check above.
                        if ((suspension.Blocked || Time.unscaledTime < blockedUntil)
                            && party.ShouldYield(worker, suspension.Center, 3.5f))
                        {
                            if (crowdBlockedSince < 0f)
                                crowdBlockedSince = Time.unscaledTime;
                            if (Time.unscaledTime - crowdBlockedSince > 4f)
                            {
                                // A crowded route is not held indefinitely;
                                // set the load down safely instead.
                                Recover(owner);
                                return;
                            }
                        }
                        else crowdBlockedSince = -1f;
                    }
                    // A stall of 9 s in the traffic sample, combined with blocking or a cargo lag
                    // above 1.15 m, triggers a safe recovery and gives up the delivery turn.
                    if (Autonomous && trafficSampleSet &&
                        Time.unscaledTime - trafficProgressAt > 9f &&
                        (suspension.Blocked || cargoAssignmentError > 1.15f ||
                         Time.unscaledTime < blockedUntil))
                    {
                        party.ReleaseDelivery(worker);
                        deliveryYielded = true;
                        Recover(owner);
                        Status = "CARGO STALLED - SAFE RECOVERY";
                        return;
                    }
                    // Arrival needs the bot within 0.85 m flat of an extraction goal (1.3 m
                    // otherwise), within 1.8 m vertically, and the cargo lag under 0.85 m.
                    if (TaskNavigation.Flat(focus - goal).magnitude < (ToExtraction && Live(extraction) ? 0.85f : 1.3f) &&
                        Mathf.Abs(focus.y - goal.y) < 1.8f && cargoAssignmentError < 0.85f)
                    {
                        if (Time.unscaledTime < nextPlacementRetry) { return; }
                        // && binds tighter than ||: extraction deliveries and any autonomous
                        // placement use the ring search around the goal, while manual carries to
                        // the owner drop below the lead bot.
                        bool placementFound = ToExtraction && Live(extraction) || Autonomous
                            ? ExtractionDrop(owner, goal, out dropTarget)
                            : DropFloor(owner, focus, out dropTarget);
                        if (!placementFound)
                        {
                            // Placement attempts repeat every 0.6 s; after 8 s without carry
                            // progress an autonomous worker recovers instead.
                            nextPlacementRetry = Time.unscaledTime + 0.6f;
                            Status = "NO SAFE DROP LOCATION";
                            if (Autonomous && Time.unscaledTime - carryProgress > 8f)
                                Recover(owner);
                        }
                        else StartLower(dropTarget);
                    }
                    else Status = suspension.Blocked
                        ? "CARRY BLOCKED - WAITING FOR CLEARANCE"
                        : ToExtraction && Live(extraction) ? "CARRYING TO EXTRACTION" : Autonomous ? "STAGING VALUABLE NEAR OWNER" : "CARRYING TO OWNER";
                    return;
                }
                // Lowering restarts the clear-exit step if the lead bot has wandered back into the
                // drop path.
                if (cargoPhase == CargoPhase.Lower)
                {
                    Bounds loweredActual = CargoCarry.BoundsFor(cargo);
                    if (!DropExit.ClearOf(
                        focus,
                        loweredActual,
                        DropExit.Project(loweredActual, suspension.Center, dropTarget)))
                    {
                        StartLower(dropTarget);
                        return;
                    }
                    // Re-pins the target to the remembered floor, in case an earlier step changed
                    // its height.
                    dropTarget.y = dropFloorY + suspension.BottomOffset;
                    // Every 0.4 s a fragile drop checks its space; when blocked it holds in place
                    // and tries up to two alternates, sharing the retry budget with ClearDrop.
                    if (suspension.Fragile && Time.unscaledTime >= nextFragileClearance)
                    {
                        nextFragileClearance = Time.unscaledTime + 0.4f;
                        fragileDropBlocked = !suspension.CanPlaceAt(dropTarget);
                        if (fragileDropBlocked && lowerRetries < 2 &&
                            AlternateRetreatDrop(owner, dropTarget, out Vector3 alternate))
                        {
                            lowerRetries++;
                            StartLower(alternate);
                            return;
                        }
                    }
                    suspension.Target(fragileDropBlocked ? suspension.Center : dropTarget, true);
                    // The load must rest on support for 0.3 s (0.65 s when fragile) before it is
                    // released.
                    if (!fragileDropBlocked && suspension.OnSupport(dropTarget))
                    {
                        if (settledSince < 0f) settledSince = Time.unscaledTime;
                        if (Time.unscaledTime - settledSince >= (suspension.Fragile ? FragileDropRules.Dwell : 0.3f))
                        {
                            CompletePlacement();
                            return;
                        }
                    }
                    else settledSince = -1f;
                    // After 12 s (28 s fragile) it tries another extraction spot. Failing that, a
                    // non-fragile load already resting on something is accepted as a recovery
                    // set-down. Otherwise recovering is cleared so that Recover, which skips a
                    // recovery Lower, plans a new set-down.
                    if (Time.unscaledTime - phaseTime > (suspension.Fragile ? FragileDropRules.Timeout : 12f))
                    {
                        if (!recovering && Autonomous && lowerRetries < 2 && ExtractionDrop(owner, CargoDestination(owner), out Vector3 alternate))
                        { lowerRetries++; StartLower(alternate); }
                        else if (Autonomous || stopRequested)
                        {
                            if (!suspension.Fragile && suspension.OnSupport(suspension.Center))
                            {
                                recovering = true;
                                CompletePlacement();
                                return;
                            }
                            recovering = false;
                            Recover(owner);
                        }
                        Status = "SET-DOWN BLOCKED - HOLDING SAFELY";
                    }
                    else Status = fragileDropBlocked ? "FRAGILE DROP SPACE BLOCKED - HOLDING" : suspension.Fragile ? "GENTLY PLACING FRAGILE ORB" : "SETTING DOWN VALUABLE";
                    return;
                }
            }
            if (Mode == Ability.Patrol) Status = "PATROLLING";
            if (Mode == Ability.Hide) Status = Damageable(enemy) ? "RETREATING" : "NO ENEMY - HOLDING";
            // Dance ends after 8 s of scaled time.
            if (Mode == Ability.Dance && Time.time - start > 8f) Stop("DANCE COMPLETE");
            if (Time.unscaledTime < blockedUntil && Mode != Ability.None) Status = "ROUTE BLOCKED - REPLANNING";
        }

        /// <summary>
        /// Reaction to a blocked route: frees the waiting bay, marks a blocked shelf approach as
        /// failed, forces a fresh approach and plan, marks the current scout cell blocked, and sets
        /// a 2 s block that the carry yield check and the status read.
        /// </summary>
        internal void ReportBlocked()
        {
            if (deliveryWaiting && baySet) { baySet = false; party.ReleaseScout(worker); bayRetry = 0f; }
            if (MapWide && !HoldingCargo && loot != null)
            {
                if (approachValid && cargo != null &&
                    ElevatedRules.IsElevated(
                        CargoCarry.BoundsFor(cargo).min.y,
                        workerPosition.y))
                    failedPickupSpots.Add(approachPoint);
                nextApproach = 0f;
                pickupPlanUntil = 0f;
            }
            if (Autonomous && !HoldingCargo && loot == null)
            {
                if (MapWide && roamSet) survey.Blocked(roamPoint);
                roamSet = false;
                party.ReleaseScout(worker);
            }
            blockedUntil = Time.unscaledTime + 2f;
            Status = "ROUTE BLOCKED - REPLANNING";
        }

        /// <summary>
        /// Resets the ability to None and clears the target, combat, scan and carry state together
        /// with the tallies. It leaves any post-drop exit, the heal cooldown and the shared party
        /// data untouched.
        /// </summary>
        internal void Stop(string reason = "OFF")
        {
            ReleaseCargo();
            failedPickupSpots.Clear();
            pickupPlanUntil = 0f;
            combatTarget = null;
            skippedEnemies.Clear();
            Array.Clear(enemyGoalValid, 0, enemyGoalValid.Length);
            enemyHits = ineffectiveHits = 0;
            lastDamageUntil = 0f;
            Mode = Ability.None;
            Status = reason;
            enemy = enemyBody = loot = extraction = null; cargo = null;
            anchorSet = false; blockedUntil = 0f;
            approachValid = false; nextApproach = 0f; rejected.Clear(); roamSet = false; roamIndex = worker * 3;
            deliveredCount = stagedCount = 0; party.ReleaseScout(worker); stageSet = false; ScanDetail = "waiting for scan";
            recovering = false; stopRequested = false;
            settledSince = -1f;
            destinationExtraction = null;
        }
        /// <summary>
        /// Also resets the shared party, loot index and survey, which affects every worker that
        /// shares them.
        /// </summary>
        internal void ResetScene()
        {
            Stop("OFF");
            ClearDeparture();
            party.Reset();
            lootIndex.Reset();
            survey.Reset();
            mapScoutRetry = 0f;
        }

        /// <summary>
        /// Sets the stop flag so the carry finishes with a safe set-down and Stop runs once the
        /// load is released.
        /// </summary>
        internal void RequestSetDown()
        {
            // A held valuable is never abandoned. Release immediately only while idle.
            if (HoldingCargo)
            {
                stopRequested = true;
                Status = "STOPPING - SAFE SET-DOWN";
            }
            else Stop("OFF");
        }

        /// <summary>
        /// Acts as a toggle: selecting the current mode again stops it, except that auto loot with
        /// a held load first sets the load down and keeps running. Returns true only when a new
        /// mode begins. AutoLoot and Heal need host or solo authority; other modes start on clients
        /// with approach-only behaviour.
        /// </summary>
        internal bool Start(Ability mode)
        {
            if (Mode == mode)
            {
                if (Autonomous && HoldingCargo) { stopRequested = true; Status = "STOPPING AUTO LOOT - SETTING DOWN"; return false; }
                Stop("OFF"); return false;
            }
            Stop("OFF"); authority = Authority();
            if (mode == Ability.AutoLoot && !authority) { Status = "AUTO LOOT: HOST OR SOLO REQUIRED"; return false; }
            if (mode == Ability.Heal && !authority) { Status = "HEAL: HOST OR SOLO REQUIRED"; return false; }
            Mode = mode; start = Time.time; scan = 0f;
            Status = mode.ToString().ToUpperInvariant() + " STARTED";
            if (!authority && (Fighting || Carrying)) Status += " (CLIENT APPROACH ONLY)";
            return true;
        }

        /// <summary>
        /// Picks the nearest damageable enemy strictly within range, skipping ones whose body is
        /// found but not live; the result is cleared when the type is missing.
        /// </summary>
        private void ScanEnemy(Vector3 pos, float range)
        {
            Type type = GameBridge.Find("EnemyHealth");
            if (type == null || !typeof(Component).IsAssignableFrom(type)) { enemy = enemyBody = null; return; }
            float best = range; Component bestHealth = null, bestBody = null;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(type))
            {
                if (!(raw is Component health) || !Damageable(health)) continue;
                Component body = Related(health, "Enemy", "enemy");
                if (body != null && !Live(body)) continue;
                float distance = Vector3.Distance(EnemyPosition(health, body), pos);
                if (distance >= best) continue;
                best = distance; bestHealth = health; bestBody = body;
            }
            enemy = bestHealth; enemyBody = bestBody;
        }

        /// <summary>
        /// In Chomp mode only PrivelixBot companions fight; in other modes every bot does.
        /// </summary>
        private bool Fighter(MiniBot bot) => Mode != Ability.Chomp || bot.Kind == CompanionKind.PrivelixBot;

        /// <summary>
        /// Distances are measured from the first non-held fighter, falling back to the lead bot.
        /// </summary>
        private Vector3 FighterPosition(IList<MiniBot> bots)
        {
            for (int i = 0; i < bots.Count; i++)
                if (!bots[i].IsHeld && Fighter(bots[i])) return bots[i].Root.transform.position;
            return bots[0].Root.transform.position;
        }

        private bool ValidCombat(EnemyTarget t, Vector3 owner, Vector3 fighter)
            => t != null && t.Alive &&
               EnemyCombatRules.InRange(Mode == Ability.Defend,
                   Vector3.Distance(t.Center, owner),
                   Vector3.Distance(t.Center, fighter));

        /// <summary>
        /// Resetting progress only on a real change keeps rescans from erasing the unreachable
        /// timer for the same target.
        /// </summary>
        private void SelectCombat(EnemyTarget target)
        {
            if (ReferenceEquals(combatTarget, target)) return;
            combatTarget = target;
            combatProgress = Time.unscaledTime;
            bestEnemyDistance = Mathf.Infinity;
            ineffectiveHits = 0;
            Array.Clear(enemyGoalValid, 0, enemyGoalValid.Length);
            Array.Clear(enemyGoalUntil, 0, enemyGoalUntil.Length);
        }

        /// <summary>
        /// Keeps a still-valid target. Otherwise picks the nearest valid enemy not skipped in the
        /// last 12 s, measured from the owner in Defend mode and from the fighter otherwise.
        /// </summary>
        private void ScanCombat(Transform owner, IList<MiniBot> bots)
        {
            Vector3 fighter = FighterPosition(bots);
            if (ValidCombat(combatTarget, owner.position, fighter)) return;
            SelectCombat(null);
            Type type = GameBridge.Find("EnemyHealth");
            enemyApiMissing = type == null || !typeof(Component).IsAssignableFrom(type);
            if (enemyApiMissing) { Status = "ENEMY HEALTH API UNAVAILABLE"; return; }
            EnemyTarget best = null;
            float score = Mathf.Infinity;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(type))
            {
                EnemyTarget candidate = EnemyTarget.FromHealth(raw as Component);
                if (!ValidCombat(candidate, owner.position, fighter)) continue;
                if (skippedEnemies.TryGetValue(candidate.Id, out float until) && Time.unscaledTime < until) continue;
                float distance = Vector3.Distance(candidate.Center, Mode == Ability.Defend ? owner.position : fighter);
                if (distance >= score) continue;
                score = distance; best = candidate;
            }
            SelectCombat(best);
        }

        /// <summary>
        /// Blacklists the current target for 12 s and forces an immediate rescan for another one.
        /// </summary>
        private void SkipCombat(string reason)
        {
            if (combatTarget != null && combatTarget.Id != 0)
                skippedEnemies[combatTarget.Id] = Time.unscaledTime + 12f;
            SelectCombat(null);
            scan = 0f;
            Status = reason;
            damageStatus = reason;
            lastDamageUntil = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Only the first bot that can land a hit swings, and the 1.5 s cooldown is shared by all
        /// bots, so the whole group deals at most one hit per 1.5 s. Chomp hits for 20 and other
        /// modes for 10. Three hits without confirmed damage, or 12 s without getting 0.35 m closer
        /// or touching, switch targets.
        /// </summary>
        private void Fight(Transform owner, IList<MiniBot> bots, Func<int, bool> isJumping)
        {
            if (enemyApiMissing) { Status = "ENEMY HEALTH API UNAVAILABLE"; return; }
            if (!ValidCombat(combatTarget, owner.position, FighterPosition(bots)))
            {
                SelectCombat(null);
                Status = Time.unscaledTime < lastDamageUntil
                    ? damageStatus
                    : Mode == Ability.Defend ? "GUARDING OWNER - NO THREAT" : "SEARCHING FOR ENEMIES";
                return;
            }
            if (!authority || !Authority()) { Status = "APPROACH ONLY - HOST NEEDED FOR DAMAGE"; return; }
            EnemyTarget target = combatTarget;
            float closest = Mathf.Infinity;
            bool touching = false;
            for (int i = 0; i < bots.Count; i++)
            {
                MiniBot bot = bots[i];
                if (bot.IsHeld || !Fighter(bot)) continue;
                Vector3 point = bot.Root.transform.position + Vector3.up * 0.45f;
                closest = Mathf.Min(closest, Vector3.Distance(point, target.Center));
                if (!target.Contact(point, owner, out Vector3 contact, out float distance)) continue;
                touching = true;
                if (Time.unscaledTime < hit) continue;
                if (!EnemyCombatRules.CanHit(Authority(), target.Alive, true,
                    distance, isJumping != null && isJumping.Invoke(i))) continue;
                MethodInfo hurt = target.HurtMethod();
                if (hurt == null) { Stop("ENEMY HURT API UNAVAILABLE"); return; }
                hit = Time.unscaledTime + EnemyCombatRules.Cooldown;
                try
                {
                    int damage = target.Hit(hurt, Mode == Ability.Chomp ? 20 : 10, point, contact);
                    if (damage > 0)
                    {
                        enemyHits++;
                        ineffectiveHits = 0;
                        combatProgress = Time.unscaledTime;
                        Vector3 toward = TaskNavigation.Flat(contact - point);
                        if (toward.sqrMagnitude > 0.001f)
                            bot.Root.transform.rotation = Quaternion.LookRotation(toward.normalized);
                        bot.Strike(Time.time);
                        damageStatus = target.Alive ? "ENEMY HIT: " + damage + " HP" : "ENEMY DEFEATED";
                        Status = damageStatus;
                        lastDamageUntil = Time.unscaledTime + 1.2f;
                        if (!target.Alive) { SelectCombat(null); scan = 0f; }
                    }
                    else
                    {
                        ineffectiveHits++;
                        Status = "HIT NOT CONFIRMED - RESISTED OR BLOCKED";
                        damageStatus = Status;
                        lastDamageUntil = Time.unscaledTime + 1.2f;
                        if (ineffectiveHits >= 3) SkipCombat("NO DAMAGE CONFIRMED - SWITCHING TARGET");
                    }
                }
                catch (Exception error)
                {
                    // A failing damage call stops the whole ability rather than retrying.
                    Stop("ENEMY DAMAGE API FAILED: " + (error.InnerException ?? error).GetType().Name);
                }
                return;
            }
            if (closest < bestEnemyDistance - 0.35f || touching)
            {
                bestEnemyDistance = closest;
                combatProgress = Time.unscaledTime;
            }
            if (Time.unscaledTime - combatProgress > 12f)
            {
                SkipCombat("ENEMY UNREACHABLE - SWITCHING TARGET");
                return;
            }
            Status = Time.unscaledTime < lastDamageUntil
                ? damageStatus
                : touching ? "IN RANGE - ATTACK COOLDOWN" : "CHASING " + target.Name;
        }

        /// <summary>
        /// Picks the nearest eligible valuable. Autonomous workers read the shared loot index and
        /// manual modes search the scene. Skipped items are tallied by reason, producing for
        /// example "loot 3 eligible / 5 nearby / 12 total (held=1) target=Vase (4.2m)". The
        /// previous lift slot and claim are freed first, and a failed claim on the winner leaves no
        /// target.
        /// </summary>
        private void ScanCargo(Vector3 origin)
        {
            pickupWaiting = false;
            party.Release(worker);
            Type type = GameBridge.Find("ValuableObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type)) { ScanDetail = "ValuableObject API missing"; return; }
            float radius = Autonomous ? 25f : 18f;
            // A map-wide search considers every registered valuable; the radius
            // still counts the nearby ones for diagnostics.
            float searchRange = MapWide ? Mathf.Infinity : radius;
            Component bestValuable = null; Rigidbody bestCargo = null; int total = 0, nearby = 0, count = 0;
            Dictionary<string, int> skipped = new Dictionary<string, int>();
            foreach (UnityEngine.Object raw in Autonomous ? lootIndex.Read(type) : UnityEngine.Object.FindObjectsOfType(type))
            {
                if (!(raw is Component valuable) || valuable == null) continue;
                total++;
                float distance = Vector3.Distance(valuable.transform.position, origin);
                if (distance <= radius) nearby++;
                // Outside map-wide mode this discards valuables beyond 25 m (18 m for manual
                // modes).
                if (!AutoLootRules.InSearchRange(MapWide, distance, radius)) continue;
                Rigidbody body = SafeCargo(valuable, authority, out string why);
                if (body == null) { skipped[why] = skipped.TryGetValue(why, out int n) ? n + 1 : 1; continue; }
                if (rejected.TryGetValue(valuable.GetInstanceID(), out float until) && Time.unscaledTime < until) continue;
                if (Autonomous)
                {
                    // Autonomous filters: items another worker owns, items deferred in the party,
                    // items already delivered to or lying at the extraction, and staged items or
                    // disallowed staging when no extraction is live.
                    if (!party.Available(body.GetInstanceID(), worker)) continue;
                    if (party.Deferred(body.GetInstanceID(), Time.unscaledTime)) continue;
                    if (Live(extraction))
                    {
                        // Already at the active extraction this round.
                        if (delivered.Contains(valuable.GetInstanceID()) && Vector3.Distance(body.worldCenterOfMass, extraction.transform.position) < 3f) continue;
                        if (AutoLootRules.AlreadyNearExtraction(
                                TaskNavigation.Flat(body.worldCenterOfMass - extraction.transform.position).magnitude,
                                Mathf.Abs(body.worldCenterOfMass.y - extraction.transform.position.y))) continue;
                    }
                    else if (AutoLootRules.SkipStaged(
                        false,
                        staged.Contains(valuable.GetInstanceID())) ||
                        !StageAllowed) continue;
                }
                // count tallies eligible items before the distance cut, so it can exceed the items
                // actually considered.
                count++;
                float cargoDistance = Vector3.Distance(body.worldCenterOfMass, origin);
                // searchRange shrinks to the best distance so far, which leaves the nearest centre
                // of mass as the winner.
                if (cargoDistance >= searchRange) continue;
                searchRange = cargoDistance; bestValuable = valuable; bestCargo = body;
            }
            List<string> reasons = new List<string>();
            foreach (KeyValuePair<string, int> kv in skipped) reasons.Add(kv.Key + "=" + kv.Value);
            ScanDetail = "loot " + count + " eligible / " + nearby + " nearby / " + total + " total" +
                (reasons.Count > 0 ? " (" + string.Join(", ", reasons) + ")" : "") +
                (bestValuable != null ? " target=" + bestValuable.gameObject.name + " (" + searchRange.ToString("0.0") + "m)" : "");
            if (Autonomous && bestCargo != null && !party.Claim(bestCargo.GetInstanceID(), worker)) { bestValuable = null; bestCargo = null; }
            failedPickupSpots.Clear();
            pickupPlanUntil = 0f;
            loot = bestValuable; cargo = bestCargo;
            claimedBody = bestCargo != null ? bestCargo.GetInstanceID() : 0;
            approachValid = false;
            nextApproach = 0f;
            progressTime = Time.unscaledTime;
            bestWorkerDistance = Mathf.Infinity;
            lastWorkerProgress = origin;
            lastCargoPosition = bestCargo != null ? bestCargo.position : Vector3.zero;
            if (bestCargo != null) { roamSet = false; party.ReleaseScout(worker); }
        }

        /// <summary>
        /// Horizontal half-size of the cargo: the largest x or z extent of its enabled, non-trigger
        /// colliders plus 6 cm, clamped to 0.18–0.95 m.
        /// </summary>
        private float CargoRadius()
        {
            if (cargo == null) return 0.18f;
            float radius = 0.18f;
            foreach (Collider collider in cargo.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                Bounds bounds = collider.bounds;
                radius = Mathf.Max(radius, Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.06f);
            }
            return Mathf.Clamp(radius, 0.18f, 0.95f);
        }

        /// <summary>
        /// Finds a standable spot from which the cargo can be reached. Results are cached until
        /// nextApproach (1.25 s, or 6 s map-wide, extended to 20 s after success) unless the cargo
        /// moves 0.65 m, which also forgets failed spots.
        /// </summary>
        private bool Approach(Transform owner, Vector3 leader, out Vector3 point)
        {
            point = leader;
            if (cargo == null) return false;
            if (Vector3.Distance(cargo.position, approachCargo) > 0.65f)
                failedPickupSpots.Clear();
            if (Vector3.Distance(cargo.position, approachCargo) < 0.65f &&
                Time.unscaledTime < nextApproach)
            { point = approachPoint; return approachValid; }
            approachValid = false;
            nextApproach = Time.unscaledTime + (MapWide ? 6f : 1.25f);
            approachCargo = cargo.position;
            // Clearance is the cargo radius plus 0.42, clamped to 0.75–1.55 m. For a 0.3 m radius
            // the clearance is 0.75, and the waves search at 0.75, 1.17 and 1.59 m, capped at 2.2.
            float clearance = Mathf.Clamp(CargoRadius() + 0.42f, 0.75f, 1.55f);
            float best = Mathf.Infinity;
            Vector3 center = cargo.worldCenterOfMass;
            // Candidate floor heights: the leader's level, 0.9 m and 2 m below the cargo, and
            // level with it; heights within 0.35 m of an earlier one are skipped.
            float[] heights = {
                leader.y, center.y - 0.9f, center.y - 2f, center.y
            };
            Bounds pickupBounds = CargoCarry.BoundsFor(cargo);
            for (int wave = 0; wave < 3; wave++)
            {
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * Mathf.PI / 6f;
                    float radius = Mathf.Min(CarryRules.ApproachDistance, clearance + wave * 0.42f);
                    Vector3 sideOffset = new Vector3(
                        Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    for (int h = 0; h < heights.Length; h++)
                    {
                        float desiredHeight = heights[h];
                        bool duplicate = false;
                        for (int previous = 0; previous < h; previous++)
                            if (Mathf.Abs(desiredHeight - heights[previous]) < 0.35f)
                                duplicate = true;
                        if (duplicate) continue;
                        Vector3 candidate = center + sideOffset;
                        candidate.y = desiredHeight;
                        if (!TaskNavigation.Ground(candidate, owner, out Vector3 walkable)) continue;
                        if (!TaskNavigation.Standable(walkable, owner, null, 0.18f)) continue;
                        bool failed = false;
                        for (int f = 0; f < failedPickupSpots.Count; f++)
                            if (Vector3.Distance(failedPickupSpots[f], walkable) < 0.45f)
                            { failed = true; break; }
                        if (failed) continue;
                        if (!ElevatedLoot.Reach(owner, walkable, cargo, pickupBounds)) continue;
                        // Cost is distance plus twice the height change, with 5 added when the
                        // eye-level line is blocked, so reachable spots on the leader's floor are
                        // preferred.
                        float travel = Vector3.Distance(leader, walkable) +
                            Mathf.Abs(leader.y - walkable.y) * 2f;
                        Vector3 leaderEye = leader + Vector3.up * 0.42f;
                        Vector3 candidateEye = walkable + Vector3.up * 0.42f;
                        if (!TaskNavigation.Clear(leaderEye, candidateEye, owner, null, 0.13f))
                            travel += 5f;
                        if (travel >= best) continue;
                        best = travel; approachPoint = walkable; approachValid = true;
                    }
                }
                // The search stops after the first wave that finds a non-shelf spot within 0.65 m
                // of the leader's height.
                if (approachValid && !ElevatedRules.IsElevated(pickupBounds.min.y, approachPoint.y) &&
                    Mathf.Abs(approachPoint.y - leader.y) < 0.65f) break;
            }
            if (approachValid)
            {
                point = approachPoint;
                if (MapWide) nextApproach = Time.unscaledTime + 20f;
            }
            return approachValid;
        }

        /// <summary>
        /// Defers an owned claim for 15 s in the party and ignores the valuable locally for 25 s
        /// (120 s map-wide), then forces an immediate rescan.
        /// </summary>
        private void RejectCargo()
        {
            failedPickupSpots.Clear();
            if (Autonomous && claimedBody != 0 && party.OwnsClaim(claimedBody, worker))
                party.Defer(claimedBody, Time.unscaledTime + 15f);
            ReleaseCargo();
            if (loot != null)
                rejected[loot.GetInstanceID()] = Time.unscaledTime + (MapWide ? 120 : 25);
            loot = null; cargo = null; approachValid = false; nextApproach = 0f; scan = 0f; Status = "UNREACHABLE VALUABLE - TRYING ANOTHER";
        }

        /// <summary>
        /// Frees this worker's lift slot, claim, scout point and delivery turn, and returns the
        /// carry state to Idle. loot and cargo themselves stay set, so callers clear them.
        /// </summary>
        internal void ReleaseCargo()
        {
            party.ReleaseScout(worker);
            elevatedPickup = false;
            baySet = trafficSampleSet = deliveryYielded = false;
            bayRetry = recoveryRetry = 0f; retreatGoalValid = false; retreatRetry = 0f;
            party.Release(worker); claimedBody = 0; deliveryWaiting = pickupWaiting = false;
            deliveryGoalSet = false; deliveryWaitSince = crowdBlockedSince = -1f; lowerRetries = routeGoalRetries = 0;
            nextPlacementRetry = 0f;
            suspension.Release(); cargoPhase = CargoPhase.Idle; settledSince = -1f;
            recovering = false;
            destinationExtraction = null;
        }

        /// <summary>
        /// While an autonomous carry holds a load, the first result is cached and reused. The goal
        /// is the active extraction, else the stage point, else 1.6 m behind the owner. At an
        /// extraction it tries 6 points 0.85 m out, 60° apart, starting at worker × 60°, and takes
        /// the first standable one before snapping to the ground.
        /// </summary>
        private Vector3 CargoDestination(Transform owner)
        {
            if (HoldingCargo && deliveryGoalSet) return deliveryGoal;
            Vector3 goal = ToExtraction && Live(extraction) ? extraction.transform.position :
                Autonomous && stageSet ? stagePoint : owner.position - owner.forward * 1.6f;
            Vector3 selected = goal;
            // Deliver at a standable spot on the edge of the active extraction.
            if (ToExtraction && Live(extraction) && Autonomous)
                for (int i = 0; i < 6; i++)
                {
                    float angle = (worker + i) * Mathf.PI / 3f;
                    Vector3 candidate = goal + new Vector3(
                        Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.85f;
                    if (!TaskNavigation.Ground(candidate, owner, out Vector3 walkable))
                        continue;
                    if (!TaskNavigation.Standable(
                            walkable, owner, CarryObject, CarryClearance))
                        continue;
                    selected = walkable;
                    break;
                }
            if (TaskNavigation.Ground(selected, owner, out Vector3 ground)) selected = ground;
            // Cache the destination for the rest of the carry.
            if (HoldingCargo && Autonomous)
            {
                deliveryGoal = selected;
                deliveryGoalSet = true;
            }
            return selected;
        }

        /// <summary>
        /// Gives each bot slot a walk goal. offset spreads slots evenly on a 0.95 m ring: with 4
        /// bots, slot 1 sits at about 90°, giving offset (0.95, 0, 0).
        /// </summary>
        internal bool Destination(Transform owner, MiniBot b, int slot, int count, out Vector3 point)
        {
            point = Vector3.zero;
            if (!Assigned(b, slot)) return false;
            Vector3 offset = new Vector3(Mathf.Sin(slot * 6.283f / Mathf.Max(1, count)), 0f, Mathf.Cos(slot * 6.283f / Mathf.Max(1, count))) * 0.95f;
            if (Fighting)
            {
                if (combatTarget != null && combatTarget.Alive)
                {
                    EnemyTarget target = combatTarget;
                    Vector3 fighter = b.Root.transform.position;
                    // Non-fighters keep about 2.2 m from the target, at their own height.
                    if (!Fighter(b))
                    {
                        point = target.Center + offset * 2.3f;
                        point.y = fighter.y;
                        return TaskNavigation.Ground(point, owner, out point);
                    }
                    // A fighter already touching the enemy stays where it is.
                    if (target.Contact(fighter + Vector3.up * 0.45f, owner, out _, out _))
                    {
                        point = fighter; return true;
                    }
                    // Each slot's approach point is reused for 0.8 s unless the target moves 0.85
                    // m.
                    if (Time.unscaledTime < enemyGoalUntil[slot] &&
                        Vector3.Distance(target.Center, enemyGoalCenters[slot]) < 0.85f)
                    {
                        point = enemyGoals[slot];
                        return enemyGoalValid[slot];
                    }
                    enemyGoalValid[slot] = target.Approach(fighter, owner, slot, count, out point);
                    enemyGoals[slot] = point;
                    enemyGoalCenters[slot] = target.Center;
                    enemyGoalUntil[slot] = Time.unscaledTime + 0.8f;
                    return enemyGoalValid[slot];
                }
                if (Mode == Ability.Defend)
                {
                    point = owner.position - owner.forward * 1.6f + (count > 1 ? offset : Vector3.zero);
                    return TaskNavigation.Ground(point, owner, out point);
                }
                // Attack with no target circles 5 m around the owner, turning 45° every 6 s.
                if (anchorSet)
                {
                    float angle = Mathf.Floor((Time.time - start) / 6f) * Mathf.PI * 0.25f + slot * 0.3f;
                    point = owner.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 5f;
                    return TaskNavigation.Ground(point, owner, out point);
                }
                return false;
            }
            if (Carrying && Live(loot) && cargo != null)
            {
                if (HoldingCargo)
                {
                    // Carry goals exist only during free carry; during lift, drop, stop or
                    // recovery the suspension works while the bots hold still.
                    if (cargoPhase != CargoPhase.Carry || stopRequested || recovering) return false;
                    if (deliveryWaiting && !baySet) return false;
                    Vector3 bot = b.Root.transform.position;
                    // The lead bot waits when the cargo lags more than 1.15 m, or when it is
                    // horizontally blocked and more than 0.35 m off its carry point, so the load
                    // can catch up.
                    if (slot == 0 && (Vector3.Distance(suspension.Center,
                        bot + Vector3.up * (CarryRules.LiftClearance + suspension.HalfHeight)) > 1.15f ||
                        (suspension.HorizontalBlocked &&
                         TaskNavigation.Flat(suspension.Center -
                             (bot + Vector3.up * (CarryRules.LiftClearance + suspension.HalfHeight))).magnitude > 0.35f))) return false;
                    Vector3 destination = deliveryWaiting ? bayGoal : CargoDestination(owner);
                    // Helpers follow 1.5 m around the lead bot, and only the lead goes to the
                    // destination or bay.
                    point = slot == 0 ? destination : workerPosition + offset * 1.6f;
                    if (!Autonomous || slot != 0)
                    {
                        if (TaskNavigation.Ground(point, owner, out Vector3 platform)) point = platform;
                    }
                    return true;
                }
                if (pickupWaiting) return false;
                // Helpers route from the lead bot's position and then spread about 0.86 m around
                // the same approach point.
                if (!Approach(owner, slot == 0 ? b.Root.transform.position : workerPosition, out Vector3 goal)) return false;
                point = goal;
                if (slot != 0 && TaskNavigation.Ground(goal + offset * 0.9f, owner, out Vector3 ring))
                    if (TaskNavigation.Standable(ring, owner, null, 0.18f)) point = ring;
                return true;
            }
            if (Mode == Ability.Patrol)
            { float angle = (Time.time - start) * 0.38f + slot * 0.85f; point = searchAnchor + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 4f; return true; }
            if (Mode == Ability.Hide && Damageable(enemy))
            { Vector3 away = TaskNavigation.Flat(owner.position - EnemyPosition(enemy, enemyBody)); point = owner.position + away.normalized * 4f + offset; return true; }
            // Idle autonomous workers scout with the lead bot while helpers trail it.
            if (Autonomous)
            {
                if (stopRequested || extractionComplete || !lootLevel) return false;
                if (slot == 0) return Roam(owner, b.Root.transform.position, out point);
                if (!roamSet) return false;
                point = workerPosition + offset * 1.6f;
                return TaskNavigation.Ground(point, owner, out point);
            }
            if ((Carrying || Mode == Ability.Attack || Mode == Ability.Chomp) && anchorSet)
            { float angle = Mathf.Floor((Time.time - start) / 5f) * Mathf.PI * 0.5f + slot * 0.6f; point = searchAnchor + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 4.5f; return true; }
            return false;
        }
    }
}
