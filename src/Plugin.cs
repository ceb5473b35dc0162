using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelriRix
{
    /// <summary>
    /// BepInEx creates one instance of this behaviour, and Unity calls its Awake, Update,
    /// FixedUpdate, LateUpdate and OnGUI. Every field below lives as long as that instance and is
    /// shared by all of those callbacks.
    /// </summary>
    [BepInPlugin(GUID, "VelriRix", "2.10.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.murphydev.repo.companions";

        /// <summary>
        /// One loot index is handed to all six workers in Awake, so every controller searches the
        /// same set of valuables.
        /// </summary>
        private readonly LootIndex lootIndex = new LootIndex();
        private readonly AutoOpen opener = new AutoOpen();
        private readonly BotGrab grab = new BotGrab();
        private readonly NativeProxy nativeProxy = new NativeProxy();
        private readonly QuickWheel wheel = new QuickWheel();
        private readonly PlayerCombat combat = new PlayerCombat();
        /// <summary>
        /// A single party object is shared by every worker, and PartySummary reads its carrier and
        /// waiting counts for the HUD.
        /// </summary>
        private readonly LootParty party = new LootParty();
        /// <summary>
        /// Holds one reusable list per slot, so each independent worker's Update receives a list
        /// containing only its own bot without allocating one every frame.
        /// </summary>
        private readonly List<MiniBot>[] solo = {new List<MiniBot>(1), new List<MiniBot>(1), new List<MiniBot>(1), new List<MiniBot>(1), new List<MiniBot>(1), new List<MiniBot>(1)};
        /// <summary>
        /// Set when UpdateTasks first starts a slot's worker in independent mode, so it is started
        /// only once; StopAll, DestroyBot and a fresh Auto Loot start clear it.
        /// </summary>
        private readonly bool[] workerStarted = new bool[6];
        /// <summary>
        /// A faulted slot is skipped by task, physics and movement ticks until StopAll, DestroyBot
        /// or StartAbility clears the flags, so one failing worker does not take down the others.
        /// </summary>
        private readonly bool[] workerFaulted = new bool[6];
        private readonly List<MiniBot> bots = new List<MiniBot>();
        /// <summary>
        /// Seconds each slot has spent more than 0.5 m from its goal without moving; Move reports a
        /// block after 2 s and tells the opener it is stuck after 0.45 s.
        /// </summary>
        private readonly float[] stuck = new float[6];
        private readonly JumpMotion[] jumps = {
            new JumpMotion(), new JumpMotion(), new JumpMotion(),
            new JumpMotion(), new JumpMotion(), new JumpMotion()
        };
        private readonly TaskNavigation[] navigators = {
            new TaskNavigation(), new TaskNavigation(), new TaskNavigation(),
            new TaskNavigation(), new TaskNavigation(), new TaskNavigation()
        };
        /// <summary>
        /// The last shared-controller status seen, so that Update logs a change once rather than on
        /// every frame.
        /// </summary>
        private string lastTaskStatus = "";
        private string notice = "";
        private string scene = "";
        private string status = "Not summoned";
        private bool loggedError;
        private Profile[] profiles;
        private RoomSync sync = new RoomSync();
        private ConfigEntry<int> selection, maxCarriers, autoPace;
        private ConfigEntry<bool> autoDoors, autoContainers;
        private ConfigEntry<bool> network, hud, wheelEnabled, wheelHold;
        private ConfigEntry<bool> autoSquad, autoStage, autoMapWide, autoIndependent, grabEnabled;
        private ConfigEntry<bool> proxyEnabled;
        private int proxySlot;
        private float nextAutoDiagnostic;
        private ConfigEntry<KeyCode> wheelKey;
        /// <summary>
        /// Always the same object as workers[0]. In shared mode it steers every body; in
        /// independent mode it is just slot 0's worker.
        /// </summary>
        private Abilities abilities;
        private Abilities[] workers;
        /// <summary>
        /// independentActive makes each slot use its own worker. partyStopping blocks new worker
        /// starts while the party sets its cargo down.
        /// </summary>
        private bool independentActive, partyStopping;
        private float noticeUntil;
        /// <summary>
        /// The local player's transform, refreshed every 0.5 s in Update; while it is null the
        /// bodies are torn down and every command that needs an owner is refused.
        /// </summary>
        private Transform owner;
        private Rect window = new Rect(30, 60, 380, 590);
        /// <summary>
        /// Prefers the main camera when it is active; otherwise falls back to any camera under the
        /// owner. Returns null when neither exists.
        /// </summary>
        private Camera GrabCamera()
        {
            Camera c = Camera.main;
            if (c != null && c.isActiveAndEnabled) return c;
            return owner != null ? owner.GetComponentInChildren<Camera>() : null;
        }
        /// <summary>
        /// True while either the independent party runs or the shared controller is in an
        /// autonomous task, so cargo and wheel rules treat both cases alike.
        /// </summary>
        private bool AutoActive { get { return independentActive || abilities.Autonomous; } }
        /// <summary>
        /// In independent mode each slot answers to its own worker; in shared mode every slot,
        /// including slots 1 to 5, is steered by slot 0's controller.
        /// </summary>
        private Abilities Controller(int slot) { return independentActive ? workers[slot] : abilities; }
        /// <summary>
        /// Checks all six workers, not only those with a summoned body, so leftover cargo in any
        /// controller blocks commands.
        /// </summary>
        private bool AnyCargo()
        {
            foreach (var worker in workers) if (worker.HoldingCargo) return true;
            return false;
        }
        /// <summary>
        /// Stops every worker and clears the opener, the independent flags and the started/faulted
        /// flags. It leaves bodies, navigators and jumps alone, so it is safe to call while
        /// companions keep following.
        /// </summary>
        private void StopAll()
        {
            opener.Clear();
            foreach (var worker in workers) worker.Stop("OFF");
            independentActive = partyStopping = false;
            Array.Clear(workerStarted, 0, workerStarted.Length);
            Array.Clear(workerFaulted, 0, workerFaulted.Length);
        }
        /// <summary>
        /// Marks the slot faulted and started, so UpdateTasks neither updates it nor starts it
        /// again. It logs only the first fault per slot until the flags are cleared, then parks the
        /// worker and resets its route, jump and stuck timer.
        /// </summary>
        private void WorkerFault(int slot, string stage, Exception ex)
        {
            var worker = workers[slot];
            if (!workerFaulted[slot])
            {
                Logger.LogError("Sentinel worker " + slot + " " + stage + " fault | " + worker.Status + " | " + worker.Diagnostics + " | " + (ex == null ? null : ex.ToString()));
            }
            workerFaulted[slot] = workerStarted[slot] = true;
            opener.Cancel(slot);
            worker.Stop("WORKER PAUSED - SEE BEPINEX LOG");
            navigators[slot].Reset(); jumps[slot].Reset(); stuck[slot] = 0;
        }
        /// <summary>
        /// Asks every worker to set its cargo down instead of stopping at once. In independent mode
        /// partyStopping keeps UpdateTasks from starting idle workers while this happens.
        /// </summary>
        private void RequestSafeStop()
        {
            if (independentActive) partyStopping = true;
            foreach (var worker in workers) worker.RequestSetDown();
            notice = "SETTING DOWN CARGO - REPEAT COMMAND WHEN CLEAR"; noticeUntil = Time.unscaledTime + 5f;
        }
        /// <summary>
        /// Pushes the current settings into the controllers each frame and advances their task
        /// logic. In independent mode each summoned slot is ticked with only its own bot; in shared
        /// mode slot 0's controller gets every bot plus a lookup of each slot's jump state.
        /// </summary>
        private void UpdateTasks()
        {
            if (independentActive)
            {
                bool activeAny = false;
                for (int b = 0; b < bots.Count; b++)
                {
                    // Faulted slots are left paused; they are neither restarted nor updated.
                    var worker = workers[b]; if (workerFaulted[b]) continue;
                    if (!workerStarted[b] && !partyStopping)
                    {
                        workerStarted[b] = true;
                        // The Autonomous check keeps a worker that is already running, such as
                        // workers[0] after StartAbility started Auto Loot, from receiving a second
                        // start call.
                        if (!worker.Autonomous) worker.Start(Ability.AutoLoot);
                    }
                    worker.Pace = AutoLootPace.Safe(autoPace.Value);
                    worker.StageWithoutExtraction = autoStage.Value;
                    worker.MapWideSearch = autoMapWide.Value;
                    // The carrier cap is clamped to 1..6 however the config value was edited; for
                    // example, 0 becomes 1 and 9 becomes 6.
                    worker.ConcurrentCarriers = Mathf.Clamp(maxCarriers.Value, 1, 6);
                    var soloBots = solo[b];
                    soloBots.Clear(); soloBots.Add(bots[b]);
                    // A bot that is being held by the player is not given task updates, so its
                    // controller cannot move it out of the player's hands.
                    try { if (!bots[b].IsHeld) worker.Update(owner, soloBots, jumps[b].Active, null); }
                    catch (Exception ex) { WorkerFault(b, "task update", ex); continue; }
                    activeAny |= worker.Autonomous;
                }
                // Once no summoned worker is still autonomous, the party has finished or stopped,
                // so independent mode ends and the started flags are cleared for the next run.
                if (!activeAny) { independentActive = partyStopping = false; Array.Clear(workerStarted, 0, workerStarted.Length); return; }
            }
            else
            {
                abilities.Pace = AutoLootPace.Safe(autoPace.Value);
                abilities.StageWithoutExtraction = autoStage.Value;
                abilities.MapWideSearch = autoMapWide.Value;
                abilities.ConcurrentCarriers = Mathf.Clamp(maxCarriers.Value, 1, 6);
                // Shared mode only ticks when the first bot is free, since bots[0] acts as the
                // lead body for the shared controller.
                if (bots.Count > 0 && !bots[0].IsHeld) abilities.Update(owner, bots, jumps[0].Active, (i) => jumps[i].Active);
            }
        }
        /// <summary>
        /// Totals the delivered and staged counts across the summoned workers and pairs them with
        /// the party's carrier and queue counts. For example, two of six active, one carrier with a
        /// cap of 2, three queued, 4 delivered and 1 staged reads "SEARCH PARTY • 2/6 active • 1/2
        /// carrying • 3 queued • 4 delivered / 1 staged".
        /// </summary>
        private string PartySummary()
        {
            int delivered = 0, staged = 0, active = 0;
            for (int b = 0; b < bots.Count; b++)
            { var worker = workers[b]; delivered += worker.DeliveredCount; staged += worker.StagedCount; if (worker.Autonomous) active++; }
            return (partyStopping ? "STOPPING" : "SEARCH PARTY") + " • " + active + "/" + bots.Count + " active • " +
                party.CarrierCount + "/" + Mathf.Clamp(maxCarriers.Value, 1, 6) + " carrying • " + party.WaitingCount + " queued • " +
                delivered + " delivered / " + staged + " staged";
        }
        /// <summary>
        /// The stored slot is clamped, so a hand-edited value such as 5 selects profile index 2
        /// rather than throwing.
        /// </summary>
        private Profile Current { get { return profiles[Mathf.Clamp(selection.Value, 0, 2)]; } }
        /// <summary>
        /// The first body, or null before any are spawned; used as the lead body for position
        /// carry-over and scouting.
        /// </summary>
        private MiniBot bot { get { return bots.Count == 0 ? null : bots[0]; } }
        private string DisplayName { get { return Current.AllCompanions.Value ? "All Companions (6)" : Current.Label; } }

        /// <summary>
        /// Creates the six workers before binding any settings, so workers is non-null from here
        /// on; FixedUpdate checks exactly that. It then binds the config entries, loads the three
        /// profiles, records the current scene and builds the gradient texture used as the window's
        /// header bar.
        /// </summary>
        private void Awake()
        {
            workers = new Abilities[6];
            // Each worker receives its slot number, so its party bookkeeping stays tied to the
            // matching body.
            for (int worker = 0; worker < 6; worker++) workers[worker] = new Abilities(party, worker, lootIndex);
            abilities = workers[0];
            selection = Config.Bind("General", "ActiveProfile", 0, "Profile slot 0-2");
            network = Config.Bind("General", "MultiplayerSync", true, "Publish visual companion state to other installed clients");
            proxyEnabled = Config.Bind("Multiplayer", "ExperimentalVanillaProxy", false,
                "Opt-in ground-follow stand-in using a manually paired, existing stock Feather Drone; not custom model sync");
            hud = Config.Bind("General", "HUD", true, "Show compact companion status");
            wheelEnabled = Config.Bind("QuickWheel", "Enabled", true, "Enable companion radial command wheel");
            wheelHold = Config.Bind("QuickWheel", "HoldToSelect", true,
                "Hold the key and release over a command; false uses click to open and left click to select");
            wheelKey = Config.Bind("QuickWheel", "Key", KeyCode.Mouse2, "Middle mouse / scroll-wheel click by default");
            grabEnabled = Config.Bind("CompanionGrab", "Enabled", true, "Aim at a summoned local companion and hold left mouse to carry; release to put it down");
            autoDoors = Config.Bind("AutoLoot", "OpenDoors", true, "Try opening ordinary physical doors in the path during Auto Loot");
            autoContainers = Config.Bind("AutoLoot", "OpenContainers", true,
                "Try nearby physical cabinet, chest and drawer panels while empty-handed");
            autoPace = Config.Bind("AutoLoot", "PerformancePreset", 1,
                "0 Normal (legacy), 1 Fast, 2 Turbo; faster search and transport, unchanged gentle lowering");
            maxCarriers = Config.Bind("AutoLoot", "MaxConcurrentCarriers", 2,
                "Maximum simultaneous physical cargo holds (1-6); other bots search and wait for a transport slot");
            autoSquad = Config.Bind("AutoLoot", "SummonAll", true, "Summon the six-companion squad when enabling Auto Loot");
            autoMapWide = Config.Bind("AutoLoot", "MapWideSearch", true,
                "Search all loaded valuables and explore the map without a fixed owner radius");
            autoIndependent = Config.Bind("AutoLoot", "IndependentWorkers", true,
                "Each summoned companion searches and carries independently; applies on next Auto Loot start");
            autoStage = Config.Bind("AutoLoot", "StageWithoutExtraction", true,
                "Collect and safely stage near the owner before an extraction opens");
            // Each Profile binds its own settings for slot 0, 1 or 2; Current picks among them.
            profiles = new[] { new Profile(Config, 0), new Profile(Config, 1), new Profile(Config, 2) };
            scene = SceneManager.GetActiveScene().name;
            SceneManager.activeSceneChanged += SceneChanged;
            // A 256x2 texture whose colour runs from pink at x = 0 to blue at x = 255, drawn as a
            // thin strip under the window title.
            header = new Texture2D(256, 2);
            for (int y = 0; y < 2; y++) for (int x = 0; x < 256; x++)
                header.SetPixel(x, y, Color.Lerp(new Color(1f, 0.15f, 0.65f), new Color(0.1f, 0.65f, 1f), x / 255f));
            header.Apply();
            Logger.LogInfo("VelriRix 2.10.6 loaded. Formerly PrivelixCompanions. Creator-verified in-game checks on v2.10.5: all requested commands work and orbs no longer break during tested extraction placements. Gameplay unchanged. Middle mouse opens quick wheel. Click its center for settings. Waiting for local avatar.");
        }
        /// <summary>
        /// A new scene invalidates every body, cargo hold and network claim, so everything is
        /// stopped and torn down before the owner is looked up again.
        /// </summary>
        private void SceneChanged(Scene from, Scene to)
        {
            combat.Stop("OFF"); StopAll(); foreach (var worker in workers) worker.ResetScene();
            wheel.Close(); SetMenu(false); DestroyBot(); sync.Withdraw(); sync.Reset();
            // Zeroing the timers makes the next Update look up the owner and publish sync state at
            // once. recall = true lets the first frame in the new scene clear grabs and
            // departures, and an enemyDistance of -1 hides the scout readout.
            owner = null; scene = to.name; nextOwner = nextNetwork = 0; stay = false; recall = true; enemyDistance = -1f;
        }
        /// <summary>
        /// Door and container opening is refused while staying, recalling, unsummoned or ownerless,
        /// and for slots beyond the spawned bodies. In shared mode only slot 0 may open; the
        /// remaining checks are left to OpenRules.
        /// </summary>
        private bool OpeningAllowed(int slot)
        {
            if (stay || recall || !requested || owner == null || slot >= bots.Count ||
                (!independentActive && slot != 0)) return false;
            return OpenRules.Allowed(autoDoors.Value, Controller(slot).CanOpen, bots[slot].IsHeld, jumps[slot].Active);
        }

        /// <summary>
        /// Each subsystem has its own try block, so a failure in the opener or the proxy disables
        /// only that part while the workers keep ticking.
        /// </summary>
        private void FixedUpdate()
        {
            if (workers == null) return;
            // The callback runs for a slot the opener hands back, resetting that slot's route and
            // stuck timer so navigation replans from scratch.
            try { opener.FixedTick(OpeningAllowed, (slot) => { navigators[slot].Reset(); stuck[slot] = 0f; }); }
            catch (Exception ex) { opener.Clear(); Logger.LogWarning("Auto Open stopped: " + ex.Message); }
            try { nativeProxy.Tick(proxyEnabled.Value, bots); }
            catch (Exception ex) { nativeProxy.Clear("Native proxy API failed"); Logger.LogWarning("Native proxy stopped: " + ex.Message); }
            // Ticks all six workers, including slots without a body, so physics-side state such as
            // cargo holds keeps advancing; faulted slots are skipped.
            for (int b = 0; b < workers.Length; b++) if (!workerFaulted[b])
                try { workers[b].FixedTick(); } catch (Exception ex) { WorkerFault(b, "physics", ex); }
        }

        /// <summary>
        /// Runs the per-frame control loop. Any exception not caught per slot lands in the outer
        /// catch, which stops everything and un-summons the companions instead of retrying on every
        /// frame.
        /// </summary>
        private void Update()
        {
            if (menu && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);
            // The cursor is unlocked again every frame while the menu is open, in case something
            // else locks it in between.
            if (menu) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            try
            {
                // Looking up the local player costs more than a field read, so it runs at most
                // twice a second.
                if (Time.unscaledTime >= nextOwner) { nextOwner = Time.unscaledTime + 0.5f; owner = GameBridge.LocalPlayer(sync.InRoom); }
                // Captured before the wheel is polled, so the click that picks a wheel command is
                // not also read as a grab in UpdateGrab.
                bool wheelWasOpen = wheel.IsOpen;
                if (!wheelEnabled.Value || menu || owner == null) wheel.Close();
                else if (wheel.IsOpen)
                {
                    int command = wheel.Poll();
                    // Poll returns -2 for the wheel centre, which opens the settings window; any
                    // value of 0 or more is a command index; other negative values mean nothing
                    // was picked yet.
                    if (command == -2) SetMenu(true);
                    else if (command >= 0) ExecuteWheel((WheelCommand)command);
                }
                else if (Input.GetKeyDown(wheelKey.Value)) wheel.Open(wheelKey.Value, wheelHold.Value);

                // With no summon request or no local avatar, all tasks and combat are stopped and
                // the bodies destroyed; the status explains which of the two is missing.
                if (!requested || owner == null)
                {
                    if (combat.Active) combat.Stop("OFF");
                    if (AutoActive || abilities.Mode != Ability.None) { StopAll(); }
                    DestroyBot(); status = requested ? "Waiting for local avatar" : "Not summoned";
                }
                else
                {
                    EnsureBots();
                    // During a recall frame any grab is dropped and stay is cancelled, so the
                    // recalled bodies can snap back to the owner.
                    if (recall) { grab.Clear(); stay = false; }
                    UpdateGrab(wheelWasOpen);
                    combat.UpdateTarget(owner);
                    UpdateTasks();
                    if (abilities.Status != lastTaskStatus)
                    {
                        lastTaskStatus = abilities.Status;
                        if (lastTaskStatus != "OFF")
                        {
                            Logger.LogInfo("Companion task: " + lastTaskStatus);
                            if (!hud.Value) { notice = lastTaskStatus; noticeUntil = Time.unscaledTime + 3f; }
                        }
                    }
                    // In shared mode a movement failure is rethrown to the outer handler and stops
                    // everything. In independent mode it only pauses that one slot through
                    // WorkerFault.
                    for (int slot = 0; slot < bots.Count; slot++)
                        if (!workerFaulted[slot])
                            try { Move(bots[slot], slot); }
                            catch (Exception ex) { if (!independentActive) throw; WorkerFault(slot, "movement", ex); }
                    // recall only lasts one frame: Move and the task update have seen it by now,
                    // so it is cleared here.
                    combat.TryHit(bots); recall = false;
                    var p = Current;
                    if (p.Scout.Value && Time.unscaledTime >= nextScout)
                    {
                        nextScout = Time.unscaledTime + 1.5f;
                        // Scouting runs every 1.5 s. It measures from the owner when the full
                        // squad is out and from the single body otherwise, passing 10 to the
                        // lookup.
                        enemyDistance = GameBridge.EnemyDistance(
                            p.AllCompanions.Value ? owner.position : bot.Root.transform.position, 10f);
                    }
                    if (!p.Scout.Value) enemyDistance = -1f;
                    // The status prefers, in this order: the active ability, any non-OFF
                    // controller status, combat, then Staying or Following. A " • 6 companions"
                    // suffix is added when the squad is selected.
                    status = (abilities.Mode != Ability.None ? abilities.Status :
                        abilities.Status != "OFF" ? abilities.Status : combat.Active ? combat.Status :
                        stay ? "Staying" : "Following") + (p.AllCompanions.Value ? " • 6 companions" : "");
                    if (AutoActive)
                    {
                        status = (independentActive ? PartySummary() : abilities.AutoSummary) + " | " + status +
                            "\nRoute: " + navigators[0].Status;
                        if (Time.unscaledTime >= nextAutoDiagnostic)
                        {
                            nextAutoDiagnostic = Time.unscaledTime + 5f;
                            Logger.LogInfo("Auto Open: " + opener.Status);
                            // In independent mode one line is logged per summoned slot; in shared
                            // mode only slot 0 is logged, since its controller speaks for every
                            // body.
                            for (int worker = 0; worker < (independentActive ? bots.Count : 1); worker++)
                                Logger.LogInfo("Auto Loot diagnostic [" + bots[worker].Kind + "]: " + Controller(worker).Diagnostics +
                                    " | nav=" + navigators[worker].Status + " | state=" + Controller(worker).Status);
                        }
                    }
                    if (abilities.CombatActive) status += abilities.CombatSummary;
                    if (opener.Active > 0) status += " | Opening " + opener.Active + " door/container(s)";
                    if (grab.Active) status += " | " + (grab.Lowering ? "Setting down " : "Holding ") + grab.Held.Kind;
                }
                // Sync state is published about three times a second, while the remote animation
                // below runs every frame.
                if (Time.unscaledTime >= nextNetwork)
                {
                    nextNetwork = Time.unscaledTime + 0.33f;
                    sync.Tick(network.Value, scene, bots, Current, stay);
                }
                sync.Animate();
                // Cleared after a clean frame, so the next failure is logged again rather than
                // hidden.
                loggedError = false;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run of failing frames is logged. The session is
                // fully stopped and the request cleared, so the failure cannot repeat each frame.
                if (!loggedError) { Logger.LogWarning("Companion update failed: " + ex); loggedError = true; }
                combat.Stop("OFF"); StopAll(); wheel.Close(); DestroyBot(); requested = false;
                sync.Withdraw(); status = "Error — see BepInEx log";
            }
        }

        /// <summary>
        /// Handles left-click carrying. An active grab is ticked first; if the grab just ended, the
        /// released bot's route is reset. A new grab starts only on a fresh mouse press while the
        /// cursor is hidden, the game is unpaused and neither the menu nor the wheel is in the way.
        /// </summary>
        private void UpdateGrab(bool wheelWasOpen)
        {
            bool allowed = grabEnabled.Value && !menu && !wheelWasOpen && !wheel.IsOpen &&
                !Cursor.visible && Time.timeScale > 0f;
            Camera live = GrabCamera();
            // Guards against a camera that GrabCamera found under the owner but that is inactive.
            if (live != null && !live.isActiveAndEnabled) live = null;
            MiniBot beforeHeld = grab.Held;
            // The grab keeps holding only while the left button is down and grabbing is allowed; a
            // release or a menu opening ends it through Tick.
            if (grab.Active) grab.Tick(live, owner, allowed && Input.GetMouseButton(0));
            // A bot that moved while held needs its old route and stuck timer cleared, or
            // navigation would resume from a stale path.
            if (beforeHeld != null && !grab.Active)
            {
                int releasedIndex = bots.IndexOf(beforeHeld);
                if (releasedIndex >= 0) { navigators[releasedIndex].Reset(); stuck[releasedIndex] = 0f; }
            }
            // A new grab needs a fresh press this frame, not a held button, so holding the mouse
            // over a bot does not pick it up by accident.
            if (!allowed || live == null || grab.Active || !Input.GetMouseButtonDown(0)) return;
            if (abilities.Mode == Ability.Ride) return;  // a ride owns posture and movement
            var ray = BotGrab.Aim(live);
            int target = grab.Find(bots, owner, ray);
            if (target < 0) return;
            var targetController = Controller(target);
            // Cargo counts only when the controller belongs to the target. In shared mode slot 0's
            // controller is not consulted for bots 1 to 5, so its load cannot block picking them
            // up.
            bool targetCarrying = (independentActive || target == 0) && targetController.HoldingCargo;
            if (!GrabRules.CanPick(allowed, true, grab.Active, targetCarrying, jumps[target].Active))
            {
                notice = targetCarrying ? "COMPANION CARRYING ITEM - WAIT FOR SET-DOWN" : "COMPANION JUMPING";
                noticeUntil = Time.unscaledTime + 2f;
                return;
            }
            if (grab.Begin(bots[target], ray, owner))
            {
                // Only the PauseForGrab call depends on the condition; the jump, route and stuck
                // resets apply to every grabbed bot.
                if (independentActive || target == 0) targetController.PauseForGrab(); jumps[target].Reset(); navigators[target].Reset();
                stuck[target] = 0f;
                notice = "HOLDING " + CompanionCatalog.Names[(int)bots[target].Kind] + " - RELEASE LEFT CLICK TO SET DOWN";
                noticeUntil = Time.unscaledTime + 3f;
            }
        }
        private float nextOwner, nextNetwork, nextScout;
        private Texture2D header;
        private float enemyDistance = -1;

        /// <summary>
        /// Rebuilds the bodies when their count, liveness or models no longer match the profile:
        /// one body of the profile's model, or the full squad with slot i using model i. Bodies are
        /// never patched in place; any mismatch destroys and respawns all of them.
        /// </summary>
        private void EnsureBots()
        {
            var p = Current;
            int wanted = p.AllCompanions.Value ? CompanionCatalog.Names.Length : 1;
            bool matches = bots.Count == wanted;
            if (matches) for (int i = 0; i < wanted; i++)
                if (bots[i].Root == null || bots[i].Kind != (wanted == 1 ? p.Kind : (CompanionKind)i)) { matches = false; break; }
            if (matches) return;
            // These values are read before DestroyBot clears the list. Target(0) needs a non-null
            // owner, which Update has already ensured before calling here.
            var firstPosition = bot != null && bot.Root != null ? bot.Root.transform.position : Target(0);
            var firstRotation = bot != null && bot.Root != null ? bot.Root.transform.rotation : Quaternion.identity;
            bool single = bots.Count == 1;
            DestroyBot();
            for (int i = 0; i < wanted; i++)
            {
                var kind = wanted == 1 ? p.Kind : (CompanionKind)i;
                // Only a single-to-single rebuild, such as a model change, keeps the old position
                // and facing. Every other case spawns at formation slots around the owner.
                var instance = new MiniBot(wanted == 1 && single ? firstPosition : Target(i), kind);
                bots.Add(instance);
                if (wanted == 1 && single) instance.Root.transform.rotation = firstRotation;
            }
            Logger.LogInfo("Spawned " + wanted + " companion(s) for local owner.");
        }
        /// <summary>
        /// Works out where a slot should stand: ahead of or behind the owner by the follow
        /// distance, shifted sideways, then dropped onto the ground. For a single bot with the
        /// owner facing +Z, distance 1.7 and behind formation, the point is owner + (0.65, 0, -1.7)
        /// before grounding.
        /// </summary>
        private Vector3 Target(int slot)
        {
            var p = Current;
            Vector3 forward = owner.forward; forward.y = 0f;
            // Flattening removes pitch. If the owner looks almost straight up or down the flat
            // vector is shorter than 0.1, so world forward is used instead of normalising a
            // near-zero vector.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; forward.Normalize();
            float distance = Profile.Safe(p.FollowDistance.Value, 1.7f, 1f, 3f);
            float scale = 1.25f * Profile.Safe(p.Size.Value, 1f, 0.6f, 1.4f);
            float sideways = 0.65f, along = distance;
            // In the squad, SquadGeometry sets each slot's sideways and along offsets using the
            // size-scaled spacing in place of the single-bot defaults.
            if (p.AllCompanions.Value) SquadGeometry.Offset(slot, scale, distance, out sideways, out along);
            // Cross(up, forward) is the owner's flat right-hand side, so a positive sideways value
            // places the bot to the owner's right.
            return Ground(owner.position + forward * (p.FrontFormation.Value ? along : -along) +
                Vector3.Cross(Vector3.up, forward) * sideways);
        }
        /// <summary>
        /// Casts down from 1.1 m above the point over 3 m, so it finds ground up to 1.9 m below,
        /// ignoring triggers, and lifts the result 0.08 m. With no hit the point is returned
        /// unchanged.
        /// </summary>
        private Vector3 Ground(Vector3 point)
        {
            RaycastHit hit;
            if (Physics.Raycast(point + Vector3.up * 1.1f, Vector3.down, out hit, 3f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.08f;
            return point;
        }
        /// <summary>
        /// Moves one body for one frame. Each step either consumes the frame with an early return
        /// or lets it fall through: grab hold, exit drop, jump, ride mount, door opening, recall
        /// snap or teleport, then normal walking or navigation, a possible hop, and finally stuck
        /// bookkeeping.
        /// </summary>
        private void Move(MiniBot bot, int slot)
        {
            var worker = Controller(slot);
            // An independent worker controls only its own bot, so it sees that bot as slot 0 of 1.
            // The shared controller sees the real slot and the full count.
            int localSlot = independentActive ? 0 : slot;
            int localCount = independentActive ? 1 : bots.Count;
            var p = Current;
            var root = bot.Root.transform;
            // Appearance is re-applied every frame, so edits in the window or through the wheel
            // show at once.
            bot.Apply(p.ColorFor(bot.Kind),
                Profile.Safe(p.Size.Value, 1f, 0.6f, 1.4f),
                p.Lamp.Value, p.Glow.Value, p.Hat.Value);
            bot.SetCape(p.Cape.Value, p.CapeColor);

            // A held body only animates idle, and any door work for the slot is cancelled so the
            // opener does not keep a claim for it.
            if (bot.IsHeld)
            {
                opener.Cancel(slot);
                bot.Animate(Time.time, false); return;
            }
            // Departure state is cleared on both the shared controller and the slot's own worker,
            // since either may have started the exit.
            if (recall) { worker.ClearDeparture(); workers[slot].ClearDeparture(); }
            // A worker that is already mid exit drop finishes it with itself, even when another
            // controller is steering the slot.
            var departureWorker = workers[slot].ExitingDrop ? workers[slot] : worker;
            // The exit step runs only for the slot the controller treats as its lead or for a
            // worker already dropping. While it runs it owns the body, so navigation is reset.
            if (localSlot == 0 || workers[slot].ExitingDrop) {
                bool dropping;
                if (!recall && departureWorker.TryDropExitStep(owner, root, out dropping)) { navigators[slot].Reset(); stuck[slot] = 0f; bot.Animate(Time.time, dropping); return; }
            }
            // An active jump owns the body until it lands; a recall cancels it instead.
            if (recall) jumps[slot].Reset();
            else if (jumps[slot].Tick(root, owner)) { bot.Animate(Time.time, true); return; }

            Vector3 ownerGoal = Target(slot);
            // taskActive means a controller or combat owns this body. It sends movement through
            // the navigator and lets the controller's destination win over following.
            bool taskActive = independentActive || worker.Assigned(bot, localSlot) || combat.Active;
            bool timed = independentActive || worker.Mode != Ability.None || combat.Active;
            // Combat movement needs a live target and yields to stay and recall; each slot gets
            // its own position around the target.
            bool combatMove = combat.Active && combat.Target != null && !stay && !recall;
            Vector3 actorGoal = combatMove ? Ground(combat.PositionFor(slot, bots.Count)) : ownerGoal;
            Vector3 taskGoal = default; bool taskMove = !stay && !recall && worker.Destination(owner, bot, localSlot, localCount, out taskGoal);
            if (taskMove) actorGoal = taskGoal;
            // When a task owns the body but has no goal this frame, the bot holds its spot rather
            // than drifting back to the owner.
            if (TaskRules.HoldForTask(taskActive, taskMove, combatMove, recall)) actorGoal = root.position;
            // In ride mode the lead body is pinned 0.42 m below the owner with the owner's
            // rotation each frame, and nothing else moves it.
            if (worker.Mode == Ability.Ride && localSlot == 0 && !stay)
            { root.position = owner.position - Vector3.up * 0.42f; root.rotation = owner.rotation; bot.Animate(Time.time, true); return; }
            Vector3 openGoal = actorGoal; bool opening = taskMove;
            // If no task goal exists, the controller may propose a door to open. A navigator block
            // within the last 2 s redirects the opener to the blocked waypoint.
            if (OpeningAllowed(slot)) {
                if (!opening) opening = worker.TryOpenGoal(owner, out openGoal);
                if (Time.unscaledTime - navigators[slot].BlockedAt < 2f) { openGoal = navigators[slot].BlockedWaypoint; opening = true; }
            }
            // When the opener is busy with a door or container near this bot, the bot waits in
            // place and its stuck timer is cleared, so the wait does not count as being stuck.
            if (OpeningAllowed(slot) && opener.Near(slot, bot, owner, openGoal, opening,
                autoContainers.Value, worker.HoldingCargo, stuck[slot] > 0.45f))
            { stuck[slot] = 0f; bot.Animate(Time.time, false); return; }
            // Horizontal distance only, so height differences such as stairs or a small grounding
            // offset do not keep a bot walking when it is already above or below its goal.
            float distance = TaskNavigation.Flat(root.position - actorGoal).magnitude;
            bool drive = false;
            // TaskRules decides from the recall, stay, auto-recall, task state, distance to the
            // follow spot and stuck time whether to teleport to the follow spot instead of
            // walking.
            if (TaskRules.ShouldRecall(recall, stay, p.AutoRecall.Value, taskActive,
                Vector3.Distance(root.position, ownerGoal), stuck[slot]))
            { root.position = ownerGoal; stuck[slot] = 0f; navigators[slot].Reset(); }
            else if (!stay && distance > 0.15f)
            {
                // Plain following walks straight at the configured speed, clamped to 1..8 (default
                // 4). For example, 4 m/s at a 0.02 s frame gives 0.08 m per step.
                if (!taskActive)
                {
                    Vector3 proposed = Vector3.MoveTowards(root.position, actorGoal,
                        Profile.Safe(p.Speed.Value, 4f, 1f, 8f) * Time.deltaTime);
                    var direct = TaskNavigation.Flat(proposed - root.position); RaycastHit blocked;
                    // A 0.18 m sphere at 0.45 m height is swept along the step plus 0.04 m. If
                    // anything is hit the bot does not move this frame, and the stuck timer grows
                    // instead.
                    if (direct.sqrMagnitude > 0.000001f && !Physics.SphereCast(root.position + Vector3.up * 0.45f,
                        0.18f, direct.normalized, out blocked, direct.magnitude + 0.04f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        root.position = Ground(proposed);
                        drive = true;
                        root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(direct.normalized), Time.deltaTime * 10f);
                    }
                }
                else
                {
                    var navigator = navigators[slot];
                    // Only the lead slot can carry cargo, so it uses the controller's carry
                    // clearance and cargo transform; other slots use a bare 0.18 m radius.
                    float clearance = localSlot == 0 ? worker.CarryClearance : 0.18f;
                    Transform clearanceBody = localSlot == 0 ? worker.CarryObject : null;
                    float pace = Profile.Safe(p.Speed.Value, 4f, 1f, 8f);
                    // A carrying lead is slowed to the controller's carry speed for the remaining
                    // distance. An autonomous search runs at the follow speed times the pace
                    // factor, capped at 8.
                    if (localSlot == 0 && worker.HoldingCargo) pace = Mathf.Min(pace, worker.CarrySpeed(distance)); else if (worker.Autonomous) pace = Mathf.Min(8f, pace * AutoLootPace.SearchFactor(worker.Pace));
                    Vector3 next, direct;
                    // The navigator first picks the next waypoint toward the goal, then Step
                    // computes this frame's position toward it. Either one failing leaves the bot
                    // in place for this frame.
                    if (navigator.Waypoint(root.position, actorGoal, owner, out next, clearanceBody, clearance, worker.MapWide) &&
                        navigator.Step(root.position, next, owner, pace, out direct, clearance, clearanceBody))
                    {
                        var movement = TaskNavigation.Flat(direct - root.position);
                        root.position = direct;
                        drive = movement.sqrMagnitude > 0.000001f;
                        if (drive) root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(movement.normalized), Time.deltaTime * 10f);
                    }
                }
            }
            // When nothing else moved the bot but a door is wanted, it walks toward the opener's
            // approach point at a fixed 2 m/s, and only while empty-handed.
            if (!drive && opening && OpeningAllowed(slot) && !worker.HoldingCargo)
            { Vector3 approach, direct2; if (opener.DoorApproach(root.position, openGoal, owner, out approach) && navigators[slot].Step(root.position, approach, owner, 2f, out direct2, 0.18f, null)) { var movement = TaskNavigation.Flat(direct2 - root.position); root.position = direct2; drive = movement.sqrMagnitude > 0.000001f; if (drive) root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(movement.normalized), Time.deltaTime * 10f); } }
            // A bot more than 0.7 m from a task goal may hop toward it when AutoLootRules allow it
            // from the controller, cargo, planning, stuck and drive state. In shared mode this
            // applies only to slot 0 unless the controller is fighting.
            if ((independentActive || slot == 0 || worker.CombatActive) && taskMove && distance > 0.7f &&
                AutoLootRules.TryHop(worker.AutoJumpAllowed, worker.HoldingCargo,
                    navigators[slot].Planning, stuck[slot], drive) &&
                jumps[slot].BeginToward(root, owner, actorGoal - root.position, true))
            { navigators[slot].Reset(); stuck[slot] = 0f; bot.Animate(Time.time, true); return; }
            // The timer grows only while the bot wants to move more than 0.5 m and did not; any
            // movement, stay or arrival resets it.
            stuck[slot] = !stay && !drive && distance > 0.5f ? stuck[slot] + Time.deltaTime : 0f;
            // After 2 s stuck on a timed task the controller is told it is blocked. In shared
            // autonomous mode only slot 0 reports, so a blocked squad produces one report rather
            // than six.
            if (timed && taskActive && stuck[slot] > 2f && !navigators[slot].Planning)
            { if (!worker.Autonomous || localSlot == 0) worker.ReportBlocked(); stuck[slot] = 0f; }
            bot.Animate(Time.time, drive);
            if (worker.Mode == Ability.Dance) bot.Dance(Time.time);
        }

        /// <summary>
        /// Carries out a wheel command or window button. Each case edits the profile or session
        /// flags, and the config is saved after every command. Commands that change what the bodies
        /// do stop tasks and combat first, so no controller keeps running under new orders.
        /// </summary>
        private void ExecuteWheel(WheelCommand command)
        {
            // While cargo is held, commands refused by CargoCommandRules do not run at all;
            // instead every worker is asked to set its load down, and the player has to repeat the
            // command.
            if (!CargoCommandRules.MayRun(command, AnyCargo(), AutoActive))
            {
                RequestSafeStop();
                return;
            }
            var p = Current;
            switch (command)
            {
                case WheelCommand.Follow: combat.Stop("OFF"); StopAll(); if (requested) { stay = false; recall = false; } break;
                case WheelCommand.Stay: combat.Stop("OFF"); StopAll(); if (requested && bot != null) { stay = true; recall = false; } break;
                // Recall also summons when nothing is out, and sets recall so the next Update can
                // snap the bodies back.
                case WheelCommand.Recall: combat.Stop("OFF"); StopAll(); requested = true; stay = false; recall = true; break;
                // Toggles the summon. Summoning sets a recall so the new bodies start at the
                // owner; dismissing stops everything, destroys the bodies and withdraws the sync
                // claim.
                case WheelCommand.SummonDismiss: requested = !requested; stay = false; recall = requested; if (!requested) { combat.Stop("OFF"); StopAll(); DestroyBot(); sync.Withdraw(); } break;
                case WheelCommand.Cape: p.Cape.Value = !p.Cape.Value; break;
                case WheelCommand.Scout: p.Scout.Value = !p.Scout.Value; break;
                case WheelCommand.Flashlight: p.Lamp.Value = !p.Lamp.Value; break;
                case WheelCommand.AutoRecall: p.AutoRecall.Value = !p.AutoRecall.Value; break;
                case WheelCommand.SelectAll: p.AllCompanions.Value = !p.AllCompanions.Value; break;
                // Both model steps turn the squad off and wrap around the catalogue. The previous
                // step adds Length - 1 rather than subtracting 1, so with six names kind 0 becomes
                // (0 + 6 - 1) % 6 = 5 and the result never goes negative.
                case WheelCommand.NextModel: p.AllCompanions.Value = false; p.ChangeModel(((int)p.Kind + 1) % CompanionCatalog.Names.Length); break;
                case WheelCommand.PreviousModel: p.AllCompanions.Value = false; p.ChangeModel(((int)p.Kind + CompanionCatalog.Names.Length - 1) % CompanionCatalog.Names.Length); break;
                case WheelCommand.AttackPlayers: StopAll(); if (combat.Toggle()) { requested = true; stay = false; recall = false; } break;
                // Adding 2 modulo 3 steps back one profile with wraparound: 0 becomes 2, 1 becomes
                // 0 and 2 becomes 1.
                case WheelCommand.PreviousProfile: combat.Stop("OFF"); StopAll(); selection.Value = (Mathf.Clamp(selection.Value, 0, 2) + 2) % 3; break;
                case WheelCommand.Glow: p.Glow.Value = !p.Glow.Value; break;
                case WheelCommand.Antenna: p.Hat.Value = !p.Hat.Value; break;
                case WheelCommand.Hud: hud.Value = !hud.Value; break;

                // Each step sanitises the stored value, shifts it, then sanitises again, so the
                // range and fallback given to Profile.Safe also apply to a bad value already in
                // the config.
                case WheelCommand.Faster: p.Speed.Value = Profile.Safe(Profile.Safe(p.Speed.Value, 4f, 1f, 8f) + 1f, 4f, 1f, 8f); break;
                case WheelCommand.Slower: p.Speed.Value = Profile.Safe(Profile.Safe(p.Speed.Value, 4f, 1f, 8f) - 1f, 4f, 1f, 8f); break;
                case WheelCommand.Closer: p.FollowDistance.Value = Profile.Safe(Profile.Safe(p.FollowDistance.Value, 1.7f, 1f, 3f) - 0.25f, 1.7f, 1f, 3f); break;
                case WheelCommand.Farther: p.FollowDistance.Value = Profile.Safe(Profile.Safe(p.FollowDistance.Value, 1.7f, 1f, 3f) + 0.25f, 1.7f, 1f, 3f); break;
                case WheelCommand.Bigger: p.Size.Value = Profile.Safe(Profile.Safe(p.Size.Value, 1f, 0.6f, 1.4f) + 0.1f, 1f, 0.6f, 1.4f); break;
                case WheelCommand.Smaller: p.Size.Value = Profile.Safe(Profile.Safe(p.Size.Value, 1f, 0.6f, 1.4f) - 0.1f, 1f, 0.6f, 1.4f); break;
                case WheelCommand.Formation: p.FrontFormation.Value = !p.FrontFormation.Value; break;
                // Restores the defaults that Target, Move and the sliders fall back to.
                case WheelCommand.ResetMovement: p.Speed.Value = 4f; p.FollowDistance.Value = 1.7f; p.Size.Value = 1f; p.FrontFormation.Value = false; break;
                case WheelCommand.SelectMini: SelectModel(p, 0); break;
                case WheelCommand.SelectPrivelix: SelectModel(p, 1); break;
                case WheelCommand.SelectGuardian: SelectModel(p, 2); break;
                case WheelCommand.SelectPet: SelectModel(p, 3); break;
                case WheelCommand.SelectGhost: SelectModel(p, 4); break;
                case WheelCommand.SelectSpider: SelectModel(p, 5); break;
                // Forces squad mode and a recall, so all bodies spawn or return at their formation
                // slots.
                case WheelCommand.SummonAll: combat.Stop("OFF"); StopAll(); p.AllCompanions.Value = true;
                    requested = true; stay = false; recall = true; break;
                case WheelCommand.Attack: StartAbility(Ability.Attack); break;
                case WheelCommand.Defend: StartAbility(Ability.Defend); break;
                case WheelCommand.AutoLoot: StartAbility(Ability.AutoLoot); break;
                case WheelCommand.Collect: StartAbility(Ability.Collect); break;
                case WheelCommand.Deliver: StartAbility(Ability.Deliver); break;
                case WheelCommand.Heal: StartAbility(Ability.Heal); break;
                case WheelCommand.Patrol: StartAbility(Ability.Patrol); break;
                case WheelCommand.Hide: StartAbility(Ability.Hide); break;
                case WheelCommand.Ride: StartAbility(Ability.Ride); break;
                case WheelCommand.Dance: StartAbility(Ability.Dance); break;
                // Starts a jump for every free body, unless riding or carrying cargo. Only bodies
                // whose jump actually began have their route reset, and the notice reports the
                // count or the reason none jumped.
                case WheelCommand.Jump: int jumping = 0;
                    if (requested && owner != null && abilities.Mode != Ability.Ride && !AnyCargo())
                        for (int b = 0; b < bots.Count; b++)
                            if (!bots[b].IsHeld && jumps[b].Begin(bots[b].Root.transform, owner)) { navigators[b].Reset(); jumping++; }
                    notice = jumping > 0 ? "JUMPING " + jumping + " COMPANION(S)" : AnyCargo() ? "SET CARGO DOWN BEFORE JUMP" : requested ? "JUMP BLOCKED OR COOLDOWN" : "SUMMON FIRST";
                    noticeUntil = Time.unscaledTime + 3f; break;
                // When a single bot is active, Chomp first switches the profile to model index 1.
                case WheelCommand.Chomp: if (!p.AllCompanions.Value) p.ChangeModel(1); StartAbility(Ability.Chomp); break;
                case WheelCommand.DismissAll: combat.Stop("OFF"); StopAll(); requested = false; stay = false; recall = false; DestroyBot(); sync.Withdraw(); break;
            }
            Config.Save();
        }

        /// <summary>
        /// Starts an ability through the shared controller. The same call doubles as the Auto Loot
        /// stop button: while an independent party runs, asking for Auto Loot stops the party
        /// instead of starting a new one.
        /// </summary>
        private void StartAbility(Ability mode)
        {
            if (AnyCargo())
            {
                // With cargo held, only an Auto Loot request made while Auto Loot is already
                // active may go on, since that one stops it; any other request becomes a safe
                // set-down.
                if (mode != Ability.AutoLoot || !AutoActive) { RequestSafeStop(); return; }
            }
            // Every start clears faults and routes, so slots paused by WorkerFault get a fresh
            // try.
            Array.Clear(workerFaulted, 0, workerFaulted.Length); combat.Stop("OFF"); foreach (var route in navigators) route.Reset();
            Array.Clear(stuck, 0, stuck.Length);
            if (independentActive)
            {
                // The first request switches the party to stopping and calls Start(AutoLoot) on
                // each still-autonomous worker. A repeated request while stopping only refreshes
                // the notice.
                if (mode == Ability.AutoLoot)
                {
                    if (!partyStopping)
                    {
                        partyStopping = true;
                        foreach (var worker in workers) if (worker.Autonomous) worker.Start(Ability.AutoLoot);
                    }
                    notice = "SEARCH PARTY STOPPING - SETTING DOWN"; noticeUntil = Time.unscaledTime + 5f;
                    return;
                }
                StopAll();
            }
            // abilities.Start may refuse. Then the flags stay as they were, but the notice and log
            // still show the controller's status.
            if (abilities.Start(mode))
            {
                if (mode == Ability.AutoLoot)
                {
                    if (autoSquad.Value) Current.AllCompanions.Value = true;
                    // Independent mode is read from the config only at start, so toggling that
                    // setting takes effect on the next run. Clearing the started flags lets
                    // UpdateTasks start each slot's worker.
                    independentActive = autoIndependent.Value; partyStopping = false; Array.Clear(workerStarted, 0, workerStarted.Length);
                }
                requested = true;
                stay = false; recall = false; nextAutoDiagnostic = 0f;
            }
            notice = abilities.Status; noticeUntil = Time.unscaledTime + 5f;
            Logger.LogInfo("Companion ability: " + abilities.Status);
        }

        private static void SelectModel(Profile p, int model)
        {
            p.AllCompanions.Value = false; p.ChangeModel(model);
        }
        /// <summary>
        /// Reads SELECTED only when a single bot of exactly that model is active; in squad mode
        /// every model reads SELECT.
        /// </summary>
        private static string ModelDetail(Profile p, int model)
        {
            return p.AllCompanions.Value || (int)p.Kind != model ? "SELECT" : "SELECTED";
        }
        private static string OnOff(bool active) { return active ? "ON" : "OFF"; }
        /// <summary>
        /// Runs after Update each frame so the wheel can keep the cursor free while it is open.
        /// </summary>
        private void LateUpdate() { if (wheel.IsOpen) wheel.Unlock(); }
        /// <summary>
        /// Losing focus closes the wheel and the menu, which also restores the saved cursor state.
        /// </summary>
        private void OnApplicationFocus(bool focused) { if (!focused) { wheel.Close(); SetMenu(false); } }

        /// <summary>
        /// Disabling tears the session down like dismissing. The workers null check covers a
        /// disable that happens before Awake has created them.
        /// </summary>
        private void OnDisable()
        {
            grab.Clear();
            combat.Stop("OFF"); if (workers != null) StopAll();
            wheel.Close(); SetMenu(false); DestroyBot(); sync.Withdraw(); sync.Reset();
        }
        /// <summary>
        /// Tears down every body and all per-slot state. Cargo is released and departures cleared
        /// while the bodies still exist; then the bodies are disposed and routes reset. Workers 1
        /// to 5 are stopped, while slot 0's controller is left in its current mode.
        /// </summary>
        private void DestroyBot()
        {
            opener.Clear();
            if (nativeProxy.Count > 0) nativeProxy.Clear("Not paired");
            grab.Clear();
            if (workers != null) foreach (var worker in workers) worker.ReleaseCargo();
            if (workers != null) foreach (var worker in workers) worker.ClearDeparture(); // before body teardown
            if (workers != null) for (int worker = 1; worker < 6; worker++) workers[worker].Stop("OFF");
            if (workers != null) { Array.Clear(workerStarted, 0, workerStarted.Length); Array.Clear(workerFaulted, 0, workerFaulted.Length); }
            foreach (var jump in jumps) jump.Reset();
            foreach (var instance in bots) instance.Dispose();
            bots.Clear();
            Array.Clear(stuck, 0, stuck.Length);
            foreach (var route in navigators) route.Reset();
        }
        /// <summary>
        /// menu shows the settings window; requested is the summon request; stay pins the bodies;
        /// recall is the one-frame snap back that Update clears.
        /// </summary>
        private bool menu, requested, stay, recall;
        private CursorLockMode oldLock;
        private bool oldVisible;
        private Vector2 scroll;
        /// <summary>
        /// Opening remembers the cursor's lock and visibility, and closing restores them and saves
        /// the config. The early return keeps a repeat call from overwriting the saved state with
        /// the menu's own unlocked cursor.
        /// </summary>
        private void SetMenu(bool value)
        {
            if (value == menu) return;
            if (value) { wheel.Close(); oldLock = Cursor.lockState; oldVisible = Cursor.visible; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            else { Cursor.lockState = oldLock; Cursor.visible = oldVisible; Config.Save(); }
            menu = value;
        }
        /// <summary>
        /// Draws only the wheel while it is open. Otherwise it draws the timed notice, the HUD box
        /// when enabled and summoned, and the settings window while the menu is open.
        /// </summary>
        private void OnGUI()
        {
            if (wheel.IsOpen)
            {
                var p = Current;
                // Position i in both arrays labels wheel index i, which Poll returns and
                // ExecuteWheel casts to WheelCommand. Both arrays hold 44 entries and must stay
                // aligned with that enum. The model steps show the 1-based target: kind 5 gives
                // "MODEL " + ((5 + 1) % 6 + 1) = "MODEL 1".
                wheel.Draw(DisplayName, new[] {
                    "Follow", "Stay", "Recall", requested ? "Dismiss" : "Summon", "Cape", "Scout",
                    "Flashlight", "Auto Recall", p.AllCompanions.Value ? "Single Bot" : "Select All",
                    "Next Bot", "Prev Bot", "Attack Players", "Prev Profile", "Glow Eyes", "Antenna", "HUD",
                    "Faster", "Slower", "Closer", "Farther", "Bigger", "Smaller", "Formation", "Reset Move",
                    "Mini Semibot", "PrivelixBot", "Guardian", "Robotic Pet", "Ghost", "Spider Bot",
                    "Summon All", "Dismiss All", "Attack", "Defend", "Collect", "Deliver", "Heal",
                    "Patrol", "Hide", "Ride", "Dance", "Chomp", "Jump", "Auto Loot"
                }, new[] {
                    requested && !stay ? "ACTIVE" : requested ? "COMMAND" : "SUMMON FIRST",
                    requested && stay ? "ACTIVE" : requested ? "COMMAND" : "SUMMON FIRST",
                    "RETURN", requested ? "REMOVE" : "CREATE", OnOff(p.Cape.Value), OnOff(p.Scout.Value),
                    OnOff(p.Lamp.Value), OnOff(p.AutoRecall.Value), p.AllCompanions.Value ? "6 SELECTED" : "SQUAD",
                    "MODEL " + (((int)p.Kind + 1) % CompanionCatalog.Names.Length + 1), "MODEL " + (((int)p.Kind + CompanionCatalog.Names.Length - 1) % CompanionCatalog.Names.Length + 1),
                    combat.IsHost ? (combat.Active ? "ON" : combat.Status) : "HOST ONLY",
                    "SLOT " + ((Mathf.Clamp(selection.Value, 0, 2) + 2) % 3 + 1), OnOff(p.Glow.Value),
                    OnOff(p.Hat.Value), OnOff(hud.Value), p.Speed.Value.ToString("0.0") + " +1",
                    p.Speed.Value.ToString("0.0") + " -1", p.FollowDistance.Value.ToString("0.00") + " -0.25",
                    p.FollowDistance.Value.ToString("0.00") + " +0.25", p.Size.Value.ToString("0.0") + " +0.1",
                    p.Size.Value.ToString("0.0") + " -0.1", p.FrontFormation.Value ? "FRONT" : "BEHIND", "DEFAULTS",
                    ModelDetail(p, 0), ModelDetail(p, 1), ModelDetail(p, 2), ModelDetail(p, 3), ModelDetail(p, 4),
                    ModelDetail(p, 5), "6 COMPANIONS", requested ? "REMOVE" : "NOT SUMMONED", "ENEMIES", "PROTECT OWNER",
                    "LIFT AND CARRY", "LIFT TO EXTRACTION", "15 HP / 30s", "NEARBY ROUTE", "RETREAT",
                    "VISUAL MOUNT", "8s ANIMATION", "PRIVELIXBOT BITE", "HOP / 1.2s CD", AutoActive ? "ON - CLICK TO STOP" : "AUTO SEARCH / DELIVER"
                });
                return;
            }
            // The notice box and the HUD share the bottom-left area, and the HUD is drawn after
            // the notice.
            if (!menu && Time.unscaledTime < noticeUntil)
                GUI.Box(new Rect(16, Screen.height - 112, 400, 28), notice);
            if (!menu && hud.Value && requested)
            {
                // The third HUD line shows the scout distance when a reading exists and the sync
                // status otherwise.
                GUI.Box(new Rect(16, Screen.height - 116, Mathf.Min(540, Screen.width - 32), 96), DisplayName + "\n" + status + "\n" + (enemyDistance >= 0 ? "Scout: enemy " + enemyDistance.ToString("0.0") + "m" : sync.Status));
            }
            if (!menu) return;
            // The window is kept between 250x220 and 380x590 and clamped onto the screen, so a
            // small resolution cannot push its title bar out of reach.
            window.width = Mathf.Min(380, Mathf.Max(250, Screen.width - 10)); window.height = Mathf.Min(590, Mathf.Max(220, Screen.height - 10));
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height - window.height));
            window = GUI.Window(784316, window, DrawWindow, "VelriRix");
        }
        /// <summary>
        /// Builds the settings window from top to bottom. Every control writes straight to its
        /// config entry, and profile, model and summon changes go through the same paths as the
        /// wheel commands.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal(); GUILayout.Label("SENTINEL CONTROL"); GUILayout.FlexibleSpace();
            GUILayout.Label("created by Zaldaren.Dev");
            if (GUILayout.Button("X", GUILayout.Width(24))) SetMenu(false);
            GUILayout.EndHorizontal(); GUILayout.Box(header, GUILayout.Height(4), GUILayout.ExpandWidth(true));
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("Status: " + status + " | " + sync.Status);
            bool anyCargo = AnyCargo();
            if (anyCargo) GUILayout.Label("Cargo in flight: finish set-down before changing profile or model.");
            // While any worker holds cargo, the profile and model controls are disabled, so the
            // bodies cannot be rebuilt under a carried item.
            GUI.enabled = !anyCargo;
            int newSelection = GUILayout.Toolbar(Mathf.Clamp(selection.Value, 0, 2), new[] { "Profile 1", "Profile 2", "Profile 3" });
            // Switching profiles stops combat and all tasks, since the new profile may want
            // different bodies.
            if (newSelection != selection.Value) { combat.Stop("OFF"); StopAll(); selection.Value = newSelection; }
            var p = Current;
            GUILayout.Label("COMPANION MODEL");
            p.AllCompanions.Value = GUILayout.Toggle(p.AllCompanions.Value, "Select All Companions (6)");
            if (p.AllCompanions.Value) GUILayout.Label("Squad selected • choose a model below to edit its body color");
            int model = GUILayout.SelectionGrid((int)p.Kind, CompanionCatalog.Names, 2);
            // Runs every frame with the grid's current index; EnsureBots rebuilds the bodies when
            // the model actually changes.
            p.ChangeModel(model);
            GUI.enabled = true;
            // The name field is limited to 24 characters and passed through Profile.Clean on every
            // edit.
            if (!p.AllCompanions.Value) { GUILayout.Label("Companion name"); p.Name.Value = Profile.Clean(GUILayout.TextField(p.Name.Value ?? "", 24)); }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(requested ? (p.AllCompanions.Value ? "Dismiss All" : "Dismiss") : (p.AllCompanions.Value ? "Summon All" : "Summon"))) ExecuteWheel(WheelCommand.SummonDismiss);
            if (GUILayout.Button("Recall")) ExecuteWheel(WheelCommand.Recall);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUI.enabled = requested;
            if (GUILayout.Button("Follow")) ExecuteWheel(WheelCommand.Follow);
            if (GUILayout.Button("Stay")) ExecuteWheel(WheelCommand.Stay);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(8); GUILayout.Label("APPEARANCE" + (p.AllCompanions.Value ? " • " + CompanionCatalog.Names[(int)p.Kind] : ""));
            p.R.Value = Slider("Red", p.R.Value, 0, 1, .95f);
            p.G.Value = Slider("Green", p.G.Value, 0, 1, .2f);
            p.B.Value = Slider("Blue", p.B.Value, 0, 1, .95f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Neon Pink")) SetColor(p, 1f, .12f, .7f);
            if (GUILayout.Button("Neon Blue")) SetColor(p, .08f, .65f, 1f);
            if (GUILayout.Button("Lime")) SetColor(p, .2f, 1f, .25f);
            if (GUILayout.Button("Gold")) SetColor(p, 1f, .79f, .05f);
            GUILayout.EndHorizontal();
            p.Size.Value = Slider("Size", p.Size.Value, .6f, 1.4f, 1f);
            p.Glow.Value = GUILayout.Toggle(p.Glow.Value, "Glowing eyes"); p.Hat.Value = GUILayout.Toggle(p.Hat.Value, "Antenna");
            GUILayout.Space(8); GUILayout.Label("CAPES");
            p.Cape.Value = GUILayout.Toggle(p.Cape.Value, "Animated cape");
            if (p.Cape.Value)
            {
                p.CapeR.Value = Slider("Cape red", p.CapeR.Value, 0, 1, .85f);
                p.CapeG.Value = Slider("Cape green", p.CapeG.Value, 0, 1, .08f);
                p.CapeB.Value = Slider("Cape blue", p.CapeB.Value, 0, 1, .15f);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Crimson")) SetCapeColor(p, .85f, .08f, .15f);
                if (GUILayout.Button("Blue")) SetCapeColor(p, .05f, .35f, 1f);
                if (GUILayout.Button("Violet")) SetCapeColor(p, .65f, .12f, .95f);
                if (GUILayout.Button("Black")) SetCapeColor(p, .04f, .045f, .06f);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8); GUILayout.Label("ABILITIES");
            grabEnabled.Value = GUILayout.Toggle(grabEnabled.Value, "Left-click pickup (hold to carry)");
            GUILayout.Label("Aim at a companion and hold left mouse. Release to set down.");
            GUILayout.Label("Ability: " + abilities.Status);
            if (AnyCargo() && GUILayout.Button("Safely set down cargo and stop")) RequestSafeStop();
            if (GUILayout.Button(AutoActive ? "Stop Auto Loot" : "Start Auto Loot")) StartAbility(Ability.AutoLoot);
            GUILayout.Label("Auto Loot performance");
            autoPace.Value = GUILayout.Toolbar(AutoLootPace.Safe(autoPace.Value), new[] { "Normal", "Fast", "Turbo" });
            GUILayout.Label("Transport cap: " + AutoLootPace.WalkingCarry(autoPace.Value).ToString("0.0") + " m/s • gentle set-down unchanged");
            autoDoors.Value = GUILayout.Toggle(autoDoors.Value, "Auto Loot: open doors (experimental)");
            autoContainers.Value = GUILayout.Toggle(autoContainers.Value, "Also search cabinets, chests and drawers");
            if (autoDoors.Value) GUILayout.Label("Auto Open: " + opener.Status);
            autoSquad.Value = GUILayout.Toggle(autoSquad.Value, "Auto Loot: summon all six companions");
            GUILayout.Label("Max simultaneous carriers: " + Mathf.Clamp(maxCarriers.Value, 1, 6) + " (2 recommended)");
            // The slider returns a float, so it is rounded to a whole carrier count between 1 and
            // 6.
            maxCarriers.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(Mathf.Clamp(maxCarriers.Value, 1, 6), 1, 6));
            autoIndependent.Value = GUILayout.Toggle(autoIndependent.Value, "Auto Loot: separate search party (next start)");
            autoMapWide.Value = GUILayout.Toggle(autoMapWide.Value, "Auto Loot: map-wide search");
            autoStage.Value = GUILayout.Toggle(autoStage.Value, "Stage valuables near owner before extraction opens");
            if (independentActive)
            {
                GUILayout.Label(PartySummary());
                for (int b = 0; b < bots.Count; b++) GUILayout.Label(bots[b].Kind + ": " + workers[b].Status + " | " + navigators[b].Status);
            }
            else if (abilities.Autonomous) { GUILayout.Label(abilities.AutoSummary); GUILayout.Label(abilities.Diagnostics); GUILayout.Label("Route: " + navigators[0].Status); }
            GUILayout.Label("Attack Players: " + (combat.IsHost ? combat.Status : "HOST ONLY"));
            p.Speed.Value = Slider("Follow speed", p.Speed.Value, 1, 8, 4);
            p.FollowDistance.Value = Slider("Follow distance", p.FollowDistance.Value, 1, 3, 1.7f);
            p.FrontFormation.Value = GUILayout.Toggle(p.FrontFormation.Value, "Follow in front (instead of behind)");
            p.Lamp.Value = GUILayout.Toggle(p.Lamp.Value, "Flashlight");
            p.Scout.Value = GUILayout.Toggle(p.Scout.Value, "Scout (nearby enemy warning)");
            p.AutoRecall.Value = GUILayout.Toggle(p.AutoRecall.Value, "Auto recall if separated");
            if (p.Scout.Value) GUILayout.Label(enemyDistance >= 0 ? "Enemy nearby: " + enemyDistance.ToString("0.0") + " m" : "No nearby enemy detected / API unavailable");
            network.Value = GUILayout.Toggle(network.Value, "Multiplayer visual sync (modded clients)");
            GUILayout.Space(8);
            GUILayout.Label("VANILLA CLIENT VISIBILITY (EXPERIMENTAL)");
            proxyEnabled.Value = GUILayout.Toggle(proxyEnabled.Value, "Enable stock drone stand-ins (host only)");
            if (!proxyEnabled.Value && nativeProxy.Count > 0) nativeProxy.Clear("Not paired");
            if (proxyEnabled.Value)
            {
                GUILayout.Label("Pair an idle stock Feather Drone you own. Other players see the drone, not the custom bot.");
                GUILayout.Label(nativeProxy.Count + " paired • " + nativeProxy.Status);
                if (bots.Count > 0)
                {
                    // The chosen slot is clamped each frame, because the body count can drop from
                    // six to one while the window is open.
                    proxySlot = Mathf.Clamp(proxySlot, 0, bots.Count - 1);
                    var names = new string[bots.Count];
                    for (int i = 0; i < bots.Count; i++) names[i] = CompanionCatalog.Names[(int)bots[i].Kind];
                    proxySlot = GUILayout.SelectionGrid(proxySlot, names, 2);
                    GUI.enabled = nativeProxy.Available && owner != null;
                    if (GUILayout.Button("Pair nearest idle Feather Drone (2.5 m)"))
                    {
                        try { nativeProxy.Bind(bots[proxySlot], owner); }
                        catch (Exception ex) { nativeProxy.Clear("Native proxy API failed"); Logger.LogWarning("Native proxy bind failed: " + ex.Message); }
                    }
                    GUI.enabled = true;
                }
                if (GUILayout.Button("Unpair all stock drones")) nativeProxy.Clear("Not paired");
            }
            hud.Value = GUILayout.Toggle(hud.Value, "Show status HUD");
            GUILayout.Space(8); GUILayout.Label("QUICK COMMAND WHEEL");
            GUILayout.Label("Single wheel: 5 rings, 44 commands. Click center for settings.");
            wheelEnabled.Value = GUILayout.Toggle(wheelEnabled.Value, "Enable quick wheel (" + wheelKey.Value + ")");
            wheelHold.Value = GUILayout.Toggle(wheelHold.Value, "Hold to select (off = click to open)");
            if (GUILayout.Button("Save current profile")) { Config.Save(); status = "Profile saved"; }
            GUILayout.EndScrollView();
            GUILayout.Label("ESC or X to close • v2.10.6");
            GUI.DragWindow(new Rect(0, 0, window.width, 22));
        }
        /// <summary>
        /// Passes the value through Profile.Safe with the given fallback and range before showing
        /// it, so the label and the slider both show a usable number.
        /// </summary>
        private static float Slider(string title, float value, float min, float max, float fallback)
        {
            value = Profile.Safe(value, fallback, min, max);
            GUILayout.Label(title + ": " + value.ToString("0.00")); return GUILayout.HorizontalSlider(value, min, max);
        }
        private static void SetCapeColor(Profile p, float r, float g, float b) { p.CapeR.Value = r; p.CapeG.Value = g; p.CapeB.Value = b; }
        private static void SetColor(Profile p, float r, float g, float b) { p.R.Value = r; p.G.Value = g; p.B.Value = b; }
        /// <summary>
        /// Unsubscribes from scene changes and destroys the header texture created in Awake, after
        /// the same teardown as disabling.
        /// </summary>
        private void OnDestroy()
        {
            combat.Stop("OFF"); StopAll(); SceneManager.activeSceneChanged -= SceneChanged; SetMenu(false); wheel.Dispose(); sync.Withdraw(); sync.Reset(); DestroyBot();
            if (header != null) Destroy(header);
        }
    }
}
