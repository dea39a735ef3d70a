/*
 * Reads a mod's menu objects by reflection, exposes their rows as host controls and writes values
 * back through a mapped config field, an ini control or key presses replayed into the script's
 * keyboard queue. A read matches a pin by mod id and binary hash, binds the discovered layout
 * (cached per assembly), gathers menus, picks the main Options menu and fills one ItemRow per item
 * with a digest id. Map ties value rows to config or ini targets, Controls renders them, and
 * Invoke writes and then re-reads to verify. Key-press writes run as a polled PendingPress that
 * restores the menu afterwards, one per script at a time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorlaTro {
    // The read path for a mod's in-game author menu. Everything here is
    // per-mod opt-in by a reviewed compiled-layout pin: no scanning, no
    // heuristic fallback for unpinned binaries. A mod that isn't pinned, or
    // whose layout or header-getter token has changed, exposes no rows.
    static internal class NibAuthorMenu {
        /// <summary>
        /// Marks author-menu control ids. Handles tests for it, and Read builds every row id as
        /// this prefix, then an 8-hex menu digest, ":" and a 10-hex slot digest.
        /// </summary>
        internal const string Prefix = "am:";
        /// <summary>
        /// Registry entries read by the default, narrow menu scan; the wide rescan uses
        /// MaxMenusWide instead.
        /// </summary>
        const int MaxMenus = 64;
        /// <summary>
        /// Per-menu page and per-page item caps used by every loop that walks a menu, so a very
        /// large list only costs a bounded read.
        /// </summary>
        const int MaxPages = 64;
        const int MaxItems = 512;
        /// <summary>
        /// Length cap applied by Clean to every mod-supplied string.
        /// </summary>
        const int MaxText = 240;
        /// <summary>
        /// Index base for menus held outside the registry. Registry indexes stay below MaxMenusWide
        /// (512), so an index of 1000 or more always denotes a script-held menu: the first is 1000,
        /// the next 1001.
        /// </summary>
        internal const int ExtraBase = 1000;
        /// <summary>
        /// At most this many script-held menus are added per scan; AddExtra ignores any beyond it.
        /// </summary>
        const int MaxExtraMenus = 32;
        /// <summary>
        /// Only the first 16 entries of a list-typed script field are checked for menus.
        /// </summary>
        const int MaxHeldList = 16;
        internal const int MaxMenusWide = 512;
        /// <summary>
        /// Deep walk limits: total nodes dequeued, levels below the script object, and entries
        /// taken from each list or dictionary.
        /// </summary>
        const int MaxDeepNodes = 4000;
        const int MaxDeepDepth = 4;
        const int MaxDeepList = 32;
        /// <summary>
        /// Caps both the step distance one numeric write may request and the total key presses one
        /// PendingPress may send.
        /// </summary>
        internal const int MaxNumericSteps = 200;
        /// <summary>
        /// Largest batch of presses sent in one wave, so a long move is observed between waves.
        /// </summary>
        const int MaxPressesPerWave = 25;
        /// <summary>
        /// Total time, counted from Prepare, that a numeric press may take before it fails as
        /// unverified.
        /// </summary>
        const int HardCapMs = 10000;

        /// <summary>
        /// Optional sink for diagnostic lines; Note swallows anything it throws.
        /// </summary>
        internal static Action<string> Log;

        /// <summary>
        /// One reviewed pin. FindPin matches ModId exactly and Hash case-insensitively, and Bind
        /// rejects the binary unless the discovered Signature and label getter token equal these
        /// values.
        /// </summary>
        internal sealed class Pin {
            public string ModId;
            public string Hash;          // uppercase SHA256 of the mod binary
            public string Signature;     // NibAuthorMenuSchema.Found.Signature
            public int LabelGetterToken; // header label getter — guards the one
                                         // behaviour the glue invokes
            public int OptionsMenuIndex = -1; // main Options menu index; -1 where
                                         // none was recorded (heuristic selection
                                         // remains)
        }

        // The known compiled-layout pins. A layout or token mismatch is a
        // schema miss (row absent, SCHEMA_CHANGED), never a wrong write.
        internal static readonly Pin[] Pins = new Pin[] {
            new Pin { ModId = "nib_batman",            Hash = "1F72D39DA7355AC168EB6B9CAF88BD14A7F594E0F07C7AAD243EA252D68FF5A7", Signature = "749533a7a8ee", LabelGetterToken = 100666827 },
            new Pin { ModId = "nib_chainsaw_weapon",   Hash = "2400D38BCFC51D55866ADACA3A653933508A8ECCCAF3AC7D5D190048E9C97E9B", Signature = "749533a7a8ee", LabelGetterToken = 100666914 },
            new Pin { ModId = "nib_chainsaw_man",      Hash = "377A3B35C00B938555872BA298F431DD3FDFFEC49C60C42CE6679AD9F53D176F", Signature = "749533a7a8ee", LabelGetterToken = 100666345 },
            new Pin { ModId = "nib_crysis_nanosuit",   Hash = "29EB2082134723C9E7DB59008240F415DBA7AD1124D681FB7FDC7FDE4AA1D81E", Signature = "f85037f9ad41", LabelGetterToken = 100665123 },
            new Pin { ModId = "nib_dragonball_z",      Hash = "FB4E570310AE207EBFD563F8292523811CEFB39E1197F6E4D4EF18A4E1D87ABB", Signature = "749533a7a8ee", LabelGetterToken = 100665380 },
            new Pin { ModId = "nib_god_of_war",        Hash = "B6568AAC9A4CD1718545B66A3CB05D9C066317C17A736E25DAF15517397656A4", Signature = "749533a7a8ee", LabelGetterToken = 100666639 },
            new Pin { ModId = "nib_green_goblin",      Hash = "66497600CFE6466C1EA637ED2CFB4296E419EC2F1D735012FD2B61E3A526D393", Signature = "f85037f9ad41", LabelGetterToken = 100665116 },
            new Pin { ModId = "nib_hulk",              Hash = "B8AB2589D0D95D3695CD249EF3519574C756733C8E54D79B621DFAAB1FF19533", Signature = "749533a7a8ee", LabelGetterToken = 100665672 },
            new Pin { ModId = "nib_ironman_endgame",   Hash = "50CFFB4F8175F21966AEA53C7565ED5D60D9CF13426A5D670087C470F1DC52D0", Signature = "749533a7a8ee", LabelGetterToken = 100665561 },
            new Pin { ModId = "nib_magneto",           Hash = "500F906F1EAA6BE21D8FC6DD9C039FBD7DE0597549C843E4CD1F54C0AADFB845", Signature = "749533a7a8ee", LabelGetterToken = 100665441 },
            new Pin { ModId = "nib_maneater",          Hash = "1DC3D8DE148C014B058F621560B1D51BE728CD0F5E4DAB60664AEA75181319FD", Signature = "749533a7a8ee", LabelGetterToken = 100665269 },
            new Pin { ModId = "nib_predator",          Hash = "BB21763824E1A7C27AA89F9C974348D127C3365CAF35D6DECD797C5DDE8CEF50", Signature = "749533a7a8ee", LabelGetterToken = 100665457 },
            new Pin { ModId = "nib_superman_v2",       Hash = "95BEBCCFB86CDC47029AABDC2014226EF7D6CD3B42D223B5F04485CE195BB568", Signature = "f85037f9ad41", LabelGetterToken = 100667042 },
            new Pin { ModId = "nib_the_flash",         Hash = "7C712FAF55FD9BEE3E8BB45E1D78DA5EBA014FC604493A4EC5D7DCB625BFF4C0", Signature = "749533a7a8ee", LabelGetterToken = 100665328 },
            new Pin { ModId = "nib_thanos_endgame",    Hash = "1EDAAC9B33E83B5FA0FCEB04610E84BE65D0991D89153BB5F89AC673815D867A", Signature = "749533a7a8ee", LabelGetterToken = 100666295 },
            new Pin { ModId = "nib_spiderman",         Hash = "6557F9B56D8A5D4D164C5B0AF0695C2AA4B9072D5100DC18008730F54704380C", Signature = "749533a7a8ee", LabelGetterToken = 100665747 },
            new Pin { ModId = "nib_thor",              Hash = "1C051BA8E26DD2BBE8779BB274156F43854C331290156352AF836B8869132AA0", Signature = "749533a7a8ee", LabelGetterToken = 100666221 },
            new Pin { ModId = "nib_hogwarts_wizardsv", Hash = "EC615AD60A39D04A74F7D562033967649F8308272D4E47C5CC98D6C99CCAD9A4", Signature = "749533a7a8ee", LabelGetterToken = 100666757 },
            new Pin { ModId = "nib_venom",             Hash = "43841E9539CA220CEE4E30F12554E24A1D3772C68BFFFB42310E336EE2C59387", Signature = "469db7b98ef9", LabelGetterToken = 100665326 },
            new Pin { ModId = "nib_godzilla",          Hash = "4FA6AFF36FFB86F9A87E60B64B08931BDD84254DA5E9DB2619A989F4764D3D76", Signature = "469db7b98ef9", LabelGetterToken = 100666316 },
            new Pin { ModId = "nib_king_kong",         Hash = "93FF015EB0E23CD2648D1108425F618FF709D405E082993EDDE7B3D4CFACAED6", Signature = "469db7b98ef9", LabelGetterToken = 100665895 },
            new Pin { ModId = "nib_thegate_monster", Hash = "DBFB4786FAC71BD971A52CB0133A862B81B03A044B4B088AAC123CCBD9BFDD48", Signature = "8d45b64f01e2", LabelGetterToken = 100665262 },
            new Pin { ModId = "nib_gangsta_rats",      Hash = "CD1CB6D39BE111253F4ACC1B07E5A5D5F75972866AA6081091F58EE4957AE857", Signature = "c74c6b3106a1", LabelGetterToken = 100665992 },
        };

        /// <summary>
        /// Guards both the bind cache and extraPins, so registering a pin and clearing the cache
        /// happen under one lock.
        /// </summary>
        static readonly object cacheGate = new object();
        /// <summary>
        /// Keyed by the script's assembly; each value is {Found or null, error code or null,
        /// detail}, so a failed discovery is cached too and its error is replayed without another
        /// type scan.
        /// </summary>
        static readonly Dictionary<Assembly, object[]> cache = new Dictionary<Assembly, object[]>();

        // Pins registered at runtime by a downstream consumer, consulted ahead
        // of the built-in Pins. Process-lifetime: only the test reset clears it.
        static readonly List<Pin> extraPins = new List<Pin>();

        /// <summary>
        /// Reads of config and ini controls go through these assignable fields rather than the
        /// classes directly, so the sources can be replaced.
        /// </summary>
        internal static Func<object, string, List<NibConfigControls.Resolved>> ResolveConfig = NibConfigControls.Resolve;
        internal static Func<object, string, List<object>> IniControls = NibIniControls.Controls;

        // A diagnostic, not state: the most recent SCHEMA_CHANGED detail for
        // the current thread's bind.
        [ThreadStatic]
        static string bindDetail;
        /// <summary>
        /// Items whose Fill threw during this thread's last Read, with the first failure described
        /// in readSkipDetail; Read resets both on entry and Controls copies them straight after.
        /// </summary>
        [ThreadStatic]
        static int readSkipped;
        [ThreadStatic]
        static string readSkipDetail;
        /// <summary>
        /// Menu summary of the last options read that found no menu; Read clears it on entry.
        /// </summary>
        static string readDetail;

        /// <summary>
        /// Stores the detail on this thread before returning the exception, so ReasonOf on the same
        /// thread can report what mismatched; callers throw the result.
        /// </summary>
        static InvalidOperationException Schema(string detail) {
            bindDetail = detail;
            return new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
        }

        // Per-mod read diagnostics: the LAST evaluated outcome of the author
        // menu for a mod. A changed outcome is logged once.
        static readonly Dictionary<string, string[]> diag = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Records the last outcome per mod and logs only when reason, detail or row count differ
        /// from the stored one. A null detail is stored as "" and compares equal to it, because
        /// concatenating null yields "". Example: two successive OK reads with 12 rows log once.
        /// </summary>
        static void Note(string modId, string reason, string detail, int rows) {
            // Null mod ids share the "?" bucket here and in DiagFor.
            string m = modId ?? "?";
            string entry = reason + "|" + detail + "|" + rows;
            string prev;
            lock (diag) {
                string[] d;
                diag.TryGetValue(m, out d);
                prev = d == null ? null : d[0] + "|" + d[1] + "|" + d[2];
                diag[m] = new[] { reason, detail ?? "", rows.ToString(CultureInfo.InvariantCulture) };
            }
            // The stored entry is refreshed on every call; a repeat only skips the log line.
            if (prev == entry) return;
            try {
                Action<string> log = Log;
                if (log != null) log("NIB author menu " + m + ": " + reason + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") + " rows=" + rows);
            } catch (Exception) { }
        }

        // NOT_EVALUATED is the explicit "model read never attempted" reason.
        internal static Dictionary<string, object> DiagFor(string modId) {
            string[] d;
            lock (diag) diag.TryGetValue(modId ?? "?", out d);
            if (d == null) return new Dictionary<string, object> {
                { "modId", modId },
                { "reason", "NOT_EVALUATED" },
                { "detail", "" },
                { "rows", 0 }
            };
            // Rows were stored with the invariant culture, so parsing them back the same way
            // round-trips.
            return new Dictionary<string, object> {
                { "modId", modId },
                { "reason", d[0] },
                { "detail", d[1] },
                { "rows", int.Parse(d[2], CultureInfo.InvariantCulture) }
            };
        }

        internal static void ResetDiagnostics() {
            lock (diag) diag.Clear();
        }

        /// <summary>
        /// Maps an exception from the read path to a diagnostic reason. Known codes carried by an
        /// InvalidOperationException get a fixed reason; anything else becomes EXCEPTION, with the
        /// type name and the message passed through Clean.
        /// </summary>
        static string ReasonOf(Exception ex, out string detail) {
            string code = ex is InvalidOperationException ? ex.Message : null;
            if (code == "AUTHOR_MENU_SCHEMA_CHANGED") {
                // bindDetail is thread-static, so this is the detail that Schema or Bind set on
                // the current thread, or a generic text if none was recorded.
                detail = bindDetail ?? "layout/signature/label-getter mismatch";
                return "SCHEMA_CHANGED";
            }
            // Discovery failures are reported as SCHEMA_CHANGED, with the discovery code as the
            // detail.
            if (code == "AUTHOR_MENU_NOT_FOUND" || code == "AUTHOR_MENU_AMBIGUOUS") {
                detail = "discover: " + code;
                return "SCHEMA_CHANGED";
            }
            if (code == "OPTIONS_NOT_READY") {
                detail = "script not ready";
                return "NOT_READY";
            }
            if (code == "AUTHOR_MENU_NOT_PINNED") {
                detail = null;
                return "NOT_PINNED";
            }
            detail = ex.GetType().Name + ": " + Clean(ex.Message);
            return "EXCEPTION";
        }

        // A compact map of the menus the script exposes, Options-like ones
        // first, for the diagnostics of a read that found no Options menu.
        static string MenuSummary(NibAuthorMenuSchema.Found found, List<MenuRef> menus) {
            // A menu with an Options title, an Options page title or a "Toggle translations" row
            // goes in paired, the rest in rowsOnly, so likely Options menus come first in the
            // summary.
            List<string> paired = new List<string>(), rowsOnly = new List<string>();
            foreach (MenuRef m in menus) {
                string title = null;
                int pages = -1, rows = 0; bool hasOptions = false;
                // A reflection failure keeps whatever was gathered so far, so a broken menu still
                // gets an entry.
                try {
                    NibAuthorMenuSchema.Layout l = found.Layout;
                    title = Text(found.M[l.Title], m.Menu);
                    hasOptions = title != null && OptionsTitle.IsMatch(title);
                    IList ps = found.M[l.Pages].GetValue(m.Menu) as IList;
                    pages = ps == null ? -1 : ps.Count;
                    if (ps != null) for (int i = 0; i < ps.Count && i < MaxPages; i++) {
                        object p = ps[i]; if (p == null) continue;
                        string pt = Text(found.P[l.PageTitle], p);
                        if (pt != null && OptionsTitle.IsMatch(pt)) hasOptions = true;
                        IList its = found.P[l.PageItems].GetValue(p) as IList;
                        if (its != null) for (int j = 0; j < its.Count && j < MaxItems; j++) {
                            object it = its[j]; if (it == null) continue;
                            rows++;
                            if (IsToggleTranslations(Text(found.I[l.ItemLabel], it))) hasOptions = true;
                        }
                    }
                } catch (Exception) { }
                if (title != null && title.Length > 48) title = title.Substring(0, 48);
                // Example: registry menu 3 titled "Main" with 2 pages and 14 items gives "
                // [3r:'Main' p=2 n=14]". "s" marks a script-held menu, and p=-1 means the pages
                // field was not a list.
                string entry = " [" + m.Index + (m.InRegistry ? "r" : "s") + ":'" + title + "' p=" + pages + " n=" + rows + "]";
                (hasOptions ? paired : rowsOnly).Add(entry);
            }
            string s = "menus=" + menus.Count;
            int budget = 8;
            // At most 8 entries are appended, paired ones first; a ninth entry ends the text with
            // " ...".
            foreach (List<string> list in new[] { paired, rowsOnly }) foreach (string e in list) { if (budget-- <= 0) return s + " ..."; s += e; }
            return s;
        }

        /// <summary>
        /// Runtime-registered pins win over built-in ones with the same id and hash; an empty id or
        /// hash never matches.
        /// </summary>
        static Pin FindPin(string modId, string hash) {
            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(hash)) return null;
            lock (cacheGate) {
                foreach (Pin ep in extraPins) if (ep.ModId == modId && string.Equals(ep.Hash, hash, StringComparison.OrdinalIgnoreCase)) return ep;
            }
            foreach (Pin p in Pins) if (p.ModId == modId && string.Equals(p.Hash, hash, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // Registers a reviewed pin at runtime and invalidates the per-Assembly
        // bind cache so the new pin is consulted on the next read.
        internal static void RegisterPin(Pin pin) {
            // Both collections change under cacheGate, the same lock Bind and FindPin take.
            lock (cacheGate) {
                extraPins.Add(pin);
                cache.Clear();
            }
        }

        /// <summary>
        /// Also restores the press timing knobs and clears the busy-script list.
        /// </summary>
        internal static void ResetForTests() {
            lock (cacheGate) {
                extraPins.Clear();
                cache.Clear();
            }
            ResetPressForTests();
        }

        /// <summary>
        /// Only a pin lookup. Whether the loaded binary still matches the pinned layout is checked
        /// later, by Bind at read time.
        /// </summary>
        internal static bool Supports(string modId, string binaryHash) {
            return FindPin(modId, binaryHash) != null;
        }

        internal static bool Handles(string id) {
            return id != null && id.StartsWith(Prefix, StringComparison.Ordinal);
        }

        // Discovery enumerates the script assembly's types, the expensive
        // step of the read path, so its outcome is cached per assembly.
        static NibAuthorMenuSchema.Found Bind(object script, Pin pin) {
            // A null script yields OPTIONS_NOT_READY, which ReasonOf reports as NOT_READY.
            if (script == null) throw new InvalidOperationException("OPTIONS_NOT_READY");
            // Cleared so a detail left by an earlier bind on this thread is not reported for this
            // one.
            bindDetail = null;
            Assembly assembly = script.GetType().Assembly;
            object[] entry;
            // Lookup and store take the lock separately, so two threads may both discover the same
            // assembly; the later store replaces the earlier entry.
            lock (cacheGate) cache.TryGetValue(assembly, out entry);
            if (entry == null) {
                NibAuthorMenuSchema.Found found = null;
                string error = null;
                try {
                    // A type that fails to load must not hide the rest.
                    Type[] types;
                    try {
                        types = assembly.GetTypes();
                    } catch (ReflectionTypeLoadException e) {
                        // A partly loadable assembly still yields the types that did load; null
                        // slots in e.Types are dropped.
                        List<Type> loaded = new List<Type>();
                        foreach (Type tt in e.Types) if (tt != null) loaded.Add(tt);
                        types = loaded.ToArray();
                    }
                    // Only an InvalidOperationException from discovery is cached as an error;
                    // other exceptions propagate uncached, and discovery runs again on the next
                    // call.
                    found = NibAuthorMenuSchema.Discover(types);
                } catch (InvalidOperationException ex) {
                    error = ex.Message;
                    bindDetail = "discover: " + ex.Message;
                }
                entry = new object[] { found, error, bindDetail };
                lock (cacheGate) cache[assembly] = entry;
            }
            // A cached failure puts its detail back on this thread before rethrowing the same
            // code, e.g. AUTHOR_MENU_NOT_FOUND.
            if (entry[1] != null) {
                bindDetail = (string)entry[2];
                throw new InvalidOperationException((string)entry[1]);
            }
            NibAuthorMenuSchema.Found result = (NibAuthorMenuSchema.Found)entry[0];
            // These checks run on every call, not from the cache, so they always use the pin
            // passed in, including one registered after the discovery was cached.
            if (result.Signature != pin.Signature) throw Schema("signature seen=" + result.Signature + " pinned=" + pin.Signature);
            NibAuthorMenuSchema.Layout layout = NibAuthorMenuSchema.Find(result.Signature);
            if (layout == null) throw Schema("no layout for signature " + result.Signature);
            // A failed role binding is rethrown as a schema change, with the signature in the
            // detail.
            try { NibAuthorMenuSchema.Bind(result, layout); } catch (InvalidOperationException) {
                throw Schema("layout role fields do not match the framework types (signature " + result.Signature + ")");
            }
            // The header label getter is the one member the glue invokes,
            // which is why it must be token-pinned per mod.
            if (result.LabelGetter == null || result.LabelGetter.MetadataToken != pin.LabelGetterToken) {
                // Both tokens are formatted as "0x" plus 8 uppercase hex digits.
                throw Schema("label getter token seen=" + (result.LabelGetter == null ? "null" : "0x" + result.LabelGetter.MetadataToken.ToString("X8")) + " pinned=0x" + pin.LabelGetterToken.ToString("X8"));
            }
            return result;
        }

        // Labels, titles and the result string are mod-controlled text that
        // reaches log files and the support bundle, so strip control
        // characters and cap the length before it is stored anywhere.
        static string Clean(string s) {
            // null passes through as null, which lets Text report a missing string.
            if (s == null) return null;
            StringBuilder b = new StringBuilder(s.Length);
            // Each control character becomes a space before trimming, so "A\nB" becomes "A B", and
            // a label made only of control characters becomes "".
            foreach (char ch in s) b.Append(char.IsControl(ch) ? ' ' : ch);
            string t = b.ToString().Trim();
            return t.Length <= MaxText ? t : t.Substring(0, MaxText);
        }

        static string Text(FieldInfo f, object o) {
            // A non-string field value yields null, not its ToString text.
            return f == null || o == null ? null : Clean(f.GetValue(o) as string);
        }

        static bool Flag(FieldInfo f, object o) {
            // Only a boxed bool true counts; null or any other type reads as false.
            object v = f.GetValue(o);
            return v is bool && (bool)v;
        }

        static double Num(FieldInfo f, object o) {
            object v = f.GetValue(o);
            // Only an exact double counts, so a float or int field reads as NaN, which RangeOk
            // treats as no range.
            return v is double ? (double)v : double.NaN;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as hex, cut to `hex` characters and lowercased: 8
        /// for menu keys, 10 for row slots, 12 for menu shapes.
        /// </summary>
        static string Digest(string text, int hex) {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, hex).ToLowerInvariant();
        }

        /// <summary>
        /// Case-insensitive substring test: "Enter License Key" matches "license". A match marks
        /// the row Filtered, which keeps it out of mapping, controls and presses and hides its text
        /// in dumps.
        /// </summary>
        static bool Sensitive(string text) {
            string lower = (text ?? "").ToLowerInvariant();
            return lower.Contains("patreon") || lower.Contains("license") || lower.Contains("password") || lower.Contains("token") || lower.Contains("activation");
        }

        // Numeric rows are one item whose label carries the current value
        // ("Max spin speed: 20"), and selection rows carry True/False.
        static void SplitTrailing(ItemRow row) {
            // Every derived field starts from the whole label, so a label with no value suffix
            // leaves Base and CycleBase equal to it.
            row.Base = row.Label;
            row.TrailingText = null;
            row.CycleBase = row.Label;
            row.CycleText = null;
            row.Toggle = null;
            row.Number = null;
            if (row.Label == null) return;
            // The split is at the last ": ", so "Mode: Speed: 20" gives base "Mode: Speed" and
            // trailing "20". A ": " at the start, or one with nothing after it, means no split.
            int cut = row.Label.LastIndexOf(": ", StringComparison.Ordinal);
            if (cut <= 0 || cut + 2 >= row.Label.Length) return;
            row.Base = row.Label.Substring(0, cut);
            row.TrailingText = row.Label.Substring(cut + 2);
            // A non-numeric row keeps the split only for the exact texts "True" and "False"; any
            // other suffix is undone here and treated as a cycle value below.
            if (!row.Numeric) {
                if (row.TrailingText == "True") row.Toggle = true;
                else if (row.TrailingText == "False") row.Toggle = false;
                else { row.Base = row.Label; row.TrailingText = null; }
            } else {
                double parsed;
                // A numeric row keeps Base and TrailingText even when the number fails to parse;
                // Number then stays null, which blocks PlanOf and leaves the value unknown.
                if (double.TryParse(row.TrailingText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed)) row.Number = parsed;
            }
            row.CycleBase = row.Base;
            // A non-numeric, non-toggle suffix leaves Base as the full label while CycleBase and
            // CycleText split it: "Mode: Fast" gives Base "Mode: Fast", CycleBase "Mode" and
            // CycleText "Fast".
            if (!row.Numeric && row.Toggle == null) {
                int last = row.Label.LastIndexOf(": ", StringComparison.Ordinal);
                if (last > 0 && last + 2 < row.Label.Length) {
                    row.CycleBase = row.Label.Substring(0, last);
                    row.CycleText = row.Label.Substring(last + 2);
                }
            }
        }

        // The invariant grammar always parses; a single decimal comma only
        // where the caller allows it.
        static bool ParseNumber(string text, bool invariantOnly, out double value) {
            // Result is 0 on every failure path, including null, blank and non-finite input.
            value = 0d;
            if (text == null) return false;
            string t = text.Trim();
            if (t.Length == 0) return false;
            // Invariant grammar first: "12.5" and "1e3" parse. NaN and infinities are rejected on
            // both paths.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)) return true;
            // The comma fallback needs no '.' and exactly one ',': "2,5" becomes 2.5, while
            // "1,2,3" and "1,234.5" fail.
            if (!invariantOnly && t.IndexOf('.') < 0 && t.IndexOf(',') >= 0 && t.IndexOf(',') == t.LastIndexOf(','))
                return double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
            value = 0d;
            return false;
        }

        // A choice is only ever a short plain-text entry.
        static bool PlainChoice(string text) {
            // Text over 80 characters, or containing a slash or backslash, is not a choice, so a
            // path-like readout never becomes a cycle value.
            if (string.IsNullOrEmpty(text) || text.Length > 80) return false;
            return text.IndexOf('\\') < 0 && text.IndexOf('/') < 0;
        }

        /// <summary>
        /// Handles a value shown in a separate field rather than inside the label. It applies only
        /// to non-header rows that SplitTrailing left unsplit, and only when the label ends in ":"
        /// or the item has a value text.
        /// </summary>
        static void SplitSeparateValue(ItemRow row) {
            row.ValueSeparate = false;
            if (row.Header || row.Label == null || row.TrailingText != null || row.CycleText != null) return;
            string trimmed = row.Label.TrimEnd();
            bool hasColon = trimmed.EndsWith(":", StringComparison.Ordinal);
            string readout = row.ValueText;
            if (!hasColon && string.IsNullOrEmpty(readout)) return;
            row.ValueSeparate = true;
            row.CycleBase = row.Label;
            // "Speed :" becomes Base "Speed", while CycleBase keeps the whole label.
            if (hasColon) row.Base = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            if (string.IsNullOrEmpty(readout)) return;
            // Example: a numeric row "Speed:" with value text "2,5" gets Number 2.5. For other
            // rows "True"/"False" set Toggle and short plain text becomes CycleText; an
            // unrecognised value leaves ValueSeparate true with no value known.
            if (row.Numeric) {
                double n;
                if (ParseNumber(readout, false, out n)) { row.Number = n; return; }
            } else {
                if (readout == "True") { row.Toggle = true; return; }
                if (readout == "False") { row.Toggle = false; return; }
                if (PlainChoice(readout)) row.CycleText = readout;
            }
        }

        /// <summary>
        /// Fills one row from an item through the layout's role indexes into the bound field
        /// arrays, then derives base, value and kind. Read, Measure, CountConfigHits and Probe all
        /// go through here, so ids and identities agree between a read and a later press.
        /// </summary>
        static void Fill(NibAuthorMenuSchema.Found found, ItemRow row, object item, bool invokeLabels) {
            NibAuthorMenuSchema.Layout l = found.Layout;
            row.Key = Text(found.I[l.ItemKey], item);
            row.ValueText = Text(found.I[l.ItemValue], item);
            row.RawLabel = Text(found.I[l.ItemLabel], item);
            row.Label = row.RawLabel;
            // The label getter is the pinned member. When it throws or returns a non-string, the
            // raw label field stays the label.
            if (invokeLabels) {
                try {
                    string translated = Clean(found.LabelGetter.Invoke(item, null) as string);
                    if (translated != null) { row.Label = translated; row.LabelTranslated = true; }
                } catch (Exception) { }
            }
            row.Header = Flag(found.I[l.ItemHeader], item);
            row.FlagA = Flag(found.I[l.ItemFlagA], item);
            row.FlagB = Flag(found.I[l.ItemFlagB], item);
            // Layouts without numeric roles leave Numeric false and the range NaN, so such rows
            // never get ranges, numeric presses or numeric controls.
            if (l.HasNumeric) {
                row.Numeric = Flag(found.I[l.ItemNumeric], item);
                row.Real = Flag(found.I[l.ItemReal], item);
                row.Wrap = Flag(found.I[l.ItemWrap], item);
                row.Step = Num(found.I[l.ItemStep], item);
                row.Min = Num(found.I[l.ItemMin], item);
                row.Max = Num(found.I[l.ItemMax], item);
            } else { row.Step = row.Min = row.Max = double.NaN; }
            row.NoPress = l.NoPress;
            // Stores the item's ToString text; PlanOf and IsNavigation compare it with fixed
            // strings such as "selectItem" and "navigate".
            object result = found.I[l.ItemResult].GetValue(item);
            row.Result = result == null ? null : result.ToString();
            // Both the raw and the translated label are checked, so a sensitive word in either
            // hides the row.
            row.Filtered = Sensitive(row.Key) || Sensitive(row.Label) || Sensitive(row.RawLabel);
            // Order matters: SplitSeparateValue returns early when SplitTrailing already found an
            // inline value.
            SplitTrailing(row);
            SplitSeparateValue(row);
        }

        // Every script type's own declared reference fields (strings
        // excluded), metadata ordered, cached per runtime type.
        static readonly Dictionary<Type, FieldInfo[]> holderFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Walks from the script type up but stops before GTA.Script and object, so only the mod's
        /// own classes contribute. Each class level is sorted by metadata token, and subclass
        /// fields come before base-class fields.
        /// </summary>
        static FieldInfo[] HolderFields(Type scriptType) {
            lock (holderFields) {
                FieldInfo[] cached;
                if (holderFields.TryGetValue(scriptType, out cached)) return cached;
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = scriptType; t != null && t != typeof(object) && t.FullName != "GTA.Script"; t = t.BaseType) {
                    FieldInfo[] fs = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    Array.Sort(fs, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    // Value types and strings cannot hold a menu, so only other reference fields
                    // are kept, statics included.
                    foreach (FieldInfo f in fs) if (!f.FieldType.IsValueType && f.FieldType != typeof(string)) list.Add(f);
                }
                cached = list.ToArray();
                holderFields[scriptType] = cached;
                return cached;
            }
        }

        internal static List<MenuRef> Menus(object script, NibAuthorMenuSchema.Found found) { return Menus(script, found, MaxMenus, false); }

        /// <summary>
        /// Registry menus come first, with their list position as Index; then menus held by the
        /// script, with ExtraBase indexes; the deep walk adds more. The registry is a static field,
        /// read with a null target.
        /// </summary>
        internal static List<MenuRef> Menus(object script, NibAuthorMenuSchema.Found found, int registryLimit, bool deep) {
            List<MenuRef> list = new List<MenuRef>();
            IList registry = found.Registry == null ? null : found.Registry.GetValue(null) as IList;
            if (registry != null) for (int i = 0; i < registry.Count && i < registryLimit; i++) {
                object menu = registry[i];
                if (menu != null) list.Add(new MenuRef { Index = i, Menu = menu, InRegistry = true });
            }
            // Without a script only registry menus can be found.
            if (script == null) return list;
            int extra = 0;
            // Menu instances declared by the script and held outside the
            // registry, directly or in a list field.
            foreach (FieldInfo f in HolderFields(script.GetType())) {
                // A field that throws on read is skipped; static fields are read with a null
                // target.
                object v; try { v = f.GetValue(f.IsStatic ? null : script); } catch (Exception) { continue; }
                // The registry list may itself sit in a script field; skipping it keeps its menus
                // from being numbered again as extras.
                if (v == null || v == registry) continue;
                // A field holding a menu directly records its name as the path; a list field is
                // checked entry by entry up to MaxHeldList, with paths such as "menus[2]".
                if (found.Menu.IsInstanceOfType(v)) { AddExtra(list, v, ref extra, f.Name); continue; }
                IList l = v as IList;
                if (l == null || l.Count == 0) continue;
                for (int i = 0; i < l.Count && i < MaxHeldList; i++)
                    if (l[i] != null && found.Menu.IsInstanceOfType(l[i])) AddExtra(list, l[i], ref extra, f.Name + "[" + i + "]");
            }
            if (deep) DeepMenus(script, found, registry, list, ref extra);
            return list;
        }

        static void AddExtra(List<MenuRef> list, object menu, ref int extra, string path) {
            // Cap and reference-identity check: a menu already listed from the registry or an
            // earlier field keeps its first index, and the counter grows only when a menu is
            // added.
            if (extra >= MaxExtraMenus) return;
            foreach (MenuRef e in list) if (e.Menu == menu) return;
            list.Add(new MenuRef { Index = ExtraBase + extra, Menu = menu, InRegistry = false, Path = path });
            extra++;
        }

        // Breadth-first over reference-valued fields to MaxDeepDepth levels,
        // cycle-safe by reference identity and capped in nodes and list size.
        static void DeepMenus(object script, NibAuthorMenuSchema.Found found, IList registry, List<MenuRef> list, ref int extra) {
            // Fields are followed only on classes from the script's own assembly.
            Assembly a = script.GetType().Assembly;
            HashSet<object> seen = new HashSet<object>(new RefEq());
            Queue nodes = new Queue();
            nodes.Enqueue(new object[] { script, 0, "script" });
            // The script is marked seen, so a back reference to it is not walked again.
            seen.Add(script);
            int n = 0;
            while (nodes.Count > 0 && n < MaxDeepNodes) {
                object[] cur = (object[])nodes.Dequeue();
                object o = cur[0]; int depth = (int)cur[1]; string path = (string)cur[2];
                n++;
                List<KeyValuePair<string, object>> children = new List<KeyValuePair<string, object>>();
                // The per-level field walk stops at the first base type outside the script's
                // assembly, as well as at GTA.Script.
                for (Type t = o.GetType(); t != null && t != typeof(object) && t.FullName != "GTA.Script" && t.Assembly == a; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                        if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                        object v; try { v = f.GetValue(f.IsStatic ? null : o); } catch (Exception) { continue; }
                        if (v != null) children.Add(new KeyValuePair<string, object>(f.Name, v));
                    }
                Delegate del = o as Delegate;
                // A delegate leads to its target object, so a menu reachable only through a
                // handler's owner is still found.
                if (del != null && del.Target != null) children.Add(new KeyValuePair<string, object>("target", del.Target));
                IList li = o as IList;
                if (li != null) for (int i = 0; i < li.Count && i < MaxDeepList; i++) if (li[i] != null) children.Add(new KeyValuePair<string, object>("[" + i + "]", li[i]));
                IDictionary dict = o as IDictionary;
                // Dictionary values are labelled {1}, {2}... because the counter is incremented
                // before use; keys are not walked.
                if (dict != null) { int s = 0; foreach (object v in dict.Values) { if (s++ >= MaxDeepList) break; if (v != null) children.Add(new KeyValuePair<string, object>("{" + s + "}", v)); } }
                foreach (KeyValuePair<string, object> kv in children) {
                    object v = kv.Value;
                    if (v == registry) continue;
                    // A menu is recorded even when it is a child of the deepest level, because
                    // this check precedes the depth test; only further descent is limited.
                    if (found.Menu.IsInstanceOfType(v)) { AddExtra(list, v, ref extra, path + "." + kv.Key); continue; }
                    // A child of a depth-4 node would be depth 5 and is not enqueued. seen
                    // compares by reference through RefEq, so an overridden Equals cannot merge
                    // distinct objects.
                    if (depth + 1 > MaxDeepDepth || !seen.Add(v)) continue;
                    Type vt = v.GetType();
                    // Item and Page instances, value types and strings are leaves.
                    if (vt == found.Item || vt == found.Page || vt.IsValueType || vt == typeof(string)) continue;
                    // Only containers, delegates and the mod's own objects are descended into;
                    // objects from other assemblies are not walked.
                    if (v is IList || v is IDictionary || v is Delegate || vt.Assembly == a) nodes.Enqueue(new object[] { v, depth + 1, path + "." + kv.Key });
                }
            }
        }

        internal static bool IsToggleTranslations(string text) {
            // Example: "  toggle translations:" matches after trimming, and "Toggle translations
            // on" does not.
            return string.Equals((text ?? "").Trim().TrimEnd(':').Trim(), "Toggle translations", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Heuristic-only overloads: no script, so no translated labels or config tie-break, and no
        /// forced index.
        /// </summary>
        internal static int OptionsMenuIndex(NibAuthorMenuSchema.Found found, List<MenuRef> menus) {
            string reason;
            return OptionsMenuIndex(found, menus, out reason);
        }

        internal static int OptionsMenuIndex(NibAuthorMenuSchema.Found found, List<MenuRef> menus, out string reason) {
            return OptionsMenuIndex(found, menus, out reason, null, null, -1);
        }

        // The main Options menu. A pinned index short-circuits the heuristic;
        // otherwise candidates score by an Options title and a
        // "Toggle translations" row, then ties narrow by title ending, value
        // rows, label supersets, identical shape and config correspondence.
        internal static int OptionsMenuIndex(NibAuthorMenuSchema.Found found, List<MenuRef> menus, out string reason, object script, string modId, int forced) {
            // A forced index applies only when it is among the scanned menus; otherwise the
            // heuristic runs as if no index were pinned.
            NibAuthorMenuSchema.Layout l = found.Layout;
            if (forced >= 0) {
                foreach (MenuRef m in menus) {
                    if (m.Index == forced) { reason = null; return forced; }
                }
            }
            List<OptionsCandidate> candidates = new List<OptionsCandidate>();
            foreach (MenuRef m in menus) {
                string title = Text(found.M[l.Title], m.Menu);
                // Titles such as "Suit Options", "Spawn" or "FX" drop the menu before it is
                // scored.
                if (title != null && NotMainOptions.IsMatch(title)) continue;
                bool titled = title != null && OptionsTitle.IsMatch(title);
                bool marker = false;
                bool excluded = false;
                IList ps = found.M[l.Pages].GetValue(m.Menu) as IList;
                int pages = ps == null ? 0 : ps.Count;
                int items = 0;
                if (ps != null) for (int i = 0; i < ps.Count && i < MaxPages; i++) {
                    object p = ps[i]; if (p == null) continue;
                    string pt = Text(found.P[l.PageTitle], p);
                    if (pt != null && OptionsTitle.IsMatch(pt)) titled = true;
                    // An excluding page title keeps the menu as a candidate but marks it, so it
                    // still counts for the first not-found test and is then dropped.
                    if (pt != null && NotMainOptions.IsMatch(pt)) excluded = true;
                    IList its = found.P[l.PageItems].GetValue(p) as IList;
                    if (its != null) for (int j = 0; j < its.Count && j < MaxItems; j++) {
                        object it = its[j]; if (it == null) continue;
                        items++;
                        if (!marker && IsToggleTranslations(Text(found.I[l.ItemLabel], it))) marker = true;
                    }
                }
                // Score is 2 for an Options title plus a "Toggle translations" row, 1 for either
                // one; menus scoring 0 never become candidates.
                int score = (titled ? 1 : 0) + (marker ? 1 : 0);
                if (score != 0) candidates.Add(new OptionsCandidate { Ref = m, Title = title, Score = score, Pages = pages, Items = items, Excluded = excluded, TitleEnds = title != null && MainOptionsTitle.IsMatch(title) });
            }
            reason = null;
            if (candidates.Count == 0) { reason = "OPTIONS_MENU_NOT_FOUND"; return -1; }
            // If every candidate is excluded the result is NOT_FOUND, which lets Read retry with
            // the wide scan.
            List<OptionsCandidate> set = candidates.FindAll(c => !c.Excluded);
            if (set.Count == 0) { reason = "OPTIONS_MENU_NOT_FOUND"; return -1; }
            if (set.Count > 1) {
                int top = 0;
                foreach (OptionsCandidate cand in set) top = Math.Max(top, cand.Score);
                // With scores 2, 1 and 1 only the score-2 menu remains.
                set = set.FindAll(c => c.Score == top);
            }
            if (set.Count > 1) {
                // "Mod Options" ends in options and "Options Menu" does not; this filter applies
                // only when at least one candidate ends so.
                List<OptionsCandidate> ending = set.FindAll(c => c.TitleEnds);
                if (ending.Count > 0) set = ending;
            }
            if (set.Count > 1) {
                foreach (OptionsCandidate cand in set) {
                    // A failed Measure counts as no value rows; only when some candidate has value
                    // rows are the others dropped.
                    try { Measure(found, cand, script, modId); } catch (Exception) { cand.ValueRows = 0; }
                }
                List<OptionsCandidate> valued = set.FindAll(c => c.ValueRows > 0);
                if (valued.Count > 0) set = valued;
            }
            if (set.Count > 1) {
                // Drop a candidate whose labels are a strict subset of another's.
                List<OptionsCandidate> widest = set.FindAll(c => !set.Exists(o => !ReferenceEquals(o, c) && c.Labels != null && o.Labels != null && c.Labels.Count > 0 && c.Labels.Count < o.Labels.Count && c.Labels.IsSubsetOf(o.Labels)));
                if (widest.Count > 0) set = widest;
            }
            if (set.Count > 1) {
                bool identical = true;
                foreach (OptionsCandidate cand in set) {
                    if (cand.Title != set[0].Title || cand.Pages != set[0].Pages || cand.Items != set[0].Items || cand.Shape != set[0].Shape) { identical = false; break; }
                }
                // Equal title, page and item counts and row shape are treated as one menu held in
                // several places. The lowest index wins, so a registry copy beats a script-held
                // copy.
                if (identical) {
                    OptionsCandidate first = set[0];
                    foreach (OptionsCandidate cand in set) if (cand.Ref.Index < first.Ref.Index) first = cand;
                    set = new List<OptionsCandidate> { first };
                }
            }
            // Final tie-break: the one candidate with strictly the most config matches wins. A tie
            // at the top, or no matches at all, leaves the ambiguity.
            if (set.Count > 1 && script != null) {
                List<NibConfigControls.Resolved> config = ConfigSafe(script, modId);
                if (config != null && config.Count > 0) {
                    foreach (OptionsCandidate cand in set) {
                        try { cand.ConfigHits = CountConfigHits(found, cand, config); } catch (Exception) { cand.ConfigHits = 0; }
                    }
                    int top = 0;
                    foreach (OptionsCandidate cand in set) top = Math.Max(top, cand.ConfigHits);
                    if (top > 0) {
                        List<OptionsCandidate> best = set.FindAll(c => c.ConfigHits == top);
                        if (best.Count == 1) set = best;
                    }
                }
            }
            // More than one survivor gives -1 with AMBIGUOUS, which Read does not retry with the
            // wide scan.
            if (set.Count > 1) { reason = "OPTIONS_MENU_AMBIGUOUS"; return -1; }
            return set[0].Ref.Index;
        }

        /// <summary>
        /// Any failure of the config source means no config tie-break.
        /// </summary>
        static List<NibConfigControls.Resolved> ConfigSafe(object script, string modId) {
            try { return ResolveConfig(script, modId); } catch (Exception) { return null; }
        }

        // Shape digest, value-row count and label set of a candidate menu.
        static void Measure(NibAuthorMenuSchema.Found found, OptionsCandidate c, object script, string modId) {
            NibAuthorMenuSchema.Layout l = found.Layout;
            StringBuilder shapeBuf = new StringBuilder();
            int valueRows = 0;
            HashSet<string> labels = new HashSet<string>();
            IList pages = found.M[l.Pages].GetValue(c.Ref.Menu) as IList;
            // With no page list the candidate keeps its defaults: zero value rows and a null shape
            // and label set.
            if (pages == null) return;
            for (int pageIndex = 0; pageIndex < pages.Count && pageIndex < MaxPages; pageIndex++) {
                object p = pages[pageIndex];
                if (p == null) continue;
                IList items = found.P[l.PageItems].GetValue(p) as IList;
                if (items == null) continue;
                for (int i = 0; i < items.Count && i < MaxItems; i++) {
                    object item = items[i];
                    if (item == null) continue;
                    ItemRow row = new ItemRow { Menu = c.Ref.Index, Page = pageIndex, Index = i, Item = item };
                    // Labels are translated only when a script is given; an item that fails to
                    // fill is left out of both shape and labels.
                    try { Fill(found, row, item, script != null); }
                    catch (Exception) { continue; }
                    shapeBuf.Append(pageIndex).Append(':').Append(row.Header ? 'H' : 'I').Append(row.CycleBase).Append('|');
                    if (!row.Header && !string.IsNullOrEmpty(row.Base)) labels.Add(row.Base.Trim().TrimEnd(':').Trim());
                    // A value row has a kind (bool, int or float) or any trailing ": value" text.
                    if (!row.Header && (KindOf(row) != null || row.TrailingText != null)) valueRows++;
                }
            }
            c.ValueRows = valueRows;
            c.Shape = Digest(shapeBuf.ToString(), 12);
            c.Labels = labels;
        }

        // Correspondence is label or key plus kind against the resolved
        // config, so a bool row can never borrow a numeric field.
        static int CountConfigHits(NibAuthorMenuSchema.Found found, OptionsCandidate c, List<NibConfigControls.Resolved> config) {
            // Counts rows that match a config entry; each row counts at most once, at its first
            // match.
            NibAuthorMenuSchema.Layout l = found.Layout;
            int hits = 0;
            IList pages = found.M[l.Pages].GetValue(c.Ref.Menu) as IList;
            if (pages == null) return 0;
            for (int pageIndex = 0; pageIndex < pages.Count && pageIndex < MaxPages; pageIndex++) {
                object p = pages[pageIndex];
                if (p == null) continue;
                IList items = found.P[l.PageItems].GetValue(p) as IList;
                if (items == null) continue;
                for (int i = 0; i < items.Count && i < MaxItems; i++) {
                    object item = items[i];
                    if (item == null) continue;
                    ItemRow row = new ItemRow { Menu = c.Ref.Index, Page = pageIndex, Index = i, Item = item };
                    try { Fill(found, row, item, true); } catch (Exception) { continue; }
                    if (row.Header || row.Filtered) continue;
                    string kind = KindOf(row);
                    if (kind == null) continue;
                    foreach (NibConfigControls.Resolved r in config) {
                        // Entries with an Axis are skipped here, as in Map; only entries of the
                        // row's kind can match.
                        if (r.Axis != null || r.Kind != kind) continue;
                        // A key match needs a non-empty row key and a label match a non-empty
                        // Base, so two empty values never match.
                        if ((!string.IsNullOrEmpty(row.Key) && r.Key == row.Key) || (!string.IsNullOrEmpty(row.Base) && r.Label == row.Base)) {
                            hits++;
                            break;
                        }
                    }
                }
            }
            return hits;
        }

        internal static List<ItemRow> Read(object script, string modId, string binaryHash, bool invokeLabels) {
            return Read(script, modId, binaryHash, invokeLabels, false);
        }

        internal static List<ItemRow> Read(object script, string modId, string binaryHash, bool invokeLabels, bool optionsOnly) {
            string reason;
            return Read(script, modId, binaryHash, invokeLabels, optionsOnly, out reason);
        }

        /// <summary>
        /// Resets this thread's read diagnostics, then binds. NOT_PINNED and schema failures
        /// propagate as exceptions; only a missing or ambiguous Options menu returns an empty list
        /// with a reason.
        /// </summary>
        internal static List<ItemRow> Read(object script, string modId, string binaryHash, bool invokeLabels, bool optionsOnly, out string reason) {
            reason = null;
            readDetail = null;
            readSkipped = 0;
            readSkipDetail = null;
            Pin pin = FindPin(modId, binaryHash);
            if (pin == null) throw new InvalidOperationException("AUTHOR_MENU_NOT_PINNED");
            NibAuthorMenuSchema.Found found = Bind(script, pin);
            NibAuthorMenuSchema.Layout l = found.Layout;
            List<ItemRow> rows = new List<ItemRow>();
            List<MenuRef> menus = Menus(script, found);
            string why = null;
            // The pin's OptionsMenuIndex, -1 when none was recorded, goes in as the forced index.
            int options = optionsOnly ? OptionsMenuIndex(found, menus, out why, script, modId, pin.OptionsMenuIndex) : -1;
            // Only NOT_FOUND triggers the wide, deep rescan; an ambiguous narrow result is
            // reported as it is.
            if (optionsOnly && options < 0 && why == "OPTIONS_MENU_NOT_FOUND") {
                menus = Menus(script, found, MaxMenusWide, true);
                options = OptionsMenuIndex(found, menus, out why, script, modId, pin.OptionsMenuIndex);
            }
            // No usable Options menu: an empty list with the reason and a summary of the menus
            // seen.
            if (optionsOnly && options < 0) {
                reason = why;
                readDetail = MenuSummary(found, menus);
                return rows;
            }
            // Counts rows per slot, so rows with a repeated identity get distinct ids.
            Dictionary<string, int> seen = new Dictionary<string, int>();
            foreach (MenuRef m in menus) {
                if (optionsOnly && m.Index != options) continue;
                string menuTitle = Text(found.M[l.Title], m.Menu);
                // Menu key: an 8-hex digest of mod id, pinned hash, menu index and title. A
                // changed title or index changes every id in that menu.
                string menuKey = Digest(modId + "|" + pin.Hash + "|" + m.Index + "|" + menuTitle, 8);
                IList pages = found.M[l.Pages].GetValue(m.Menu) as IList;
                if (pages == null) continue;
                for (int pageIndex = 0; pageIndex < pages.Count && pageIndex < MaxPages; pageIndex++) {
                    object p = pages[pageIndex];
                    if (p == null) continue;
                    string pageTitle = Text(found.P[l.PageTitle], p);
                    IList items = found.P[l.PageItems].GetValue(p) as IList;
                    if (items == null) continue;
                    // In the Options read, rows before any header fall in section "Options";
                    // otherwise they take the page title.
                    string section = optionsOnly ? "Options" : pageTitle;
                    for (int i = 0; i < items.Count && i < MaxItems; i++) {
                        object item = items[i];
                        if (item == null) continue;
                        ItemRow row = new ItemRow { Menu = m.Index, Page = pageIndex, Index = i, MenuTitle = menuTitle, PageTitle = pageTitle, Item = item };
                        try {
                            Fill(found, row, item, invokeLabels);
                        } catch (Exception ex) {
                            readSkipped++;
                            // Only the first failing item is described; later failures only raise
                            // the count.
                            if (readSkipDetail == null) readSkipDetail = "item " + m.Index + "/" + pageIndex + "/" + i + ": " + ex.GetType().Name + ": " + Clean(ex.Message);
                            continue;
                        }
                        if (row.Header) {
                            row.Section = row.Label;
                            // A header names the section for the rows after it, unless its text is
                            // filtered or empty.
                            if (!row.Filtered && !string.IsNullOrEmpty(row.Label)) section = row.Label;
                        } else {
                            row.Section = section;
                        }
                        // Identity prefers the key. Without one it uses CycleBase, which leaves
                        // out an inline value, so the id survives a change such as "Speed: 20" to
                        // "Speed: 25".
                        string identity = string.IsNullOrEmpty(row.Key) ? "L:" + row.CycleBase : "K:" + row.Key;
                        string slot = menuKey + "|" + pageIndex + "|" + (row.Header ? "H" : "I") + "|" + identity;
                        int occurrence;
                        seen.TryGetValue(slot, out occurrence);
                        seen[slot] = occurrence + 1;
                        // Example: two keyless "Back" items on page 0 share a slot; the first
                        // hashes with occurrence 0 and the second with 1, giving different ids.
                        row.Id = Prefix + menuKey + ":" + Digest(slot + "|" + occurrence, 10);
                        // Parts are joined with spaces; a null key or section adds an empty
                        // string.
                        row.Advanced = AdvancedWord.IsMatch(row.Key + " " + row.Base + " " + row.Section);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// A null or throwing ini source yields an empty list.
        /// </summary>
        static List<object> Ini(object script, string modId) {
            try { return IniControls(script, modId) ?? new List<object>(); }
            catch (Exception) { return new List<object>(); }
        }

        /// <summary>
        /// Only numeric and toggle rows have a kind; cycle and action rows return null here and are
        /// handled by PlanOf.
        /// </summary>
        static string KindOf(ItemRow row) {
            if (row.Header) return null;
            if (row.Numeric) return row.Real ? "float" : "int";
            if (row.Toggle.HasValue) return "bool";
            return null;
        }

        // Binds each value row to the one config field or ini control that
        // matches it; a target claimed by more than one row stays unmapped.
        internal static void Map(object script, string modId, List<ItemRow> rows) {
            List<NibConfigControls.Resolved> config;
            try { config = ResolveConfig(script, modId) ?? new List<NibConfigControls.Resolved>(); }
            catch (Exception) { config = new List<NibConfigControls.Resolved>(); }
            List<object> ini = Ini(script, modId);
            // uses counts how many rows chose each target id; matched holds each row's single
            // candidate until the uniqueness pass.
            Dictionary<string, int> uses = new Dictionary<string, int>();
            Dictionary<ItemRow, object> matched = new Dictionary<ItemRow, object>();
            foreach (ItemRow row in rows) {
                if (row.Filtered) continue;
                string kind = KindOf(row);
                if (kind == null) continue;
                List<NibConfigControls.Resolved> byConfig = new List<NibConfigControls.Resolved>();
                foreach (NibConfigControls.Resolved r in config) {
                    if (r.Axis != null || r.Kind != kind) continue;
                    bool byKey = !string.IsNullOrEmpty(row.Key) && string.Equals(r.Key, row.Key, StringComparison.Ordinal);
                    bool byLabel = !string.IsNullOrEmpty(row.Base) && string.Equals(r.Label, row.Base, StringComparison.Ordinal);
                    // A row may match one entry by key and another by label; both are kept, which
                    // makes the row ambiguous.
                    if (byKey | byLabel) byConfig.Add(r);
                }
                List<Dictionary<string, object>> byIni = new List<Dictionary<string, object>>();
                // Ini controls match only bool rows, by exact label against Base; entries without
                // "label" or "id" are ignored.
                if (kind == "bool") {
                    foreach (object o in ini) {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d != null && d.ContainsKey("label") && d.ContainsKey("id") && string.Equals(d["label"] as string, row.Base, StringComparison.Ordinal)) byIni.Add(d);
                    }
                }
                // Exactly one candidate overall is needed. Zero or two leave the row unmapped,
                // e.g. a bool row matching one config field and one ini control.
                if (byConfig.Count + byIni.Count == 1) {
                    object target = byConfig.Count == 1 ? byConfig[0] : byIni[0]["id"];
                    string targetId = byConfig.Count == 1 ? byConfig[0].Id : (string)byIni[0]["id"];
                    int n;
                    uses.TryGetValue(targetId, out n);
                    uses[targetId] = n + 1;
                    matched[row] = target;
                }
            }
            // Second pass: a target chosen by two rows is dropped for both. Two "Speed" rows that
            // resolve to the same field both stay unmapped.
            foreach (KeyValuePair<ItemRow, object> kv in matched) {
                NibConfigControls.Resolved r = kv.Value as NibConfigControls.Resolved;
                string targetId = r != null ? r.Id : (string)kv.Value;
                if (uses[targetId] != 1) continue;
                if (r != null) kv.Key.Config = r;
                else kv.Key.IniId = targetId;
            }
        }

        /// <summary>
        /// Requires a finite min, max and step, with min &lt;= max and a positive step: min 0, max
        /// 10, step 0 fails.
        /// </summary>
        static bool RangeOk(ItemRow row) {
            return !double.IsNaN(row.Min) && !double.IsNaN(row.Max) && !double.IsNaN(row.Step)
                && !double.IsInfinity(row.Min) && !double.IsInfinity(row.Max) && !double.IsInfinity(row.Step)
                && row.Min <= row.Max && row.Step > 0d;
        }

        /// <summary>
        /// Builds the control for one row. With presses enabled, an unmapped row that has a plan
        /// becomes a key-press control; otherwise the row is shown from its config field, its ini
        /// control, or read-only from its label.
        /// </summary>
        static Dictionary<string, object> Control(ItemRow row, List<object> ini, bool press) {
            if (press && row.Config == null && row.IniId == null) {
                Plan plan = PlanOf(row);
                if (plan != null) return PressControl(row, plan);
            }
            string kind = KindOf(row);
            // The path is a fixed top-level group, then the row's section, the menu title, or
            // "Menu mod" when neither is known.
            string[] path = new[] { "Tùy chỉnh", string.IsNullOrEmpty(row.Section) ? (row.MenuTitle ?? "Menu mod") : row.Section };
            Dictionary<string, object> c = new Dictionary<string, object> {
                { "id", row.Id },
                { "label", string.IsNullOrEmpty(row.Base) ? row.Id : row.Base },
                { "path", path }, { "applyMode", "live" }, { "advanced", row.Advanced }
            };
            // A row with no kind is shown as disabled info with no value.
            if (kind == null) {
                c["kind"] = "info";
                c["enabled"] = false;
                c["valueKnown"] = false;
                c["value"] = null;
                c["readOnly"] = true;
                c["reason"] = "HANDLER_NOT_MAPPED";
                return c;
            }
            c["kind"] = kind;
            // The range is shown only when it is valid.
            if (row.Numeric && RangeOk(row)) {
                c["min"] = row.Min; c["max"] = row.Max; c["step"] = row.Step;
            }
            if (row.Config != null) {
                NibConfigControls.Resolved r = row.Config;
                object current = r.Field.GetValue(r.Owner);
                // Live value read from the config field's owner: converted to long for int and to
                // double for float, while bool is passed as stored.
                c["value"] = kind == "bool" ? current : kind == "int" ? (object)Convert.ToInt64(current, CultureInfo.InvariantCulture) : (object)Convert.ToDouble(current, CultureInfo.InvariantCulture);
                c["valueKnown"] = true;
                c["mirrors"] = r.Id;
                // Enabled needs a writable entry, available persistence and, for numeric rows, a
                // valid range.
                bool enabled = !r.ReadOnly && NibConfigPersistence.Available(r.Entry, r.Schema.persistence) && (!row.Numeric || RangeOk(row));
                c["enabled"] = enabled;
                if (!enabled) {
                    c["readOnly"] = true;
                    // A writable entry without persistence reports OPTION_PERSISTENCE_UNAVAILABLE;
                    // a read-only one reports its own reason or OPTION_RESOURCE_NOT_REVIEWED.
                    c["reason"] = !r.ReadOnly ? "OPTION_PERSISTENCE_UNAVAILABLE" : (r.ReadOnlyReason ?? "OPTION_RESOURCE_NOT_REVIEWED");
                }
                return c;
            }
            if (row.IniId != null) {
                object value = null;
                bool known = false;
                // "enabled" is set only when an ini entry with this id is found.
                foreach (Dictionary<string, object> d in ini) {
                    if ((string)d["id"] == row.IniId) {
                        value = d["value"];
                        known = true;
                        c["enabled"] = d["enabled"] is bool && (bool)d["enabled"];
                    }
                }
                c["value"] = value;
                c["valueKnown"] = known;
                c["mirrors"] = row.IniId;
                // !known is tested first because "enabled" exists only after a matching entry was
                // found.
                if (!known || !(bool)c["enabled"]) {
                    c["readOnly"] = true;
                    c["reason"] = "OPTION_PATH_UNKNOWN";
                    c["enabled"] = false;
                }
                return c;
            }
            // An unmapped row without a press plan is read-only but still shows the value parsed
            // from its label, when there is one.
            c["enabled"] = false;
            c["readOnly"] = true;
            c["reason"] = "HANDLER_NOT_MAPPED";
            if (kind == "bool" && row.Toggle.HasValue) {
                c["value"] = row.Toggle.Value;
                c["valueKnown"] = true;
            } else if (row.Number.HasValue) {
                double d = row.Number.Value;
                // Example: an int row reading "20" yields long 20, and "2.5" stays a double even
                // on an int row.
                c["value"] = kind == "int" && Math.Truncate(d) == d ? (object)(long)d : (object)d;
                c["valueKnown"] = true;
            } else {
                c["value"] = null;
                c["valueKnown"] = false;
            }
            return c;
        }

        /// <summary>
        /// Returns an empty list, with no diagnostic note, when known is false.
        /// </summary>
        internal static List<object> Controls(object script, string modId, string binaryHash, bool known) {
            List<object> list = new List<object>();
            if (!Supports(modId, binaryHash)) {
                // Only the first 12 characters of the hash go into the note.
                Note(modId, "NOT_PINNED", "no pin for hash " + (binaryHash == null ? "null" : binaryHash.Length > 12 ? binaryHash.Substring(0, 12) : binaryHash), 0);
                return list;
            }
            if (!known) return list;
            // stage names the step that failed in the final note.
            string stage = "read";
            try {
                string reason;
                List<ItemRow> rows = Read(script, modId, binaryHash, true, true, out reason);
                // Read's thread-static outcomes are copied at once, before Map or Control run.
                int skipped = readSkipped;
                string skipDetail = readSkipDetail;
                string detail = readDetail;
                // Zero rows with a reason means NOT_FOUND or AMBIGUOUS, plus a menu summary; with
                // no reason, the menu was found but had no readable items.
                if (rows.Count == 0) {
                    if (reason != null) Note(modId, reason, detail, 0);
                    else Note(modId, "OPTIONS_MENU_EMPTY", "options menu found but no readable items" + (skipped > 0 ? "; skipped=" + skipped + " " + skipDetail : ""), 0);
                    return list;
                }
                stage = "map";
                List<object> ini = Ini(script, modId);
                string mapError = null;
                try {
                    Map(script, modId, rows);
                } catch (Exception ex) {
                    mapError = ex.GetType().Name + ": " + Clean(ex.Message);
                    // A failed Map may leave some rows mapped; clearing all of them sends every
                    // row down the unmapped path.
                    foreach (ItemRow r in rows) { r.Config = null; r.IniId = null; }
                }
                stage = "controls";
                // Key-press controls are offered only when the script's keyboard queue can be
                // reached.
                bool press = QueueOf(script) != null;
                int failed = 0;
                string failDetail = null;
                foreach (ItemRow row in rows) {
                    if (row.Header || row.Filtered) continue;
                    try {
                        // Unmapped navigation rows are never exposed; a mapped one still is.
                        if (row.Config == null && row.IniId == null && IsNavigation(row)) continue;
                        Dictionary<string, object> control = Control(row, ini, press);
                        string kind = control["kind"] as string;
                        // Only value kinds are kept, so info rows and "action" press controls are
                        // dropped here.
                        if (kind != "bool" && kind != "cycle" && kind != "int" && kind != "float") continue;
                        list.Add(control);
                    } catch (Exception ex) {
                        failed++;
                        if (failDetail == null) failDetail = "row " + row.Menu + "/" + row.Page + "/" + row.Index + " '" + (row.Base ?? row.Label ?? "?") + "': " + ex.GetType().Name + ": " + Clean(ex.Message);
                    }
                }
                List<string> notes = new List<string>();
                if (skipped > 0) notes.Add("items skipped=" + skipped + " " + skipDetail);
                if (failed > 0) notes.Add("rows skipped=" + failed + " " + failDetail);
                if (mapError != null) notes.Add("map failed (rows unmapped): " + mapError);
                string joined = notes.Count == 0 ? "" : string.Join("; ", notes.ToArray());
                // With no value rows the note is NO_VALUE_ROWS; otherwise OK with the control
                // count, and any skip or map notes as detail.
                if (list.Count == 0) Note(modId, "NO_VALUE_ROWS", "options page has " + rows.Count + " items, none a value row" + (joined.Length == 0 ? "" : "; " + joined), 0);
                else Note(modId, "OK", joined, list.Count);
            } catch (Exception ex) {
                // Any exception empties the list, so a partial control set is never returned.
                list.Clear();
                string detail;
                string reason = ReasonOf(ex, out detail);
                Note(modId, reason, (detail == null ? "" : detail + "; ") + "stage=" + stage, 0);
            }
            return list;
        }

        // Writes one row: a mapped config field or ini control directly and
        // verified by re-reading, an unmapped row through simulated key presses.
        internal static object Invoke(object script, string modId, string binaryHash, string id, object value) {
            // Every write re-reads and re-maps the menu, so the row is found by its current id
            // rather than from earlier state.
            if (!Handles(id) || !Supports(modId, binaryHash)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            List<ItemRow> rows = Read(script, modId, binaryHash, true, true);
            Map(script, modId, rows);
            ItemRow row = rows.Find(r => r.Id == id);
            if (row == null || row.Header || row.Filtered) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            // Unmapped rows: a plan routes to key presses. A row that has a kind but no plan is
            // read-only, and one with no kind is unsupported.
            if (row.Config == null && row.IniId == null) {
                Plan plan = PlanOf(row);
                if (plan == null) throw new InvalidOperationException(KindOf(row) == null ? "CONTROL_NOT_SUPPORTED" : "OPTION_READ_ONLY");
                return BeginPress(script, modId, binaryHash, row, plan, value);
            }
            if (KindOf(row) == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            string kind = KindOf(row);
            if (row.Numeric && !RangeOk(row)) throw new InvalidOperationException("OPTION_READ_ONLY");
            if (row.Config != null) {
                NibConfigControls.Resolved r = row.Config;
                if (r.ReadOnly) throw new InvalidOperationException("OPTION_READ_ONLY");
                // Range arguments are passed only for numeric rows.
                object normalized = NibConfigControls.Normalize(value, r.Field.FieldType, kind, row.Numeric ? (double?)row.Min : null, row.Numeric ? (double?)row.Max : null, row.Numeric ? (double?)row.Step : null);
                object before = r.Field.GetValue(r.Owner);
                NibConfigControls.Apply(script, r, normalized);
                bool confirmed = false;
                try {
                    NibConfigControls.Resolved now = ResolveConfig(script, modId).Find(e => e.Id == r.Id);
                    // Verified by resolving the entry again and comparing with object.Equals; a
                    // mismatch counts as unconfirmed, and the previous value is applied back.
                    confirmed = now != null && object.Equals(now.Field.GetValue(now.Owner), normalized);
                    if (!confirmed && now != null) NibConfigControls.Apply(script, now, before); // revert an unconfirmed write
                } catch (Exception) { confirmed = false; }
                if (!confirmed) throw new InvalidOperationException("OPTION_UNVERIFIED");
                return new { applied = true, verified = true, previousValue = before, value = normalized, id = r.Id, mode = "config" };
            }
            // Ini controls take only bool values.
            if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            NibIniControls.Invoke(script, modId, row.IniId, value);
            bool iniOk = false;
            // The write is verified by re-reading the ini controls and finding this id with the
            // written value.
            foreach (object entry in IniControls(script, modId)) {
                Dictionary<string, object> d = entry as Dictionary<string, object>;
                if (d != null && (string)d["id"] == row.IniId && object.Equals(d["value"], value)) iniOk = true;
            }
            if (!iniOk) throw new InvalidOperationException("OPTION_UNVERIFIED");
            return new { applied = true, verified = true, value = value, id = row.IniId, mode = "ini" };
        }

        /// <summary>
        /// "i" is the field's position in the array passed in and is kept when earlier fields are
        /// skipped, so it lines up with the layout's role indexes.
        /// </summary>
        static List<object> Primitives(FieldInfo[] fields, object o, bool includeText) {
            List<object> list = new List<object>();
            for (int i = 0; i < fields.Length; i++) {
                object v; try { v = fields[i].GetValue(o); } catch (Exception) { continue; }
                Type ft = fields[i].FieldType;
                object val;
                // float 1.5f is reported as double 1.5, NaN or infinity as null, and enums by
                // name; other types are skipped.
                if (v == null) val = null;
                else if (v is string) { if (!includeText) continue; val = Clean((string)v); }
                else if (v is bool || v is int || v is long || v is short || v is byte) val = v;
                else if (v is double) val = (double.IsNaN((double)v) || double.IsInfinity((double)v)) ? null : v;
                else if (v is float) val = (float.IsNaN((float)v) || float.IsInfinity((float)v)) ? null : (object)(double)(float)v;
                else if (ft.IsEnum) val = v.ToString();
                else continue;
                list.Add(new Dictionary<string, object> { { "i", i }, { "type", ft.Name }, { "value", val } });
            }
            return list;
        }

        // A full dump of every menu, page and item of a pinned mod.
        internal static object Dump(object script, string modId, string binaryHash) {
            Pin pin = FindPin(modId, binaryHash);
            if (pin == null) throw new InvalidOperationException("AUTHOR_MENU_NOT_PINNED");
            NibAuthorMenuSchema.Found found = Bind(script, pin);
            NibAuthorMenuSchema.Layout l = found.Layout;
            // Full read across the narrow menu set, not just Options, with mappings attached; its
            // rows are grouped below by menu index and page.
            List<ItemRow> rows = Read(script, modId, binaryHash, true, false);
            Map(script, modId, rows);
            List<object> menuList = new List<object>();
            IList registry = found.Registry == null ? null : found.Registry.GetValue(null) as IList;
            List<MenuRef> menus = Menus(script, found);
            string optionsReason;
            // isOptions uses the same narrow menu set and pinned index; -1, with a reason, when no
            // single Options menu is found.
            int optionsIndex = OptionsMenuIndex(found, menus, out optionsReason, script, modId, pin.OptionsMenuIndex);
            foreach (MenuRef m in menus) {
                List<object> pageList = new List<object>();
                IList pages = found.M[l.Pages].GetValue(m.Menu) as IList;
                if (pages != null) for (int pageIndex = 0; pageIndex < pages.Count && pageIndex < MaxPages; pageIndex++) {
                    object p = pages[pageIndex];
                    // Null pages stay in the list as null, so page indexes line up.
                    if (p == null) { pageList.Add(null); continue; }
                    List<object> itemList = new List<object>();
                    foreach (ItemRow row in rows) {
                        if (row.Menu != m.Index || row.Page != pageIndex) continue;
                        Dictionary<string, object> e = new Dictionary<string, object> {
                            { "index", row.Index }, { "id", row.Id }, { "header", row.Header }, { "filtered", row.Filtered },
                            { "flagA", row.FlagA }, { "flagB", row.FlagB }, { "numeric", row.Numeric }, { "real", row.Real },
                            { "wrap", row.Wrap }, { "result", row.Result }
                        };
                        // Filtered rows keep structural flags and the result, but lose key,
                        // labels, values, range and mapping.
                        if (!row.Filtered) {
                            e["key"] = row.Key;
                            e["label"] = row.Label;
                            e["rawLabel"] = row.RawLabel;
                            e["valueText"] = row.ValueText;
                            e["valueSeparate"] = row.ValueSeparate;
                            e["section"] = row.Section;
                            e["labelTranslated"] = row.LabelTranslated;
                            e["base"] = row.Base;
                            e["valueKnown"] = row.Toggle.HasValue || row.Number.HasValue;
                            e["value"] = row.Toggle.HasValue ? (object)row.Toggle.Value : row.Number.HasValue ? (object)row.Number.Value : null;
                            // Non-finite range values are reported as null.
                            e["min"] = row.Numeric ? Finite(row.Min) : null;
                            e["max"] = row.Numeric ? Finite(row.Max) : null;
                            e["step"] = row.Numeric ? Finite(row.Step) : null;
                            e["mapped"] = row.Config != null
                                ? new { source = "config", id = row.Config.Id, kind = row.Config.Kind, key = row.Config.Key }
                                : row.IniId != null ? new { source = "ini", id = row.IniId, kind = "bool", key = (string)null } : null;
                        }
                        e["fields"] = Primitives(found.I, row.Item, !row.Filtered);
                        itemList.Add(e);
                    }
                    pageList.Add(new Dictionary<string, object> {
                        { "index", pageIndex }, { "title", Text(found.P[l.PageTitle], p) },
                        { "selected", found.P[l.PageSelected].GetValue(p) }, { "items", itemList }
                    });
                }
                // Only the type name of the current page is reported.
                object current = found.M[l.Current].GetValue(m.Menu);
                menuList.Add(new Dictionary<string, object> {
                    { "index", m.Index }, { "source", m.InRegistry ? "registry" : "script" }, { "isOptions", m.Index == optionsIndex },
                    { "title", Text(found.M[l.Title], m.Menu) }, { "visible", Flag(found.M[l.Visible], m.Menu) },
                    { "currentType", current == null ? null : current.GetType().Name }, { "pages", pageList },
                    { "fields", Primitives(found.M, m.Menu, true) }
                });
            }
            return new Dictionary<string, object> {
                { "modId", modId }, { "binaryHash", binaryHash }, { "signature", found.Signature },
                { "labelGetter", "0x" + found.LabelGetter.MetadataToken.ToString("X8") },
                { "registryCount", registry == null ? 0 : registry.Count },
                { "optionsMenuIndex", optionsIndex < 0 ? null : (object)optionsIndex },
                { "optionsMenuReason", optionsReason }, { "authorMenu", DiagFor(modId) }, { "menus", menuList }
            };
        }

        /// <summary>
        /// NaN and infinities become null, so a dump never carries them.
        /// </summary>
        static object Finite(double d) {
            return !double.IsNaN(d) && !double.IsInfinity(d) ? (object)d : null;
        }

        // A structural survey of a script's menus, pinned or not, for
        // reviewing a new pin.
        internal static object Survey(object script, string modId, string binaryHash) {
            // Works for unpinned mods: discovery runs directly, without the bind cache or any pin
            // or layout check, and a discovery failure is returned as an error entry rather than
            // thrown.
            if (script == null) throw new InvalidOperationException("OPTIONS_NOT_READY");
            Type[] types;
            try {
                types = script.GetType().Assembly.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                List<Type> loaded = new List<Type>();
                foreach (Type tt in e.Types) if (tt != null) loaded.Add(tt);
                types = loaded.ToArray();
            }
            NibAuthorMenuSchema.Found found;
            try {
                found = NibAuthorMenuSchema.Discover(types);
            } catch (InvalidOperationException ex) {
                return new Dictionary<string, object> { { "modId", modId }, { "binaryHash", binaryHash }, { "error", ex.Message } };
            }
            Pin pin = FindPin(modId, binaryHash);
            string registry = found.Registry == null ? "none" : found.Registry.IsPublic ? "public" : "private";
            // Uses the wide, deep scan, so script-held and nested menus are included.
            List<MenuRef> menus = Menus(script, found, MaxMenusWide, true);
            List<object> menuList = new List<object>();
            List<object> samples = new List<object>();
            List<object> optionsLike = new List<object>();
            int sampled = 0;
            foreach (MenuRef m in menus) {
                // Output caps: 120 menus, 60 options-like entries, 4 samples.
                if (menuList.Count >= 120) break;
                Dictionary<string, object> entry = new Dictionary<string, object> { { "index", m.Index }, { "source", m.InRegistry ? "registry" : "script" } };
                List<object> strings = Strings(found.M, m.Menu, 4);
                entry["strings"] = strings;
                if (m.Path != null) entry["path"] = m.Path;
                foreach (object s in strings) {
                    // Strings are "i=text", and the word-boundary pattern still finds "Options"
                    // after the "=", e.g. "2=Options".
                    if (OptionsTitle.IsMatch(Convert.ToString(s)) && optionsLike.Count < 60) {
                        optionsLike.Add(new Dictionary<string, object> { { "index", m.Index }, { "source", m.InRegistry ? "registry" : "script" }, { "path", m.Path }, { "title", s } });
                        break;
                    }
                }
                List<object> pageSummaries = new List<object>();
                int itemCount = 0;
                // Pages are found without a layout: any reference field whose list holds a Page
                // instance first.
                foreach (FieldInfo mf in found.M) {
                    if (mf.FieldType.IsValueType || mf.FieldType == typeof(string)) continue;
                    IList pages;
                    try { pages = mf.GetValue(m.Menu) as IList; } catch (Exception) { continue; }
                    if (pages == null || pages.Count == 0 || pages[0] == null || !found.Page.IsInstanceOfType(pages[0])) continue;
                    entry["pages"] = pages.Count;
                    // Up to 8 pages per menu are summarised.
                    for (int pageIndex = 0; pageIndex < pages.Count && pageIndex < 8; pageIndex++) {
                        object p = pages[pageIndex];
                        if (p == null) continue;
                        List<object> lists = new List<object>();
                        for (int k = 0; k < found.P.Length; k++) {
                            FieldInfo pf = found.P[k];
                            // Item lists are fields of a generic IList type whose first type
                            // argument is the Item type; each is summarised as "fieldIndex:count".
                            if (!typeof(IList).IsAssignableFrom(pf.FieldType) || !pf.FieldType.IsGenericType || pf.FieldType.GetGenericArguments()[0] != found.Item) continue;
                            IList items = pf.GetValue(p) as IList;
                            int n = items == null ? 0 : items.Count;
                            itemCount += n;
                            lists.Add(k + ":" + n);
                            // Samples come only from the first page of menus with an Options
                            // string, at most 6 items each.
                            if (n > 0 && sampled < 4 && pageIndex == 0) {
                                bool titled = false;
                                foreach (object s in strings) if (OptionsTitle.IsMatch(Convert.ToString(s))) titled = true;
                                if (titled) {
                                    List<object> sample = new List<object>();
                                    for (int j = 0; j < n && j < 6; j++) if (items[j] != null) sample.Add(Primitives(found.I, items[j], true));
                                    samples.Add(new Dictionary<string, object> { { "menu", m.Index }, { "listField", k }, { "items", sample } });
                                    sampled++;
                                }
                            }
                        }
                        pageSummaries.Add(new Dictionary<string, object> { { "page", pageIndex }, { "strings", Strings(found.P, p, 3) }, { "lists", lists } });
                    }
                }
                entry["items"] = itemCount;
                entry["pageSummaries"] = pageSummaries;
                menuList.Add(entry);
            }
            // Each field becomes "index:TypeName", with "*" for non-public fields, so layouts can
            // be compared by position.
            Func<FieldInfo[], List<object>> fieldShape = fs => {
                List<object> shape = new List<object>();
                for (int i = 0; i < fs.Length; i++) shape.Add(i + ":" + fs[i].FieldType.Name + (fs[i].IsPublic ? "" : "*"));
                return shape;
            };
            return new Dictionary<string, object> {
                { "modId", modId }, { "binaryHash", binaryHash }, { "pinned", pin != null }, { "signature", found.Signature },
                { "knownLayout", NibAuthorMenuSchema.Find(found.Signature) != null }, { "registry", registry },
                { "registryCount", RegistryCount(found) },
                { "labelGetter", found.LabelGetter == null ? null : "0x" + found.LabelGetter.MetadataToken.ToString("X8") },
                { "menuFields", fieldShape(found.M) }, { "pageFields", fieldShape(found.P) }, { "itemFields", fieldShape(found.I) },
                { "menuCount", menus.Count }, { "menus", menuList }, { "optionsLike", optionsLike },
                { "optionsSamples", samples }, { "scriptFields", ScriptFields(script) }
            };
        }

        /// <summary>
        /// Each non-null reference field becomes "name:DeclaredType=RuntimeType", plus "(count)"
        /// for lists and "&lt;ElementType&gt;" when the first entry is set; at most 120.
        /// </summary>
        static List<object> ScriptFields(object script) {
            List<object> list = new List<object>();
            foreach (FieldInfo f in HolderFields(script.GetType())) {
                if (list.Count >= 120) break;
                object v;
                try { v = f.GetValue(f.IsStatic ? null : script); } catch (Exception) { continue; }
                if (v == null) continue;
                IList l = v as IList;
                string shape = v.GetType().Name + (l == null ? "" : "(" + l.Count + ")");
                if (l != null && l.Count > 0 && l[0] != null) shape = shape + "<" + l[0].GetType().Name + ">";
                list.Add(Clean(f.Name) + ":" + f.FieldType.Name + "=" + shape);
            }
            return list;
        }

        /// <summary>
        /// -1 tells a registry that threw apart from an absent or empty one, which gives 0.
        /// </summary>
        static int RegistryCount(NibAuthorMenuSchema.Found found) {
            try {
                IList registry = found.Registry == null ? null : found.Registry.GetValue(null) as IList;
                return registry == null ? 0 : registry.Count;
            } catch (Exception) {
                return -1;
            }
        }

        /// <summary>
        /// Up to max non-empty string fields as "i=text", each passed through Clean and cut to 40
        /// characters; i is the field's array position.
        /// </summary>
        static List<object> Strings(FieldInfo[] fields, object o, int max) {
            List<object> list = new List<object>();
            for (int i = 0; i < fields.Length && list.Count < max; i++) {
                if (fields[i].FieldType.IsValueType) continue;
                string s;
                try { s = fields[i].GetValue(o) as string; } catch (Exception) { continue; }
                if (string.IsNullOrEmpty(s)) continue;
                s = Clean(s);
                if (s.Length > 40) s = s.Substring(0, 40);
                list.Add(i + "=" + s);
            }
            return list;
        }

        /// <summary>
        /// The values match the field initializers.
        /// </summary>
        static void ResetPressForTests() {
            Clock = () => DateTime.UtcNow;
            QueueTimeoutMs = 1500;
            VerifyGraceMs = 700;
            PrecisionGapMs = 350;
            lock (busyScripts) busyScripts.Clear();
        }

        // The SHVDN host script's keyboard event queue, where synthesized
        // presses are enqueued.
        internal static ConcurrentQueue<Tuple<bool, KeyEventArgs>> QueueOf(object script) {
            // The host must be exactly SHVDN.Script, with a declared _keyboardEvents field of
            // exactly this type; otherwise null, which hides press controls and makes BeginPress
            // fail. Enqueue writes true for key down and false for key up.
            if (script == null) return null;
            object host = NibReflectionHelper.GetHost(script);
            if (host == null || host.GetType().FullName != "SHVDN.Script") return null;
            FieldInfo f = host.GetType().GetField("_keyboardEvents", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(ConcurrentQueue<Tuple<bool, KeyEventArgs>>)) return null;
            return f.GetValue(host) as ConcurrentQueue<Tuple<bool, KeyEventArgs>>;
        }

        /// <summary>
        /// Example: "&lt; Back:" trims to "Back" and matches.
        /// </summary>
        static bool IsNavigation(ItemRow row) {
            if (row.Result == "navigate") return true;
            foreach (string t in new[] { row.Base, row.RawLabel, row.Label }) {
                string s = (t ?? "").Trim().TrimStart('<', ' ').TrimEnd(':', ' ');
                if (IsToggleTranslations(s)) return true;
                foreach (string w in NavigationWords) if (string.Equals(s, w, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only items whose result is selectItem, valuesInc or valuesDec can be pressed. Numeric
        /// rows need a value-change result, a valid range and a known number; bool and cycle rows
        /// press Left/Right when Valued and Return otherwise.
        /// </summary>
        internal static Plan PlanOf(ItemRow row) {
            if (row == null || row.Header || row.Filtered || row.NoPress || IsNavigation(row)) return null;
            bool selected = row.Result == "selectItem";
            bool changed = row.Result == "valuesInc" || row.Result == "valuesDec";
            if (!selected && !changed) return null;
            if (row.Numeric) {
                if (!changed || !RangeOk(row) || row.Number == null) return null;
                return new Plan { Kind = row.Real ? "float" : "int", Valued = true };
            }
            if (row.Toggle != null) {
                return new Plan { Kind = "bool", Valued = changed };
            }
            if (row.CycleText != null) {
                return new Plan { Kind = "cycle", Valued = changed };
            }
            // A selectable row whose value sits in a separate field but was not recognised gets no
            // plan.
            if (selected && !row.ValueSeparate) {
                return new Plan { Kind = "action", Valued = false };
            }
            return null;
        }

        static Dictionary<string, object> PressControl(ItemRow row, Plan plan) {
            string[] path = new[] { "Tùy chỉnh", string.IsNullOrEmpty(row.Section) ? (row.MenuTitle ?? "Menu mod") : row.Section };
            // Inline cycles use CycleBase, since their Base still holds the value text.
            Dictionary<string, object> c = new Dictionary<string, object> {
                { "id", row.Id },
                { "label", string.IsNullOrEmpty(plan.Kind == "cycle" && !row.ValueSeparate ? row.CycleBase : row.Base) ? row.Id : (plan.Kind == "cycle" && !row.ValueSeparate ? row.CycleBase : row.Base) },
                { "path", path }, { "applyMode", "live" }, { "advanced", row.Advanced },
                { "source", "author_menu" }, { "kind", plan.Kind }, { "enabled", true }
            };
            if (plan.Kind == "action") { c["valueKnown"] = false; c["value"] = null; }
            else if (plan.Kind == "bool") { c["valueKnown"] = true; c["value"] = row.Toggle.Value; }
            else if (plan.Kind == "cycle") {
                c["valueKnown"] = true; c["value"] = row.CycleText;
                // "prev" is offered only when Left/Right are available.
                c["directions"] = plan.Valued ? new[] { "next", "prev" } : new[] { "next" };
            }
            else {
                double d = row.Number.Value;
                c["valueKnown"] = true; c["value"] = plan.Kind == "int" && Math.Truncate(d) == d ? (object)(long)d : (object)d;
                c["min"] = row.Min; c["max"] = row.Max; c["step"] = row.Step;
            }
            return c;
        }

        // Starts one pending author-menu interaction.
        static object BeginPress(object script, string modId, string binaryHash, ItemRow row, Plan plan, object value) {
            ConcurrentQueue<Tuple<bool, KeyEventArgs>> queue = QueueOf(script);
            if (queue == null) throw new InvalidOperationException("AUTHOR_KEY_QUEUE_UNAVAILABLE");
            // Binds again to get the Found; Invoke has already confirmed that a pin exists.
            NibAuthorMenuSchema.Found found = Bind(script, FindPin(modId, binaryHash));
            return PendingPress.Start(script, queue, found, row, plan, value);
        }

        /// <summary>
        /// Only boxed numeric types convert; a string such as "5" yields null and is then rejected
        /// as invalid.
        /// </summary>
        static double? AsNumber(object v) {
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is uint || v is ushort || v is ulong || v is float || v is double || v is decimal)
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// "Debug overlay" or "Log level" mark a row advanced; the word boundaries around "logs?"
        /// keep "login" or "catalog" from matching.
        /// </summary>
        static readonly Regex AdvancedWord = new Regex("debug|camera|internal|\\blogs?\\b|logging", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Whole word "option" or "options" in any case: "Mod Options" matches and "Optional" does
        /// not.
        /// </summary>
        static readonly Regex OptionsTitle = new Regex("\\boptions?\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches titles such as "Suit Options", "Spawn Menu", "FX" or "Effects".
        /// </summary>
        static readonly Regex NotMainOptions = new Regex("\\bsuit\\s+options?\\b|\\bspawn\\b|\\bfx\\b|\\beffects?\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The title must end in option(s) after its start, whitespace, a hyphen or a colon: "Hero
        /// - Options" matches and "Options Menu" does not.
        /// </summary>
        static readonly Regex MainOptionsTitle = new Regex("(^|[\\s\\-:])options?\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Time source for every press timer, assignable; ResetPressForTests restores it.
        /// </summary>
        internal static Func<DateTime> Clock = () => DateTime.UtcNow;
        /// <summary>
        /// How long our events may stay unconsumed in the queue before the press fails.
        /// </summary>
        internal static int QueueTimeoutMs = 1500;
        /// <summary>
        /// How long after a wave drains the readout may stay short of its target before the press
        /// fails.
        /// </summary>
        internal static int VerifyGraceMs = 700;
        /// <summary>
        /// Minimum time since the last wave before a single final press.
        /// </summary>
        internal static int PrecisionGapMs = 350;

        // Scripts with a press in flight; one at a time per script.
        static readonly List<object> busyScripts = new List<object>();

        /// <summary>
        /// Matched case-insensitively after IsNavigation trims arrows, spaces and colons.
        /// </summary>
        static readonly string[] NavigationWords = new[] { "Back", "Close", "Controls", "Control", "Version info", "Suits", "Quay lại", "Đóng", "Điều khiển" };

        /// <summary>
        /// Menu is the MenuRef index, and Page and Index are positions. Base is the label without
        /// an inline True/False or numeric value, CycleBase and CycleText split other inline
        /// values, and Toggle and Number hold the parsed current value when known.
        /// </summary>
        internal sealed class ItemRow {
            internal int Menu, Page, Index;
            internal string Id, MenuTitle, PageTitle, Section, Key;
            internal string Label, RawLabel, ValueText;
            internal bool ValueSeparate;
            internal bool Header, FlagA, FlagB, Numeric, Real, Wrap, LabelTranslated, Filtered, Advanced, NoPress;
            internal double Step, Min, Max;
            internal string Result;
            internal string Base, TrailingText, CycleBase, CycleText;
            internal bool? Toggle;
            internal double? Number;
            internal NibConfigControls.Resolved Config;
            internal string IniId;
            internal object Item;
        }

        /// <summary>
        /// Path is set only for script-held menus.
        /// </summary>
        internal sealed class MenuRef {
            internal int Index;
            internal object Menu;
            internal bool InRegistry;
            internal string Path;
        }

        // object-identity comparer without hashing the object's contents
        sealed class RefEq : IEqualityComparer<object> {
            public new bool Equals(object a, object b) { return object.ReferenceEquals(a, b); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, matching the reference
            /// comparison.
            /// </summary>
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>
        /// Filled stage by stage by OptionsMenuIndex; ValueRows, Shape and Labels come from
        /// Measure, and ConfigHits only from the last tie-break.
        /// </summary>
        sealed class OptionsCandidate {
            internal MenuRef Ref;
            internal string Title;
            internal int Score;
            internal bool Excluded;
            internal bool TitleEnds;
            internal int Pages, Items, ValueRows, ConfigHits;
            internal string Shape;
            internal HashSet<string> Labels;
        }

        /// <summary>
        /// Kind is action, bool, cycle, int or float; Valued means the value moves with Left/Right,
        /// otherwise Return selects the item.
        /// </summary>
        internal sealed class Plan { internal string Kind; internal bool Valued; }

        // The write engine for unmapped rows: selects the row in its menu,
        // enqueues key presses on the script's keyboard queue, polls until the
        // row's readout reaches the target, then restores the menu state.
        internal sealed class PendingPress : IDeferredMenuAction {
            object script;
            ConcurrentQueue<Tuple<bool, KeyEventArgs>> queue;
            NibAuthorMenuSchema.Found found;
            ItemRow row;
            Plan plan;

            /// <summary>
            /// The menu, page and item located for this press; the item is compared by reference in
            /// Locate and Probe.
            /// </summary>
            object menu;
            object page;
            object item;

            /// <summary>
            /// State captured by Locate and written back by Restore.
            /// </summary>
            object savedCurrent;
            bool savedVisible;
            int savedSelected;

            /// <summary>
            /// applied is set once Apply has changed menu state, restored makes Restore run at most
            /// once, and done stops Poll and Cancel after the first finish or failure.
            /// </summary>
            bool applied, restored, done;
            bool navigated;
            Stage stage;

            /// <summary>
            /// startedAt feeds HardCapMs, enqueuedAt QueueTimeoutMs, drainedAt VerifyGraceMs, and
            /// lastPressAt PrecisionGapMs (MinValue until the first wave).
            /// </summary>
            DateTime startedAt;
            DateTime enqueuedAt;
            DateTime drainedAt;
            DateTime lastPressAt = DateTime.MinValue;

            string mode;
            /// <summary>
            /// firstKey is reported in the result; presses is the running total across waves.
            /// </summary>
            string firstKey;
            int presses;

            /// <summary>
            /// Per-mode targets. numBase is the value seen before the latest wave, used to spot a
            /// wave that changed nothing; lastDir and flips count direction reversals.
            /// </summary>
            bool nextDirection;
            bool boolTarget;
            string cycleBefore;
            double numTarget;
            double? numBase;
            int lastDir;
            int flips;
            object before;
            object result;

            readonly object gate = new object();
            readonly List<object> others = new List<object>();
            readonly List<bool> othersVisible = new List<bool>();
            /// <summary>
            /// Event instances of the latest wave only, used to tell when they were consumed and to
            /// pull them out on timeout or cancel.
            /// </summary>
            readonly HashSet<KeyEventArgs> ours = new HashSet<KeyEventArgs>();

            /// <summary>
            /// null until Finish has run.
            /// </summary>
            public object Result { get { lock (gate) return result; } }

            /// <summary>
            /// Validates first and may return a no-op result before claiming the script, so a no-op
            /// never blocks. It then claims, locates and applies; on failure it restores and
            /// releases before rethrowing.
            /// </summary>
            internal static object Start(object script, ConcurrentQueue<Tuple<bool, KeyEventArgs>> queue, NibAuthorMenuSchema.Found found, ItemRow row, Plan plan, object value) {
                PendingPress press = new PendingPress { script = script, queue = queue, found = found, row = row, plan = plan, mode = plan.Kind, item = row.Item };
                object noop = press.Prepare(value);
                if (noop != null) return noop;
                lock (busyScripts) {
                    // Compared by reference; a second press on a busy script fails instead of
                    // waiting.
                    foreach (object s in busyScripts) if (s == script) throw new InvalidOperationException("BRIDGE_BUSY");
                    busyScripts.Add(script);
                }
                try {
                    press.Locate();
                    press.Apply();
                } catch (Exception) {
                    press.Restore();
                    press.Release();
                    throw;
                }
                return press;
            }

            /// <summary>
            /// Checks the value for the mode and picks the first key; it returns a finished no-op
            /// result when the row is already at the target.
            /// </summary>
            object Prepare(object value) {
                startedAt = Clock();
                if (mode == "action") {
                    firstKey = Keys.Return.ToString();
                    return null;
                }
                if (mode == "bool") {
                    if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    boolTarget = (bool)value;
                    before = row.Toggle.Value;
                    // Already in the target state: no key is sent and the script is not claimed.
                    if (row.Toggle.Value == boolTarget) return Noop(boolTarget);
                    firstKey = (plan.Valued ? Keys.Right : Keys.Return).ToString();
                    return null;
                }
                if (mode == "cycle") {
                    string direction = value as string;
                    // "prev" is accepted only for Left/Right cycles; any other value, including
                    // null, is invalid.
                    if (direction == "next") nextDirection = true;
                    else if (direction == "prev" && plan.Valued) nextDirection = false;
                    else throw new InvalidOperationException("OPTION_VALUE_INVALID");
                    cycleBefore = row.CycleText;
                    before = cycleBefore;
                    firstKey = (nextDirection ? (plan.Valued ? Keys.Right : Keys.Return) : Keys.Left).ToString();
                    return null;
                }
                double? target = AsNumber(value);
                // A numeric target must be finite, in range, on the step grid from Min, and whole
                // for int rows. With Min 0 and Step 5, 35 gives offset 7 and passes, while 37
                // gives 7.4 and fails.
                if (!target.HasValue || double.IsNaN(target.Value) || double.IsInfinity(target.Value) || target.Value < row.Min || target.Value > row.Max)
                    throw new InvalidOperationException("OPTION_VALUE_INVALID");
                double offset = (target.Value - row.Min) / row.Step;
                if (Math.Abs(offset - Math.Round(offset)) > 1e-06) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                if (mode == "int" && Math.Truncate(target.Value) != target.Value) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                numTarget = target.Value;
                numBase = row.Number;
                before = Boxed(row.Number.Value);
                double steps = (numTarget - row.Number.Value) / row.Step;
                // Step count from the current value: current 20, target 35, step 5 gives 3. More
                // than 200 steps is refused.
                if (Math.Abs(steps) > MaxNumericSteps + 0.5) throw new InvalidOperationException("OPTION_STEPS_EXCEEDED");
                if (Math.Abs(numTarget - row.Number.Value) <= Tolerance()) return Noop(Boxed(numTarget));
                // A target further than the tolerance but under half a step away cannot be reached
                // by whole presses, e.g. current 33, target 35, step 5 gives 0.4 steps.
                if (Math.Abs(steps) < 0.5) throw new InvalidOperationException("OPTION_VALUE_INVALID");
                return null;
            }

            /// <summary>
            /// Step 0.1 gives 0.001; the floor of 1e-9 applies only to very small steps.
            /// </summary>
            double Tolerance() {
                return Math.Max(row.Step * 0.01, 1e-09);
            }

            /// <summary>
            /// A whole number in int mode becomes long, anything else double, matching the value
            /// types that Control reports.
            /// </summary>
            object Boxed(double n) {
                if (mode != "int" || Math.Truncate(n) != n) return n;
                return (long)n;
            }

            object Noop(object value) {
                return new { applied = true, verified = true, noop = true, previousValue = before, value = value, key = (string)null, presses = 0, source = "author_menu", navigated = false };
            }

            /// <summary>
            /// Repeats the wide, deep scan on every call, so Probe notices a menu that was removed
            /// or replaced.
            /// </summary>
            static object MenuAt(NibAuthorMenuSchema.Found f, object script, int index) {
                foreach (MenuRef m in Menus(script, f, MaxMenusWide, true)) if (m.Index == index) return m.Menu;
                return null;
            }

            // Finds the row's menu, page and item again and records the state
            // to restore; another visible menu makes the press unsafe.
            void Locate() {
                NibAuthorMenuSchema.Layout l = found.Layout;
                List<MenuRef> menus = Menus(script, found, MaxMenusWide, true);
                menu = null;
                foreach (MenuRef m in menus) if (m.Index == row.Menu) menu = m.Menu;
                if (menu == null) throw new InvalidOperationException("AUTHOR_MENU_CHANGED");
                IList pages = found.M[l.Pages].GetValue(menu) as IList;
                page = pages != null && row.Page < pages.Count ? pages[row.Page] : null;
                IList items = page == null ? null : found.P[l.PageItems].GetValue(page) as IList;
                // The item must be the very same object at the recorded page and position; any
                // shift means the read is stale.
                if (items == null || row.Index >= items.Count || items[row.Index] != item) throw new InvalidOperationException("AUTHOR_MENU_CHANGED");
                savedCurrent = found.M[l.Current].GetValue(menu);
                // The current page must be null or exactly the Page type, since Restore writes it
                // back into that field.
                if (savedCurrent != null && savedCurrent.GetType() != found.Page) throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
                savedVisible = Flag(found.M[l.Visible], menu);
                // The current selection is saved as an int so Restore can put it back.
                savedSelected = Convert.ToInt32(found.P[l.PageSelected].GetValue(page), CultureInfo.InvariantCulture);
                foreach (MenuRef m in menus) {
                    object other = m.Menu;
                    if (other == menu) continue;
                    bool visible = Flag(found.M[l.Visible], other);
                    // Thrown before any menu state changes, so the Restore in Start has nothing to
                    // undo.
                    if (visible) throw new InvalidOperationException("AUTHOR_MENU_BUSY");
                    others.Add(other);
                    othersVisible.Add(visible);
                }
            }

            void Apply() {
                NibAuthorMenuSchema.Layout l = found.Layout;
                // Selects the target row, makes its page current and shows the menu before any key
                // is sent.
                found.P[l.PageSelected].SetValue(page, row.Index);
                found.M[l.Current].SetValue(menu, page);
                found.M[l.Visible].SetValue(menu, true);
                // Set before keys are queued, so Restore undoes the menu changes even if Decide
                // throws below.
                applied = true;
                if (mode == "int" || mode == "float") {
                    int dir, count;
                    // A numeric press with no step to take at the start fails, since Prepare
                    // already returned for the no-op case.
                    if (Decide(row.Number.Value, Clock(), out dir, out count)) throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                    lastDir = dir;
                    Enqueue(dir > 0 ? Keys.Right : Keys.Left, count);
                    return;
                }
                // A backward cycle always presses Left once.
                if (mode == "cycle" && !nextDirection) {
                    Enqueue(Keys.Left, 1);
                    return;
                }
                // Every other mode presses firstKey once, parsed back from its name.
                Enqueue((Keys)Enum.Parse(typeof(Keys), firstKey), 1);
            }

            void Enqueue(Keys key, int count) {
                // Each wave replaces the tracked set, so only the latest wave's events count as
                // still queued.
                ours.Clear();
                for (int i = 0; i < count; i++) {
                    // Each press uses separate down and up instances, enqueued down (true) then up
                    // (false); a count of 3 adds six entries.
                    KeyEventArgs down = new KeyEventArgs(key);
                    KeyEventArgs up = new KeyEventArgs(key);
                    ours.Add(down);
                    ours.Add(up);
                    queue.Enqueue(new Tuple<bool, KeyEventArgs>(true, down));
                    queue.Enqueue(new Tuple<bool, KeyEventArgs>(false, up));
                }
                presses += count;
                enqueuedAt = Clock();
                lastPressAt = enqueuedAt;
                // Back to Queued, so Step waits for this wave to drain and restarts the grace
                // timer.
                stage = Stage.Queued;
                if (firstKey == null) firstKey = key.ToString();
            }

            // Returns true when no further press may be sent; count -1 means
            // wait before the next single press.
            bool Decide(double current, DateTime now, out int dir, out int count) {
                double steps = (numTarget - current) / row.Step;
                dir = steps > 0d ? 1 : -1;
                count = 0;
                // Rounded half up: 2.6 steps gives 3 remaining.
                int remaining = (int)Math.Floor(Math.Abs(steps) + 0.5);
                if (remaining <= 0 || presses >= MaxNumericSteps) return true;
                // Each wave covers half the remaining steps, capped at 25 and by the press budget.
                // Going from 0 to 100 with step 1 sends 25, 25, 25, 12, 6, 3, 2 and 1, then one
                // single press.
                if (remaining >= 2) {
                    count = Math.Min(Math.Min(remaining / 2, MaxPressesPerWave), MaxNumericSteps - presses);
                    return false;
                }
                // A last single step waits until PrecisionGapMs have passed since the previous
                // wave; count -1 tells Step to poll again later.
                if (lastPressAt != DateTime.MinValue && (now - lastPressAt).TotalMilliseconds < PrecisionGapMs) {
                    count = -1;
                    return false;
                }
                count = 1;
                return false;
            }

            /// <summary>
            /// Non-blocking: false while pending, true once finished or already done. A failure
            /// restores and releases before rethrowing, and later polls return true with Result
            /// still null.
            /// </summary>
            public bool Poll() {
                lock (gate) {
                    if (done) return true;
                    try {
                        if (!Step()) return false;
                        Finish();
                        return true;
                    } catch (Exception) {
                        Restore();
                        Release();
                        done = true;
                        throw;
                    }
                }
            }

            /// <summary>
            /// Pulls only our still-queued events, then restores and releases; Result stays null.
            /// </summary>
            public void Cancel(string code) {
                lock (gate) {
                    if (done) return;
                    done = true;
                    try { RemoveOurs(); } catch (Exception) { }
                    Restore();
                    Release();
                }
            }

            bool StillQueued() {
                // Enumerating a ConcurrentQueue reads a moment-in-time snapshot, so this does not
                // block the game's own dequeues.
                foreach (Tuple<bool, KeyEventArgs> e in queue) if (e != null && ours.Contains(e.Item2)) return true;
                return false;
            }

            void RemoveOurs() {
                List<Tuple<bool, KeyEventArgs>> keep = new List<Tuple<bool, KeyEventArgs>>();
                Tuple<bool, KeyEventArgs> e;
                int guard = 0;
                // Drains at most 8192 entries, keeps every one that is not ours, and re-enqueues
                // them in their original order.
                while (guard++ < 8192 && queue.TryDequeue(out e)) {
                    if (e == null || !ours.Contains(e.Item2)) keep.Add(e);
                }
                foreach (Tuple<bool, KeyEventArgs> k in keep) if (k != null) queue.Enqueue(k);
                ours.Clear();
            }

            // Re-reads the target row; a different item or identity means the
            // menu changed under the press.
            ItemRow Probe() {
                NibAuthorMenuSchema.Layout l = found.Layout;
                object m = MenuAt(found, script, row.Menu);
                IList pages = m == null ? null : found.M[l.Pages].GetValue(m) as IList;
                object p = pages != null && row.Page < pages.Count ? pages[row.Page] : null;
                IList items = p == null ? null : found.P[l.PageItems].GetValue(p) as IList;
                object it = items != null && row.Index < items.Count ? items[row.Index] : null;
                if (it == null || it != item) throw new InvalidOperationException("AUTHOR_MENU_CHANGED");
                ItemRow now = new ItemRow { Menu = row.Menu, Page = row.Page, Index = row.Index, Item = it };
                Fill(found, now, it, true);
                // With a key, the keys must match. Without one, the label part without the value
                // must match, using CycleBase for cycles because their Base holds the value too.
                bool same = now.Key == row.Key && (!string.IsNullOrEmpty(row.Key) || (mode == "cycle" ? now.CycleBase == row.CycleBase : now.Base == row.Base));
                if (!same) throw new InvalidOperationException("AUTHOR_MENU_CHANGED");
                return now;
            }

            bool Step() {
                DateTime now = Clock();
                // Queued: wait for the game to consume this wave. Past QueueTimeoutMs the leftover
                // events are pulled and the press fails.
                if (stage == Stage.Queued) {
                    if (StillQueued()) {
                        if ((now - enqueuedAt).TotalMilliseconds >= QueueTimeoutMs) {
                            RemoveOurs();
                            throw new InvalidOperationException("AUTHOR_KEY_QUEUE_TIMEOUT");
                        }
                        return false;
                    }
                    stage = Stage.Observe;
                    // drainedAt starts this wave's grace window.
                    drainedAt = now;
                }
                bool graceOver = (now - drainedAt).TotalMilliseconds >= VerifyGraceMs;
                // An action has no readout, so it ends once its keys are consumed, and Finish
                // reports it as unverified.
                if (mode == "action") return true;
                ItemRow current = Probe();
                if (mode == "bool") {
                    // bool finishes as soon as the target state shows, and fails only after the
                    // grace window.
                    if (current.Toggle.HasValue && current.Toggle.Value == boolTarget) return true;
                    if (!graceOver) return false;
                    throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                }
                if (mode == "cycle") {
                    // A cycle succeeds on any readout different from the one before, so a single
                    // press completes it.
                    if (current.CycleText != null && current.CycleText != cycleBefore) return true;
                    if (!graceOver) return false;
                    throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                }
                if (!current.Number.HasValue) {
                    if (!graceOver) return false;
                    throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                }
                double value = current.Number.Value;
                // Within tolerance of the target ends the press.
                if (Math.Abs(numTarget - value) <= Tolerance()) return true;
                // The hard cap runs from Prepare across all waves.
                if ((now - startedAt).TotalMilliseconds > HardCapMs) throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                // No change since the last wave: wait out the grace window, then fail.
                if (Math.Abs(value - numBase.Value) <= Tolerance()) {
                    if (!graceOver) return false;
                    throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                }
                int dir, count;
                if (Decide(value, now, out dir, out count)) throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                if (count < 0) return false;
                // The third reversal of direction fails the press, so it cannot swing around the
                // target indefinitely.
                if (lastDir != 0 && dir != lastDir && ++flips > 2) throw new InvalidOperationException("ACTION_RESULT_UNVERIFIED");
                lastDir = dir;
                // The observed value becomes the base for the next no-change check.
                numBase = value;
                Enqueue(dir > 0 ? Keys.Right : Keys.Left, count);
                return false;
            }

            void Finish() {
                NibAuthorMenuSchema.Layout l = found.Layout;
                bool moved = false;
                try {
                    // navigated is true when the current page changed, or any other menu's
                    // visibility changed, while keys ran; read errors here are ignored.
                    if (found.M[l.Current].GetValue(menu) != page) moved = true;
                    for (int i = 0; i < others.Count; i++)
                        if (Flag(found.M[l.Visible], others[i]) != othersVisible[i]) moved = true;
                } catch (Exception) { }
                navigated = moved;
                object after = null;
                bool verified = mode != "action";
                if (verified) {
                    ItemRow now = Probe();
                    // The final readout is taken before the state is restored.
                    after = mode == "bool" ? (object)now.Toggle : mode == "cycle" ? now.CycleText : now.Number.HasValue ? Boxed(now.Number.Value) : null;
                }
                Restore();
                Release();
                done = true;
                // The result is built last; Poll returns true right after.
                result = new { applied = true, verified = verified, previousValue = before, value = after, key = firstKey, presses = presses, source = "author_menu", navigated = navigated };
            }

            void Restore() {
                // Runs at most once and only after Apply changed state. Each write is guarded
                // separately, so one failing field does not stop the rest.
                if (!applied || restored) return;
                restored = true;
                NibAuthorMenuSchema.Layout l = found.Layout;
                try { found.P[l.PageSelected].SetValue(page, savedSelected); } catch (Exception) { }
                try { found.M[l.Current].SetValue(menu, savedCurrent); } catch (Exception) { }
                try { found.M[l.Visible].SetValue(menu, savedVisible); } catch (Exception) { }
                for (int i = 0; i < others.Count; i++) {
                    try { found.M[l.Visible].SetValue(others[i], othersVisible[i]); } catch (Exception) { }
                }
            }

            void Release() {
                // Removes by reference; every finish, failure and cancel path calls it.
                lock (busyScripts) busyScripts.RemoveAll(s => s == script);
            }

            /// <summary>
            /// Queued waits for our events to be consumed; Observe reads the row back.
            /// </summary>
            enum Stage { Queued, Observe }
        }
    }
}
