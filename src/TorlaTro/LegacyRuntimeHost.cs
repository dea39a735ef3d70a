/*
 * Runs as a script itself and, on each tick, uses reflection to find the scripts running in the
 * ScriptHookVDotNet script domain. It attaches an adapter to each script whose type, path and
 * SHA-256 file hash match an entry in LegacyBindings.Reviewed, but only while the two host files
 * also hash to the expected values. Commands queued by a BridgeServer are drained on this script's
 * tick. get_status is answered at once from the attached adapters. get_menu and invoke_menu are
 * handed to the matching adapter and run later on the target script's own tick, one at a time,
 * guarded by the executing flag that each adapter clears when it finishes, expires or is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TorlaTro {
    public sealed class LegacyRuntimeHost : GTA.Script {
        /// <summary>
        /// Includes non-public and static members, so reflection finds private fields, properties
        /// and methods of the host assembly and of attached scripts.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Started in the constructor and stopped on abort; the commands it queues are read only in
        /// TickHost.
        /// </summary>
        readonly BridgeServer server = new BridgeServer(51237);
        /// <summary>
        /// Keyed by ModId, so there is at most one adapter per mod; it is replaced when that mod's
        /// script instance changes.
        /// </summary>
        readonly Dictionary<string, LegacyAttached> attached = new Dictionary<string, LegacyAttached>();
        /// <summary>
        /// Game root folder, recomputed every tick as the parent of the folder holding this
        /// script's file.
        /// </summary>
        string folder;
        /// <summary>
        /// Throttles Poll to once every two seconds; the default value lets the first poll run
        /// immediately.
        /// </summary>
        DateTime nextFind;
        /// <summary>
        /// Set while a get_menu or invoke_menu command sits with an adapter; any further menu
        /// command is refused with BRIDGE_BUSY until the adapter's completion callback clears it.
        /// </summary>
        bool executing;

        /// <summary>
        /// On abort, every adapter is disposed, which unhooks it from its target script and fails
        /// its pending command.
        /// </summary>
        public LegacyRuntimeHost() {
            Interval = 10;
            Tick += TickHost;
            Aborted += (s, e) => { server.Stop(); foreach (LegacyAttached value in attached.Values) value.Dispose(); attached.Clear(); };
            server.Start();
        }

        /// <summary>
        /// Returns the file's SHA-256 as uppercase hex with no separators, e.g. bytes 0A 1F give
        /// "0A1F"; a missing file throws, and inside Poll that ends in TickHost detaching
        /// everything.
        /// </summary>
        internal static string Hash(string path) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }

        /// <summary>
        /// Reconciles the attached adapters with the scripts currently running, creating, replacing
        /// or disposing adapters as needed.
        /// </summary>
        void Poll() {
            if (DateTime.UtcNow < nextFind) return;
            nextFind = DateTime.UtcNow.AddSeconds(2);
            // A hash mismatch on either host file drops every adapter before any script is
            // inspected.
            if (Hash(Path.Combine(folder, "ScriptHookVDotNet2.dll")) != LegacyBindings.ApiHash
                || Hash(Path.Combine(folder, "ScriptHookVDotNet.asi")) != LegacyBindings.HostHash) { DetachAll(); return; }
            Assembly shvdn = null;
            // Dynamic assemblies are skipped because reading Location on them throws.
            foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies()) {
                if (!item.IsDynamic && string.Equals(Path.GetFileName(item.Location), "ScriptHookVDotNet.asi", StringComparison.OrdinalIgnoreCase)) { shvdn = item; break; }
            }
            if (shvdn == null) { DetachAll(); return; }
            // throwOnError is true, so a missing ScriptDomain type throws and TickHost's catch
            // detaches every adapter.
            Type domainType = shvdn.GetType("SHVDN.ScriptDomain", true);
            object domain = domainType.GetProperty("CurrentDomain", Flags).GetValue(null, null);
            IEnumerable scripts = domainType.GetProperty("RunningScripts", Flags).GetValue(domain, null) as IEnumerable;
            if (scripts == null) { DetachAll(); return; }

            // Collects the ModIds matched in this poll so that unmatched adapters can be removed
            // afterwards.
            var active = new HashSet<string>();
            foreach (object context in scripts) {
                // Each running-script context exposes its script through ScriptInstance; contexts
                // without a GTA.Script are ignored.
                GTA.Script script = context.GetType().GetProperty("ScriptInstance", Flags).GetValue(context, null) as GTA.Script;
                if (script == null) continue;
                foreach (LegacyModBinding candidate in LegacyBindings.Reviewed) {
                    // A binding listed as .ndll is compared as .dll against the running script's
                    // path, e.g. "x.ndll" becomes "x.dll", while the on-disk hash check below
                    // still uses the listed name.
                    string fileName = candidate.FileName.EndsWith(".ndll", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(candidate.FileName, ".dll") : candidate.FileName;
                    // A candidate matches only if all four hold: the type's full name, the full
                    // file path, the hash of the running file and the hash of the listed file.
                    if (script.GetType().FullName != candidate.ScriptType
                        || !string.Equals(Path.GetFullPath(script.Filename), Path.Combine(folder, "scripts", fileName), StringComparison.OrdinalIgnoreCase)
                        || Hash(script.Filename) != candidate.BinaryHash
                        || Hash(Path.Combine(folder, "scripts", candidate.FileName)) != candidate.BinaryHash) continue;
                    active.Add(candidate.ModId);
                    LegacyAttached old;
                    // A new adapter is built when none exists or the script instance has changed;
                    // the old one is disposed first. If the constructor throws, the exception
                    // reaches TickHost, which detaches all.
                    if (!attached.TryGetValue(candidate.ModId, out old) || old.Script != script) {
                        if (old != null) old.Dispose();
                        attached[candidate.ModId] = new LegacyAttached(candidate, script, folder);
                    }
                }
            }
            // Stale keys are gathered first because the dictionary cannot be modified while it is
            // being enumerated.
            var stale = new List<string>();
            foreach (KeyValuePair<string, LegacyAttached> item in attached) if (!active.Contains(item.Key)) { item.Value.Dispose(); stale.Add(item.Key); }
            foreach (string id in stale) attached.Remove(id);
        }

        /// <summary>
        /// Disposes every adapter, failing any pending command, then empties the map.
        /// </summary>
        void DetachAll() { foreach (LegacyAttached value in attached.Values) value.Dispose(); attached.Clear(); }

        void TickHost(object sender, EventArgs args) {
            // With no file name known yet, there is no folder to resolve and the whole tick is
            // skipped.
            if (string.IsNullOrEmpty(Filename)) return;
            folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Filename), ".."));
            // Any exception from Poll, such as a missing file or a reflection lookup that fails,
            // detaches every adapter.
            try { Poll(); } catch { DetachAll(); }
            // Fails commands that have waited more than three seconds because the target script
            // has not ticked.
            foreach (LegacyAttached value in attached.Values) value.Expire();

            QueuedCommand queued;
            // Handles at most ten commands per tick; the rest stay queued for later ticks.
            for (int i = 0; i < 10 && server.TryDequeueCommand(out queued); i++) {
                BridgeRequest request = queued.Request;
                if (request.cmd == "get_status") {
                    List<string> mods = new List<string>();
                    Dictionary<string, string[]> capabilities = new Dictionary<string, string[]>();
                    // Only Fresh adapters are reported, and invoke_menu is listed as a capability
                    // only when CanInvoke holds.
                    foreach (KeyValuePair<string, LegacyAttached> item in attached) if (item.Value.Fresh) {
                        mods.Add(item.Key); capabilities[item.Key] = item.Value.CanInvoke ? new[] { "get_menu", "invoke_menu" } : new[] { "get_menu" };
                    }
                    queued.Callback(BridgeResponse.Ok(request.id, new { protocol = 2, mod_folder = folder, dll_available = false, in_game = (bool?)null, mod_ids = new string[0], commands = new[] { "get_menu", "invoke_menu" }, online_mods = mods, capabilities = capabilities, read_only_mods = mods }));
                } else if (request.cmd != "get_menu" && request.cmd != "invoke_menu") {
                    queued.Callback(BridgeResponse.Fail(request.id, "UNSUPPORTED_COMMAND"));
                } else {
                    LegacyAttached connected;
                    // An unknown mod_id or an adapter that is not Fresh is refused with
                    // ADAPTER_UNVERIFIED.
                    if (!attached.TryGetValue(request.GetPayloadValue<string>("mod_id", ""), out connected) || !connected.Fresh) {
                        queued.Callback(BridgeResponse.Fail(request.id, "ADAPTER_UNVERIFIED")); continue;
                    }
                    if (executing) { queued.Callback(BridgeResponse.Fail(request.id, "BRIDGE_BUSY")); continue; }
                    executing = true;
                    // Enqueue only stores the command; it runs in the adapter's Tick, and the
                    // delegate clears executing whether it succeeds, fails, expires or is
                    // disposed.
                    connected.Enqueue(queued, delegate { executing = false; });
                }
            }
        }

        /// <summary>
        /// Adapter bound to one script instance. Its constructor checks the binding's fields and
        /// methods against the script's type and throws on any mismatch. It then hooks the script's
        /// Tick and Aborted events, so that menu reads and changes happen on that script's tick.
        /// </summary>
        sealed class LegacyAttached : IDisposable {
            internal readonly GTA.Script Script;
            readonly LegacyModBinding binding;
            readonly string folder;
            readonly FieldInfo menu;
            readonly LegacyMenuSchema schema;
            readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
            readonly Dictionary<string, MethodInfo> toggles = new Dictionary<string, MethodInfo>();
            DateTime sampled;
            DateTime queuedAt;
            bool known;
            bool disposed;
            QueuedCommand pending;
            Action completed;

            /// <summary>
            /// For example, if the target script stops ticking, the adapter stops being Fresh three
            /// seconds after its last sample.
            /// </summary>
            internal bool Fresh { get { return !disposed && known && (DateTime.UtcNow - sampled).TotalSeconds < 3; } }
            /// <summary>
            /// Uses the same test as ControlData's enabled flag: the mod has profile controls, or
            /// some control has a toggle, config field or action, or has inline support.
            /// </summary>
            internal bool CanInvoke { get {
                if (LegacyProfileControls.For(binding.ModId) != null) return true;
                foreach (LegacyControlBinding control in binding.Controls) if (control.Toggle != null || control.ConfigField != null || control.Action != null || LegacyInlineControls.Supports(binding.ModId, control.Id)) return true;
                return false;
            } }

            internal LegacyAttached(LegacyModBinding binding, GTA.Script script, string folder) {
                this.binding = binding; Script = script; this.folder = folder;
                Type type = script.GetType();
                schema = LegacyMenuSchema.For(binding.ModId);
                // MenuField is optional, but when it is named, the field must exist.
                menu = binding.MenuField == null ? null : type.GetField(binding.MenuField, Flags);
                if (schema == null || (binding.MenuField != null && menu == null)) throw new MissingFieldException();
                foreach (LegacyControlBinding control in binding.Controls) {
                    if (control.Field != null) {
                        FieldInfo field = type.GetField(control.Field, Flags);
                        if (field == null) throw new MissingFieldException();
                        // Field kinds must fit their types: bool to bool, int to int or short,
                        // float to double, enum to double or an enum type, and keybind to Keys,
                        // compared by full name. Other kinds are not checked.
                        if ((control.Kind == "bool" && field.FieldType != typeof(bool)) || (control.Kind == "int" && field.FieldType != typeof(int) && field.FieldType != typeof(short))
                            || (control.Kind == "float" && field.FieldType != typeof(double)) || (control.Kind == "enum" && field.FieldType != typeof(double) && !field.FieldType.IsEnum) || (control.Kind == "keybind" && field.FieldType.FullName != "System.Windows.Forms.Keys"))
                            throw new InvalidOperationException("LEGACY_SCHEMA");
                        fields[control.Id] = field;
                    }
                    if (control.Toggle != null) {
                        // Toggles must take no parameters and return void.
                        MethodInfo method = type.GetMethod(control.Toggle, Flags, null, Type.EmptyTypes, null);
                        if (method == null || method.ReturnType != typeof(void)) throw new MissingMethodException();
                        toggles[control.Id] = method;
                    }
                }
                Script.Tick += Tick; Script.Aborted += Abort;
            }

            /// <summary>
            /// Overwrites any earlier pending command; the host's executing flag keeps only one
            /// outstanding.
            /// </summary>
            internal void Enqueue(QueuedCommand command, Action done) { pending = command; queuedAt = DateTime.UtcNow; completed = done; }
            internal void Expire() {
                // A pending command is only failed once it is more than three seconds old.
                if (pending == null || (DateTime.UtcNow - queuedAt).TotalSeconds <= 3) return;
                QueuedCommand expired = pending; pending = null;
                expired.Callback(BridgeResponse.Fail(expired.Request.id, "ADAPTER_UNVERIFIED"));
                Action done = completed; completed = null; if (done != null) done();
            }
            /// <summary>
            /// With a menu field, the script is ready once that field is non-null; otherwise it is
            /// ready once any field holds an object whose runtime type name equals schema.MenuType.
            /// </summary>
            bool Ready { get {
                if (menu != null) return menu.GetValue(Script) != null;
                foreach (FieldInfo field in Script.GetType().GetFields(Flags)) {
                    object value = field.GetValue(Script);
                    if (value != null && value.GetType().FullName == schema.MenuType) return true;
                }
                return false;
            } }
            /// <summary>
            /// Actions have no value, enum-typed fields become ints, info becomes a string (null
            /// gives ""), and keybinds become enum names; an undefined keybind value throws
            /// LEGACY_SCHEMA.
            /// </summary>
            object Value(LegacyControlBinding control) {
                if (control.Kind == "action") return null;
                object value = fields[control.Id].GetValue(Script);
                if (control.Kind == "enum" && fields[control.Id].FieldType.IsEnum) return Convert.ToInt32(value);
                if (control.Kind == "info") return value == null ? "" : value.ToString();
                if (control.Kind == "keybind") { string name = Enum.GetName(fields[control.Id].FieldType, value); if (name == null) throw new InvalidOperationException("LEGACY_SCHEMA"); return name; }
                return value;
            }
            string Revision() { return Revision(Controls()); }
            /// <summary>
            /// Hex digest of the control list together with the binary hash, so any change in a
            /// control's data gives a different revision.
            /// </summary>
            string Revision(List<object> controls) { return BitConverter.ToString(NibMenuPaging.DigestControls(controls, binding.BinaryHash, "")).Replace("-", ""); }

            List<object> Controls() {
                var controls = new List<object>(); var used = new HashSet<string>();
                // InspectDetailed calls the delegate for each menu item. A binding control whose
                // mapped key equals the item key wins, each used at most once through used;
                // otherwise the mappers are tried in order and the first non-null result is taken.
                foreach (Dictionary<string, object> control in schema.InspectDetailed(Script, delegate(LegacyMenuSchema.ItemContext item) {
                    foreach (LegacyControlBinding candidate in binding.Controls) if (candidate.MenuKey != null && LegacyMappedOptions.Key(Script, candidate) == item.Key && used.Add(candidate.Id)) { Dictionary<string, object> data = ControlData(candidate); data["label"] = item.Label; data["path"] = item.Path; return new List<Dictionary<string, object>> { data }; }
                    return LegacyWatchModel.Map(Script, binding.ModId, schema, item) ?? LegacyEntryKeys.Map(Script, binding.ModId, schema, item) ?? LegacyProfileControls.Map(Script, binding.ModId, schema, item) ?? LegacyCriminalGarage.Map(Script, binding.ModId, item) ?? LegacyCriminalVehicles.Map(Script, binding.ModId, schema, item) ?? LegacyCriminalControls.Map(Script, binding.ModId, schema, item);
                })) controls.Add(control);
                // Controls without a MenuKey are added after the menu-derived ones.
                foreach (LegacyControlBinding control in binding.Controls) if (control.MenuKey == null) controls.Add(ControlData(control));
                foreach (Dictionary<string, object> control in LegacyWatchContext.Controls(Script, binding.ModId)) controls.Add(control);
                foreach (Dictionary<string, object> control in LegacyCriminalGarage.Controls(Script, binding.ModId)) controls.Add(control);
                if (binding.ModId == "nib_simple_meter") { var point = LegacyInlineControls.MeterPointInfo(Script); if (point != null) controls.Add(point); }
                // Going over NibMenuPaging.MaxItems throws instead of truncating the list.
                if (controls.Count > NibMenuPaging.MaxItems) throw new InvalidOperationException("LEGACY_MENU_LIMIT");
                // Adds a quickGroup to controls that lack one, based on their string id; for
                // example "crimevehicle:a" goes to vehicles, but "crimevehicle:a:delete:b" matches
                // no group.
                foreach (object value in controls) {
                    var entry = value as Dictionary<string, object>; object id;
                    if (entry != null && !entry.ContainsKey("quickGroup") && entry.TryGetValue("id", out id)) {
                        string identity = id as string; string group = null;
                        if (identity == null) continue;
                        if (identity == "gun.enabled" || identity == "mod.enabled" || identity == "time.stopped") group = "power";
                        else if (identity == "actors.clearEnemies" || identity == "actors.clearAllies" || identity == "drone.ally" || identity == "drone.enemy" || identity == "drone.killer" || identity == "drone.removeAll") group = "npc";
                        else if (identity == "coffin.transport" || identity == "drone.control" || identity == "drone.release" || (identity.StartsWith("crimevehicle:", StringComparison.Ordinal) && identity.IndexOf(":delete:", StringComparison.Ordinal) < 0)) group = "vehicles";
                        else if (identity == "coffin.start" || identity == "coffin.stop" || identity == "coffin.pedMode" || identity == "meter.new" || identity == "meter.point.add" || identity == "meter.point.remove" || identity == "drone.invasion" || identity == "drone.mute" || identity.StartsWith("watchctx:", StringComparison.Ordinal) || identity.StartsWith("crimeprofile:", StringComparison.Ordinal)) group = "skills";
                        else if (identity == "meter.draw.a" || identity == "meter.draw.b") group = "hud";
                        if (group != null) entry["quickGroup"] = group;
                    }
                }
                return controls;
            }
            Dictionary<string, object> ControlData(LegacyControlBinding control) {
                bool enabled = control.Toggle != null || control.ConfigField != null || control.Action != null || LegacyInlineControls.Supports(binding.ModId, control.Id);
                // enabled uses the CanInvoke test for this single control, and readOnly is its
                // inverse.
                var data = new Dictionary<string, object> { { "id", control.Id }, { "label", control.Label ?? "Tuỳ chọn" }, { "path", new[] { "Tuỳ chọn" } }, { "kind", control.Kind }, { "enabled", enabled }, { "readOnly", !enabled }, { "valueKnown", control.Kind != "action" }, { "applyMode", "live" } };
                if (control.Kind != "action") data.Add("value", Value(control));
                if (control.Minimum.HasValue) data.Add("min", control.Minimum.Value);
                if (control.Maximum.HasValue) data.Add("max", control.Maximum.Value);
                if (control.Kind == "enum") {
                    Type fieldType = fields[control.Id].FieldType;
                    if (fieldType.IsEnum) {
                        var options = new List<object>();
                        // Lists every enum member with its integer value and its name.
                        foreach (object value in Enum.GetValues(fieldType)) options.Add(new { value = Convert.ToInt32(value), label = Enum.GetName(fieldType, value) });
                        data.Add("options", options);
                    } else {
                        // Double-backed enum fields get a fixed pair of options.
                        data.Add("options", new[] { new { value = 0.1, label = "0.1" }, new { value = 0.2, label = "0.2" } });
                    }
                }
                return data;
            }
            /// <summary>
            /// Builds the controls once and derives the revision from that same list.
            /// </summary>
            object Snapshot() { var current = Controls(); return new { mod_id = binding.ModId, revision = Revision(current), visible = true, controls = current }; }

            void Tick(object sender, EventArgs args) {
                if (disposed) return;
                // Samples readiness on every tick, even with nothing pending; an exception marks
                // the adapter unknown and therefore not Fresh.
                try { known = Ready; sampled = DateTime.UtcNow; } catch { known = false; }
                if (pending == null) return;
                QueuedCommand queued = pending; pending = null;
                try {
                    // Checks freshness again after this tick's sample, together with the command's
                    // age.
                    if (!Fresh || DateTime.UtcNow.Subtract(queuedAt).TotalSeconds > 3) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
                    if (queued.Request.cmd == "invoke_menu") {
                        // The page must be valid for the current snapshot, and the client's
                        // revision must equal the current one, or MENU_STALE is returned.
                        BridgeRequest request = queued.Request; NibMenuPaging.ValidateSnapshotPage(Snapshot(), request);
                        if (request.GetPayloadValue<string>("revision", "") != Revision()) throw new InvalidOperationException("MENU_STALE");
                        string controlId = request.GetPayloadValue<string>("control_id", "");
                        // If several binding controls share an id, the last one wins.
                        LegacyControlBinding control = null; foreach (LegacyControlBinding candidate in binding.Controls) if (candidate.Id == controlId) control = candidate;
                        // The control must appear enabled in the current list, which also includes
                        // controls produced by the mappers.
                        bool available = false; foreach (Dictionary<string, object> current in Controls()) if ((string)current["id"] == controlId && Equals(current["enabled"], true)) available = true;
                        if (!available) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                        object requested = null; if (request.payload != null) request.payload.TryGetValue("value", out requested);
                        // Ids with no binding control go to the first mapper that recognises them,
                        // falling back to profile controls; bound controls use their action, then
                        // config field, then inline support, then toggle.
                        if (control == null && LegacyWatchModel.Recognizes(controlId)) LegacyWatchModel.Invoke(Script, binding.ModId, schema, controlId, requested);
                        else if (control == null && LegacyEntryKeys.Recognizes(controlId)) LegacyEntryKeys.Invoke(Script, binding.ModId, schema, controlId, requested);
                        else if (control == null && LegacyWatchContext.Recognizes(controlId)) LegacyWatchContext.Invoke(Script, binding.ModId, controlId, requested);
                        else if (control == null && LegacyCriminalVehicles.Recognizes(controlId)) LegacyCriminalVehicles.Invoke(Script, binding.ModId, schema, controlId, requested, request.GetPayloadValue<bool>("confirmed", false));
                        else if (control == null && LegacyCriminalGarage.Recognizes(controlId)) LegacyCriminalGarage.Invoke(Script, binding.ModId, controlId, requested);
                        else if (control == null && LegacyCriminalControls.Recognizes(controlId)) LegacyCriminalControls.Invoke(Script, binding.ModId, schema, controlId, requested);
                        else if (control == null) LegacyProfileControls.Invoke(Script, binding.ModId, schema, controlId, requested);
                        else if (control.Action != null) LegacyMappedOptions.InvokeAction(Script, control, requested);
                        else if (control.ConfigField != null) LegacyMappedOptions.Invoke(Script, control, requested);
                        else if (LegacyInlineControls.Supports(binding.ModId, controlId)) LegacyInlineControls.Invoke(Script, binding, control, requested);
                        else {
                            // The toggle is invoked once, only if the field differs from the
                            // requested bool, then re-read: e.g. a field that is false with true
                            // requested stays false after the toggle, so RESULT_UNVERIFIED is
                            // returned.
                            MethodInfo method; if (!toggles.TryGetValue(controlId, out method) || !(requested is bool)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                            bool expected = (bool)requested;
                            if ((bool)fields[controlId].GetValue(Script) != expected) method.Invoke(Script, null);
                            if ((bool)fields[controlId].GetValue(Script) != expected) throw new InvalidOperationException("RESULT_UNVERIFIED");
                        }
                        // After a change, the new display values are written back into the
                        // script's menu items through schema.UpdateValue, including the coupled
                        // field's value.
                        if (control != null && control.MenuKey != null && control.Kind != "action") schema.UpdateValue(Script, LegacyMappedOptions.Key(Script, control), LegacyInlineControls.DisplayValue(Script, control.Id, Value(control)));
                        if (control != null && control.Action != null && control.Action.EndsWith(".sound", StringComparison.Ordinal)) schema.UpdateValue(Script, LegacyMappedOptions.Key(Script, control), LegacyMappedOptions.SoundValue(Script, control.Action));
                        if (control != null && control.Coupled != null) { FieldInfo field = Script.GetType().GetField(control.Coupled.Field, Flags); schema.UpdateValue(Script, LegacyMappedOptions.Key(Script, control.Coupled), field.GetValue(Script)); }
                    }
                    // Both commands answer with a fresh snapshot. An InvalidOperationException's
                    // message becomes the error code, any other exception becomes
                    // LEGACY_HANDLER_FAILED, and finally releases the host's busy flag.
                    queued.Callback(BridgeResponse.Ok(queued.Request.id, new { mod_folder = folder, menu = Snapshot() }));
                } catch (Exception ex) { queued.Callback(BridgeResponse.Fail(queued.Request.id, ex is InvalidOperationException ? ex.Message : "LEGACY_HANDLER_FAILED")); }
                finally { Action done = completed; completed = null; if (done != null) done(); }
            }
            /// <summary>
            /// Runs when the target script aborts, so its adapter stops being Fresh at once.
            /// </summary>
            void Abort(object sender, EventArgs args) { Dispose(); }
            /// <summary>
            /// Repeated calls do nothing. Dispose unhooks from the target script, fails the pending
            /// command with ADAPTER_UNAVAILABLE and runs the completion callback so the host is no
            /// longer busy.
            /// </summary>
            public void Dispose() {
                if (disposed) return; disposed = true; known = false;
                Script.Tick -= Tick; Script.Aborted -= Abort;
                if (pending != null) { pending.Callback(BridgeResponse.Fail(pending.Request.id, "ADAPTER_UNAVAILABLE")); pending = null; }
                Action done = completed; completed = null; if (done != null) done();
            }
        }
    }
}
