/*
 * Runs a local command bridge inside the game's script loop. TorlaTroScript reads an optional port
 * from scripts/TorlaTro.ini and starts a BridgeServer. On each tick it polls the adapters and
 * drains at most 20 queued requests, sending adapter commands to NibAdapterCoordinator, status
 * requests to its Status, and the rest to NibController. The coordinator admits one operation at a
 * time under a lock and refuses to stack two active powers. A switch from one mod's power to
 * another runs prepare_suit on the destination, then release_power_keep_ped on the old mod, then a
 * settle wait checked in Poll, and only then the original command; Finish ends every path and
 * timestamps a successful teardown.
 */
using System;
using System.IO;
using GTA;
using GTA.Native;
using GTA.Math;

namespace TorlaTro
{
    /// <summary>
    /// Game-script entry point: the constructor wires the controller, the coordinator and the
    /// server, and the tick handler moves requests from the server queue onto the game thread.
    /// </summary>
    public class TorlaTroScript : Script
    {
        private readonly BridgeServer _server;
        private readonly NibController _controller;
        private readonly NibAdapterCoordinator _adapters;
        private readonly string _logPath;
        /// <summary>
        /// Serializes appends, because Log is handed to both the server and the coordinator and can
        /// be called from the server thread as well as the game thread.
        /// </summary>
        private readonly object _logLock = new object();
        /// <summary>
        /// MinValue makes the first tick run dead-handle cleanup at once.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;

        public TorlaTroScript()
        {
            // Script.Interval is in milliseconds, so ticks are requested about 10 ms apart.
            Interval = 10;
            _logPath = Path.Combine("scripts", "TorlaTro.log");

            // Used when the ini file is missing, unreadable or has no parsable Port= line.
            int port = 51236;
            string configPath = Path.Combine("scripts", "TorlaTro.ini");
            if (File.Exists(configPath)) {
                try {
                    foreach (var line in File.ReadAllLines(configPath)) {
                        var t = line.Trim();
                        // The match is case-insensitive and the last valid line wins. Example: "
                        // port=6000 " trims to "port=6000", and Substring(5) yields 6000; "Port =
                        // 6000" does not match, because of the space before '='.
                        if (t.StartsWith("Port=", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(t.Substring(5), out int p)) port = p;
                    }
                } catch { }
            }

            _controller = new NibController();
            // Passing Log lets the adapters write to the same file.
            _adapters = new NibAdapterCoordinator(Log);
            _server = new BridgeServer(port);
            // Subscribed before Start so that messages raised during startup are captured.
            _server.OnLog += Log;

            Tick += OnTick;
            Aborted += OnAborted;
            _server.Start();
            Log("TorlaTro protocol 2 initialized on port " + port + "; pinned author adapters");
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Recomputed every tick as the parent of the script's folder. Example: Filename
            // C:\G\scripts\TorlaTro.dll gives C:\G. If Filename is empty, the previous value is
            // kept.
            if (!string.IsNullOrEmpty(this.Filename)) {
                _controller.GameFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(this.Filename), ".."));
            }

            // Runs before the queue is drained, so pending handoff, settle and held-command steps
            // advance on every tick even when no new request arrives.
            _adapters.Poll(_controller.GameFolder);

            QueuedCommand queued;
            int processedThisTick = 0;
            // Requests beyond 20 stay queued for the next tick, which bounds the work done in a
            // single tick.
            while (processedThisTick < 20 && _server.TryDequeueCommand(out queued))
            {
                processedThisTick++;
                try
                {
                    // Adapter commands must run between native callbacks on the
                    // game thread; never execute them on the server thread.
                    if (queued.Request.cmd == "set_suit" || queued.Request.cmd == "remove_power" || queued.Request.cmd == "inspect_batman_menu" || queued.Request.cmd == "diag_batman_hotkeys" || queued.Request.cmd == "diag_batman_huds" || queued.Request.cmd == "diag_nib_hotkeys" || queued.Request.cmd == "diag_batman_snapshot" || queued.Request.cmd == "diag_batman_diff" || queued.Request.cmd == "diag_power_select" || queued.Request.cmd == "dump_author_menu" || queued.Request.cmd == "diag_author_menus" || queued.Request.cmd == "get_menu" || queued.Request.cmd == "invoke_menu")
                    {
                        // The coordinator answers through the request's callback, possibly ticks
                        // later, so the direct reply below is skipped.
                        _adapters.Enqueue(queued);
                        continue;
                    }
                    // Only get_status and status are answered from coordinator state; every other
                    // request runs synchronously on NibController.
                    BridgeResponse response = queued.Request.cmd == "get_status" || queued.Request.cmd == "status" ? BridgeResponse.Ok(queued.Request.id, _adapters.Status(_controller.GameFolder)) : _controller.ExecuteCommand(queued.Request);
                    if (queued.Callback != null)
                        queued.Callback(response);
                }
                catch (Exception ex)
                {
                    // A thrown command still gets a Fail reply carrying the exception message, so
                    // the client is not left waiting.
                    Log("Error executing command: " + ex.Message);
                    if (queued.Callback != null)
                        queued.Callback(BridgeResponse.Fail(queued.Request.id, ex.Message));
                }

                if (processedThisTick > 20) break;
            }

            // Dead-handle cleanup runs at most about once every 3 seconds, measured on the local
            // clock.
            if ((DateTime.Now - _lastCleanup).TotalSeconds > 3.0)
            {
                _lastCleanup = DateTime.Now;
                _controller.AiManager.CleanDeadHandles();
            }
        }

        private void OnAborted(object sender, EventArgs e)
        {
            // The server stops first, so no new requests arrive while the coordinator fails any
            // in-flight operation with BRIDGE_CLOSED and the AI lists are cleared. Exceptions are
            // swallowed so the final log line is still written.
            Log("TorlaTro stopping...");
            try {
                _server.Stop();
                _adapters.Dispose();
                _controller.AiManager.ClearAllEnemies();
                _controller.AiManager.ClearAllKillers();
            } catch { }
            Log("TorlaTro stopped cleanly.");
        }

        /// <summary>
        /// Appends one timestamped line, with milliseconds, under the lock; any I/O error is
        /// dropped, so logging never throws into its callers.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                lock (_logLock)
                {
                    string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}", DateTime.Now, message);
                    File.AppendAllText(_logPath, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    // One pinned adapter may own a preserved pedestrian at a time. Teardown and handoff are
    // serialized and fail closed on timeout or missing state proof.
    internal sealed class NibAdapterCoordinator : IDisposable
    {
        /// <summary>
        /// Held apart from mods; its id, BatmanAdapter.ModId, is checked first in every routing and
        /// capability decision.
        /// </summary>
        private readonly BatmanAdapter batman;
        /// <summary>
        /// One adapter per Reviewed entry, keyed by the entry's ModId.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, MultiModAdapter> mods =
            new System.Collections.Generic.Dictionary<string, MultiModAdapter>();
        /// <summary>
        /// Guards operation, the handoff fields, the settle counters, held and the teardown stamps.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// The single admitted command. While it is non-null, Enqueue rejects with BRIDGE_BUSY;
        /// only Finish clears it.
        /// </summary>
        private QueuedCommand operation;
        /// <summary>
        /// The original command, waiting in Poll for the old mod's teardown to be observed; it is
        /// set by the release callback in BeginHandoff.
        /// </summary>
        private QueuedCommand continuation;
        /// <summary>
        /// Set once prepare_suit succeeds; the next Poll consumes it, together with
        /// preparedPrevious and preparedModel, to start the handoff.
        /// </summary>
        private QueuedCommand prepared;
        private string preparedPrevious;
        private int preparedModel;
        /// <summary>
        /// Id of the mod being torn down; retireStarted starts its TeardownTimeoutSeconds budget.
        /// </summary>
        private string retiring;
        private DateTime retireStarted;
        private bool stopped;
        /// <summary>
        /// The same 5-second limit bounds both the continuation wait in Poll and the held-command
        /// wait in ReleaseHeld.
        /// </summary>
        internal const int TeardownTimeoutSeconds = 5;

        // Observed teardown does not end on its native response. Hold the
        // next destructive handoff for a bounded window of polls and
        // re-verify that every owner stayed down.
        internal int SettleTicks = 6;
        /// <summary>
        /// Both this span and SettleTicks must elapse, in Poll and in ReleaseHeld alike.
        /// </summary>
        internal int SettleMs = 250;
        /// <summary>
        /// Counts Poll calls. teardownTick -1 means no successful teardown has been recorded, so
        /// InSettleAfterTeardown returns false.
        /// </summary>
        private long pollTicks;
        private long teardownTick = -1;
        private DateTime teardownAt = DateTime.MinValue;
        /// <summary>
        /// Consecutive polls in which the retiring mod read Known and not Active; any other reading
        /// resets it to 0.
        /// </summary>
        private int settleCount;
        private DateTime settleSince = DateTime.MinValue;
        /// <summary>
        /// A first power enable deferred during the settle window; heldSince starts its timeout.
        /// </summary>
        private QueuedCommand held;
        private DateTime heldSince;

        internal NibAdapterCoordinator(System.Action<string> log)
        {
            batman = new BatmanAdapter(log);
            // Dictionary.Add throws if two Reviewed entries share a ModId.
            foreach (MultiModBinding b in MultiModBindings.Reviewed)
                mods.Add(b.ModId, new MultiModAdapter(b, log));
        }

        /// <summary>
        /// Reads fresh states on every call, BatmanAdapter first and then the mods in dictionary
        /// order.
        /// </summary>
        private System.Collections.Generic.List<MultiModState> States()
        {
            var states = new System.Collections.Generic.List<MultiModState> { batman.ReadState() };
            foreach (MultiModAdapter a in mods.Values) states.Add(a.ReadState());
            return states;
        }

        private bool ManagesPlayerPower(string modId)
        {
            // BatmanAdapter always counts as managing power; an unknown id counts as not managing.
            return modId == BatmanAdapter.ModId || (mods.ContainsKey(modId) && mods[modId].ManagesPlayerPower);
        }

        private bool HasCapability(string modId, string capability)
        {
            // BatmanAdapter's capabilities are fixed to these two; other mods use their adapter's
            // Capabilities, and unknown ids have none.
            if (modId == BatmanAdapter.ModId)
                return capability == "set_suit" || capability == "release_power_keep_ped";
            return mods.ContainsKey(modId) &&
                   Array.IndexOf(mods[modId].Capabilities, capability) >= 0;
        }

        private static bool EnablesPower(QueuedCommand command)
        {
            object value;
            // && binds tighter than ||: set_suit always enables; invoke_menu enables only for
            // control power.enabled with a boxed bool true. Example: value "true" as a string is
            // not bool, so the result is false.
            return command.Request.cmd == "set_suit" ||
                   command.Request.cmd == "invoke_menu" &&
                   command.Request.GetPayloadValue<string>("control_id", "") == "power.enabled" &&
                   command.Request.payload != null &&
                   command.Request.payload.TryGetValue("value", out value) &&
                   value is bool && (bool)value;
        }

        internal void Poll(string folder)
        {
            // After Dispose nothing advances.
            if (stopped) return;
            batman.Poll(folder);
            foreach (MultiModAdapter a in mods.Values) a.Poll(folder);

            ++pollTicks;
            ReleaseHeld();

            QueuedCommand begin = null;
            string previous = null;
            int model = 0;
            lock (gate) {
                // Cleared under the lock so it is consumed once; BeginHandoff then runs outside
                // this lock.
                if (prepared != null) {
                    begin = prepared;
                    previous = preparedPrevious;
                    model = preparedModel;
                    prepared = null;
                    preparedPrevious = null;
                }
            }
            if (begin != null) {
                BeginHandoff(begin, previous, model);
                // A poll that starts a handoff does not also evaluate a continuation.
                return;
            }

            QueuedCommand next = null;
            string failureCode = null;
            lock (gate) {
                if (continuation != null) {
                    System.Collections.Generic.List<MultiModState> states = States();
                    MultiModState old = states.Find(s => s.ModId == retiring);
                    // If the old mod is no longer attached, its teardown cannot be verified, so
                    // the waiting command fails.
                    if (old == null || !old.Attached) {
                        failureCode = "PREVIOUS_MOD_UNLOADED";
                    } else if (old.Known && !old.Active) {
                        if (settleCount == 0) settleSince = DateTime.UtcNow;
                        ++settleCount;
                        // Require the observed teardown to hold for a poll window AND a
                        // wall-clock span, then re-verify every power owner; the destination
                        // may have been torn down by the game during the hold.
                        if (settleCount > SettleTicks &&
                            (DateTime.UtcNow - settleSince).TotalMilliseconds >= SettleMs) {
                            // The old mod is included in this check, so every present power mod
                            // must be attached, known and inactive before the original command is
                            // dispatched.
                            foreach (MultiModState s in states) {
                                if ((s.Loaded || s.Attached) && ManagesPlayerPower(s.ModId) &&
                                    (!s.Attached || !s.Known || s.Active)) {
                                    failureCode = "POWER_STATE_CHANGED";
                                    break;
                                }
                            }
                            next = continuation;
                            continuation = null;
                            retiring = null;
                            settleCount = 0;
                        } else if ((DateTime.UtcNow - retireStarted).TotalSeconds > TeardownTimeoutSeconds)
                            failureCode = "TEARDOWN_UNVERIFIED";
                    } else {
                        // A poll where the old mod is still active or unknown breaks the streak.
                        // The timeout still counts from retireStarted, not from the last reset.
                        settleCount = 0;
                        if ((DateTime.UtcNow - retireStarted).TotalSeconds > TeardownTimeoutSeconds)
                            failureCode = "TEARDOWN_UNVERIFIED";
                    }
                    // On any failure, the waiting command is taken out so Finish can fail it with
                    // that code.
                    if (failureCode != null && continuation != null) {
                        next = continuation;
                        continuation = null;
                        settleCount = 0;
                    }
                }
            }
            // Dispatch and Finish run outside the lock; on success, the original command goes to
            // its destination adapter, and that adapter's reply ends the operation.
            if (next != null) {
                if (failureCode != null) Finish(next, BridgeResponse.Fail(next.Request.id, failureCode));
                else Dispatch(next, response => Finish(next, response));
            }
        }

        /// <summary>
        /// attached_power_mods lists present power-managing mods, whether or not they are attached.
        /// verified turns false if any of them is not both attached and known, if two are active,
        /// if an operation is in flight, or if none is present. In that case power_active and the
        /// active fields are null.
        /// </summary>
        internal object Status(string folder)
        {
            System.Collections.Generic.List<MultiModState> states = States();
            var attached = new System.Collections.Generic.List<string>();
            var loaded = new System.Collections.Generic.List<string>();
            var managed = new System.Collections.Generic.List<string>();
            var commands = new System.Collections.Generic.HashSet<string>();
            var caps = new System.Collections.Generic.Dictionary<string, string[]>();
            bool verified = true;
            MultiModState active = null;
            foreach (MultiModState s in states) {
                if (!s.Loaded && !s.Attached) continue;
                loaded.Add(s.ModId);
                if (ManagesPlayerPower(s.ModId)) {
                    attached.Add(s.ModId);
                    verified &= s.Attached && s.Known;
                    if (s.Attached && s.Known && s.Active) { if (active != null) verified = false; else active = s; }
                }
                if (s.Attached && s.Known) {
                    // BatmanAdapter reports a fixed list of four commands; other mods report their
                    // capabilities minus release_power_keep_ped, which is only used inside a
                    // handoff.
                    string[] c = s.ModId == BatmanAdapter.ModId
                        ? new[] { "set_suit", "remove_power", "get_menu", "invoke_menu" }
                        : Array.FindAll(mods[s.ModId].Capabilities,
                                        item => item != "release_power_keep_ped");
                    caps.Add(s.ModId, c);
                    managed.Add(s.ModId);
                    foreach (string item in c) commands.Add(item);
                }
            }
            lock (gate) {
                verified &= operation == null;
            }
            verified &= attached.Count > 0;
            return new {
                protocol_version = 2, runtime_folder = folder, attached_power_mods = attached, verified,
                power_active = verified ? (bool?)(active != null) : null,
                active_power_mod_id = verified && active != null ? active.ModId : null,
                active_power_file = verified && active != null ? active.File : null,
                available_commands = commands, managed_power_mods = managed,
                commands_by_mod = caps, loaded_power_mods = loaded
            };
        }

        /// <summary>
        /// Checks run under the lock in this order: closed, busy, adapter not attached and known,
        /// and then, only for enabling commands, unsupported, unknown power state and multiple
        /// powers active. A missing mod_id reads as "" and matches no state, so it gets
        /// ADAPTER_UNVERIFIED.
        /// </summary>
        internal void Enqueue(QueuedCommand command)
        {
            string failureCode = null;
            MultiModState activeState = null;
            string modId = command.Request.GetPayloadValue<string>("mod_id", "");
            System.Collections.Generic.List<MultiModState> states = States();
            lock (gate) {
                if (stopped) failureCode = "BRIDGE_CLOSED";
                else if (operation != null) failureCode = "BRIDGE_BUSY";
                else if (!states.Exists(s => s.ModId == modId && s.Attached && s.Known))
                    failureCode = "ADAPTER_UNVERIFIED";
                else if (EnablesPower(command)) {
                    // An enabling invoke_menu needs the set_power capability.
                    string capability = command.Request.cmd == "set_suit" ? "set_suit" : "set_power";
                    if (!ManagesPlayerPower(modId) || !HasCapability(modId, capability))
                        failureCode = "COMMAND_UNSUPPORTED";
                    // Also records the single active power mod; activeState stays null for
                    // commands that do not enable power.
                    foreach (MultiModState s in states) {
                        if (failureCode != null) break;
                        if ((s.Loaded || s.Attached) && ManagesPlayerPower(s.ModId)) {
                            if (!s.Attached || !s.Known) failureCode = "POWER_STATE_UNKNOWN";
                            else if (s.Active) {
                                if (activeState != null) failureCode = "MULTIPLE_POWERS_ACTIVE";
                                else activeState = s;
                            }
                        }
                    }
                }
                // Claiming operation here is what makes any later Enqueue fail with BRIDGE_BUSY
                // until Finish.
                if (failureCode == null) operation = command;
            }
            if (failureCode != null) {
                if (command.Callback != null) command.Callback(BridgeResponse.Fail(command.Request.id, failureCode));
                return;
            }

            // Example: active File "A" and suit_file "B" on the same mod gives true, so the change
            // goes through a full teardown; "A" against "a" also differs, because the comparison
            // is ordinal.
            bool suitChange = activeState != null && activeState.ModId == modId &&
                              command.Request.cmd == "set_suit" &&
                              !string.Equals(activeState.File, command.Request.GetPayloadValue<string>("suit_file", ""), StringComparison.Ordinal) &&
                              HasCapability(modId, "release_power_keep_ped");
            if (activeState == null || activeState.ModId == modId && !suitChange) {
                // Same-mod re-enable runs in place. A first power after a teardown
                // waits out the teardown's settle window first, so the native
                // dispose of the old power cannot land inside its initialization.
                if (activeState == null && EnablesPower(command) && InSettleAfterTeardown()) {
                    lock (gate) {
                        if (operation == command) {
                            held = command;
                            heldSince = DateTime.UtcNow;
                        }
                    }
                    return;
                }
                // Finish on the adapter's reply clears operation.
                Dispatch(command, response => Finish(command, response));
                return;
            }
            // The old power can be removed while keeping the ped only if its owner supports that
            // step.
            if (!HasCapability(activeState.ModId, "release_power_keep_ped")) {
                Finish(command, BridgeResponse.Fail(command.Request.id, "TEARDOWN_UNSUPPORTED"));
                return;
            }
            // Without the recorded model, the ped could not be restored after the old power is
            // released.
            if (activeState.OriginalModelHash == null) {
                Finish(command, BridgeResponse.Fail(command.Request.id, "ORIGINAL_MODEL_UNKNOWN"));
                return;
            }

            string previousId = activeState.ModId;
            int originalModel = activeState.OriginalModelHash.Value;
            // An enabling invoke_menu starts the handoff immediately; set_suit first has the
            // destination prepare the suit.
            if (command.Request.cmd != "set_suit") {
                BeginHandoff(command, previousId, originalModel);
                return;
            }

            // Reuses the request id with a shallow copy of the payload, so the copy still routes
            // to the destination through mod_id.
            var prepare = new QueuedCommand {
                Request = new BridgeRequest { id = command.Request.id, cmd = "prepare_suit",
                    payload = new System.Collections.Generic.Dictionary<string, object>(command.Request.payload) }
            };
            // A failed prepare ends the operation with the prepare reply. A success stores the
            // handoff for the next Poll, unless the bridge stopped or the operation changed in the
            // meantime.
            Dispatch(prepare, response => {
                if (!response.success) { Finish(command, response); return; }
                lock (gate) {
                    if (stopped || operation != command) return;
                    prepared = command;
                    preparedPrevious = previousId;
                    preparedModel = originalModel;
                }
            });
        }

        /// <summary>
        /// Finish uses this test to stamp teardownTick and teardownAt, and only for a successful
        /// reply.
        /// </summary>
        private static bool IsTeardown(QueuedCommand command)
        {
            string c = command.Request.cmd;
            if (c == "remove_power" || c == "release_power_keep_ped") return true;
            object v;
            return c == "invoke_menu" &&
                   command.Request.GetPayloadValue<string>("control_id", "") == "power.enabled" &&
                   command.Request.payload != null &&
                   command.Request.payload.TryGetValue("value", out v) &&
                   v is bool && !(bool)v;
        }

        private bool InSettleAfterTeardown()
        {
            lock (gate) {
                // Returns true while either bound is still running, so both must pass before a
                // first enable proceeds. Example: teardownTick 100, pollTicks 104 is inside;
                // pollTicks 107 with 300 ms elapsed is outside.
                return (SettleTicks > 0 || SettleMs > 0) && teardownTick >= 0 &&
                       (pollTicks - teardownTick <= SettleTicks ||
                        (DateTime.UtcNow - teardownAt).TotalMilliseconds < SettleMs);
            }
        }

        private void ReleaseHeld()
        {
            QueuedCommand run = null;
            string failure = null;
            lock (gate) {
                if (held == null) return;
                // A held command that is no longer the operation is dropped silently.
                if (stopped || operation != held) {
                    held = null;
                    return;
                }
                // Once settled, every present power mod must be attached, known and inactive, or
                // the command fails with POWER_STATE_CHANGED.
                if (pollTicks - teardownTick > SettleTicks &&
                    (DateTime.UtcNow - teardownAt).TotalMilliseconds >= SettleMs) {
                    run = held;
                    held = null;
                    foreach (MultiModState s in States())
                        if ((s.Loaded || s.Attached) && ManagesPlayerPower(s.ModId) &&
                            (!s.Attached || !s.Known || s.Active)) {
                            failure = "POWER_STATE_CHANGED";
                            break;
                        }
                } else if ((DateTime.UtcNow - heldSince).TotalSeconds > TeardownTimeoutSeconds) {
                    run = held;
                    held = null;
                    failure = "TEARDOWN_UNVERIFIED";
                }
            }
            if (run == null) return;
            if (failure != null) Finish(run, BridgeResponse.Fail(run.Request.id, failure));
            else Dispatch(run, response => Finish(run, response));
        }

        /// <summary>
        /// Re-checks under the lock that the old mod is still attached, known, active and on the
        /// same original model, that the destination is attached and known, and that no other power
        /// mod is active or unverified. If so, it releases the old power and parks the command as
        /// continuation for Poll.
        /// </summary>
        private void BeginHandoff(QueuedCommand command, string oldId, int originalModel)
        {
            string failureCode = null;
            string modId = command.Request.GetPayloadValue<string>("mod_id", "");
            lock (gate) {
                if (stopped || operation != command) return;
                System.Collections.Generic.List<MultiModState> states = States();
                MultiModState old = states.Find(s => s.ModId == oldId);
                MultiModState destination = states.Find(s => s.ModId == modId);
                if (old == null || !old.Attached || !old.Known || !old.Active ||
                    old.OriginalModelHash != originalModel || destination == null ||
                    !destination.Attached || !destination.Known)
                    failureCode = "POWER_STATE_CHANGED";
                // A third power that somehow went active would escape both the
                // teardown and the single-power check; refuse rather than stack.
                foreach (MultiModState s in states)
                    if ((s.Loaded || s.Attached) && ManagesPlayerPower(s.ModId) &&
                        (!s.Attached || !s.Known || (s.ModId != oldId && s.Active)))
                        failureCode = "POWER_STATE_CHANGED";
            }
            if (failureCode != null) {
                Finish(command, BridgeResponse.Fail(command.Request.id, failureCode));
                return;
            }
            // Dispatch copies this onto the request it hands to the destination adapter.
            command.RestoreModelHash = originalModel;
            // The payload carries only the old mod's id, so Dispatch routes the release to that
            // mod.
            var release = new QueuedCommand {
                Request = new BridgeRequest { id = command.Request.id, cmd = "release_power_keep_ped",
                    payload = new System.Collections.Generic.Dictionary<string, object> { { "mod_id", oldId } } }
            };
            Dispatch(release, response => {
                if (!response.success) { Finish(command, response); return; }
                lock (gate) {
                    if (stopped || operation != command) return;
                    // Setting continuation and retiring together is what lets Poll start checking
                    // the teardown.
                    continuation = command;
                    retiring = oldId;
                    retireStarted = DateTime.UtcNow;
                }
            });
        }

        private void Dispatch(QueuedCommand command, System.Action<BridgeResponse> callback)
        {
            // A wrapper with the coordinator's callback, so adapter replies come back here rather
            // than straight to the client.
            var request = new QueuedCommand { Request = command.Request, Callback = callback,
                                               RestoreModelHash = command.RestoreModelHash };
            if (command.Request.GetPayloadValue<string>("mod_id", "") == BatmanAdapter.ModId)
                batman.Enqueue(request);
            else if (mods.ContainsKey(command.Request.GetPayloadValue<string>("mod_id", "")))
                mods[command.Request.GetPayloadValue<string>("mod_id", "")].Enqueue(request);
            else callback(BridgeResponse.Fail(command.Request.id, "ADAPTER_UNVERIFIED"));
        }

        private void Finish(QueuedCommand expected, BridgeResponse response)
        {
            QueuedCommand finished;
            lock (gate) {
                // Replies for a command that is no longer the operation, whether late or
                // duplicate, are ignored.
                if (operation != expected) return;
                finished = operation;
                operation = null;
                continuation = null;
                retiring = null;
                prepared = null;
                preparedPrevious = null;
                held = null;
                settleCount = 0;
                if (response != null && response.success && IsTeardown(finished)) {
                    teardownTick = pollTicks;
                    teardownAt = DateTime.UtcNow;
                }
            }
            // The client callback runs outside the lock.
            if (finished != null && finished.Callback != null) finished.Callback(response);
        }

        public void Dispose()
        {
            // Set first, so Poll stops advancing and pending callbacks return early; the in-flight
            // operation is then failed with BRIDGE_CLOSED.
            stopped = true;
            batman.Dispose();
            foreach (MultiModAdapter a in mods.Values) a.Dispose();
            QueuedCommand running;
            lock (gate) { running = operation; }
            if (running != null) Finish(running, BridgeResponse.Fail(running.Request.id, "BRIDGE_CLOSED"));
        }
    }
}
