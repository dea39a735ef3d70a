/*
 * Pages a menu snapshot for the bridge's get_menu and invoke_menu replies, and can first narrow it
 * to a "quick" view. Response finds the "menu" value in a successful reply and runs it through
 * View and then Page, using the view and page named in the request payload. It turns any
 * InvalidOperationException into a failed reply that keeps the same id. Page splits the controls
 * list greedily by item count and by serialized JSON size, and caches the split per list instance.
 * ValidateSnapshotPage runs the same steps to check a request, and DigestControls hashes a
 * controls list as one JSON array.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Windows.Forms;

namespace TorlaTro
{
    internal static class NibMenuPaging
    {
        /// <summary>
        /// A contiguous slice of the controls list: the index of its first control and how many
        /// controls it holds.
        /// </summary>
        private sealed class Range { internal int Start; internal int Count; }
        /// <summary>
        /// The limits are at most 128 controls per page, 32768 controls per menu, 393216 bytes of
        /// UTF-8 JSON per page and 256 pages, so valid page numbers run from 0 to 255.
        /// </summary>
        internal const int PageItems = 128, MaxItems = 32768, PageBytes = 393216, MaxPages = 256;
        /// <summary>
        /// Holds the computed ranges for each controls list, keyed by the list instance. A list
        /// must not change after its first paging, because its cached ranges are reused as they
        /// are.
        /// </summary>
        private static readonly ConditionalWeakTable<IList, List<Range>> partitions = new ConditionalWeakTable<IList, List<Range>>();
        internal static bool IsMenu(BridgeRequest request) { return request != null && (request.cmd == "get_menu" || request.cmd == "invoke_menu"); }
        /// <summary>
        /// A payload without a "page" key means page 0. The value must be a boxed int or long, so a
        /// double or a string throws. For example 3L gives page 3, and 256 or -1 throws
        /// MENU_PAGE_INVALID.
        /// </summary>
        internal static int RequestPage(BridgeRequest request)
        {
            object raw;
            if (request.payload == null || !request.payload.TryGetValue("page", out raw)) return 0;
            var number = raw as int? ?? raw as long?; if (number == null) throw new InvalidOperationException("MENU_PAGE_INVALID");
            var page = number.Value; if (page < 0 || page >= MaxPages) throw new InvalidOperationException("MENU_PAGE_INVALID");
            return (int)page;
        }
        internal static string RequestView(BridgeRequest request)
        {
            // A missing "view" key selects the full menu (null). Any value other than the string
            // "quick" is rejected.
            object raw; if (request.payload == null || !request.payload.TryGetValue("view", out raw)) return null;
            if (!(raw is string) || !object.Equals(raw, "quick")) throw new InvalidOperationException("MENU_VIEW_INVALID");
            return "quick";
        }
        /// <summary>
        /// An explicit quickGroup must be one of the six names, and a non-string value or any other
        /// name throws. Without one, the group is taken from known ids. "vehicles", "skills" and
        /// "hud" can only be set explicitly, and a null result keeps the row out of the quick view.
        /// </summary>
        private static string QuickGroup(Dictionary<string, object> row)
        {
            object raw; if (row.TryGetValue("quickGroup", out raw)) { var group = raw as string; if (group == "power" || group == "npc" || group == "vehicles" || group == "skills" || group == "hud" || group == "menu") return group; throw new InvalidOperationException("MENU_SCHEMA_INVALID"); }
            object idRaw; var id = row.TryGetValue("id", out idRaw) ? idRaw as string : null;
            if (id == "power.enabled") return "power";
            if (id == "ai:ally" || id == "ai:enemy" || id == "ai:killer" || id == "ai:clear_allies" || id == "ai:clear_enemies" || id == "ai:clear_killers") return "npc";
            if (id == "menu:open_original" || (id != null && id.StartsWith("menu:open_original:", StringComparison.Ordinal))) return "menu";
            return null;
        }
        /// <summary>
        /// With no view, this returns a shallow copy of the snapshot. For "quick", each control row
        /// is copied before "quickGroup" is written into it. Only rows that have a group and whose
        /// kind is action, bool, enum or profile are kept, in their original order.
        /// </summary>
        internal static Dictionary<string, object> View(object snapshot, string view)
        {
            var copied = Copy(snapshot); if (view == null) return copied;
            if (view != "quick") throw new InvalidOperationException("MENU_VIEW_INVALID");
            object controlsObject; if (!copied.TryGetValue("controls", out controlsObject) || !(controlsObject is IList)) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
            var controls = (IList)controlsObject; if (controls.Count > MaxItems) throw new InvalidOperationException("MENU_TOO_LARGE");
            var result = new List<object>();
            foreach (var raw in controls)
            {
                var row = Copy(raw); var group = QuickGroup(row); if (group == null) continue;
                object kindObject; var kind = row.TryGetValue("kind", out kindObject) ? kindObject as string : null;
                if (kind != "action" && kind != "bool" && kind != "enum" && kind != "profile") continue;
                row["quickGroup"] = group; result.Add(row);
            }
            copied["controls"] = result; copied["view"] = "quick"; return copied;
        }

        /// <summary>
        /// Makes a shallow, ordinal-keyed copy. It takes a generic string dictionary, a non-generic
        /// dictionary whose keys are all strings, or any other object through its public readable
        /// non-indexed instance properties, such as an anonymous type. Null input throws
        /// MENU_SCHEMA_INVALID.
        /// </summary>
        private static Dictionary<string, object> Copy(object value)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            var typed = value as IDictionary<string, object>;
            if (typed != null) { foreach (var item in typed) result.Add(item.Key, item.Value); return result; }
            var untyped = value as IDictionary;
            if (untyped != null)
            {
                foreach (DictionaryEntry item in untyped) { if (!(item.Key is string)) throw new InvalidOperationException("MENU_SCHEMA_INVALID"); result.Add((string)item.Key, item.Value); }
                return result;
            }
            if (value == null) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
            foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (property.CanRead && property.GetIndexParameters().Length == 0) result.Add(property.Name, property.GetValue(value, null));
            return result;
        }

        /// <summary>
        /// Measures a value as the UTF-8 byte count of its JSON. MaxJsonLength caps the serialized
        /// length at PageBytes characters. Every serializer failure, including that cap, is
        /// reported as MENU_PAGE_TOO_LARGE.
        /// </summary>
        private static int Bytes(object value)
        {
            try { return Encoding.UTF8.GetByteCount(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = PageBytes }.Serialize(value)); }
            catch { throw new InvalidOperationException("MENU_PAGE_TOO_LARGE"); }
        }

        /// <summary>
        /// Returns the cached ranges for this list instance, or computes and stores them. A
        /// controls value that is not an IList arrives as null and is rejected.
        /// </summary>
        private static List<Range> Partition(Dictionary<string, object> menu, IList controls)
        {
            if (controls == null) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
            List<Range> cached; if (partitions.TryGetValue(controls, out cached)) return cached;
            var result = PartitionUncached(menu, controls); partitions.Add(controls, result); return result;
        }

        /// <summary>
        /// Packs the controls greedily into pages. Each control costs its JSON bytes, plus 1 byte
        /// for the comma when it is not the first on its page. For example, with a 200-byte
        /// envelope and 1000-byte controls, 128 controls use 200+1000+127*1001 = 128327 bytes. The
        /// count limit is therefore what ends each page, and 300 controls give the ranges 0-127,
        /// 128-255 and 256-299. An empty list gives one empty range, so page 0 stays valid.
        /// </summary>
        private static List<Range> PartitionUncached(Dictionary<string, object> menu, IList controls)
        {
            if (controls.Count > MaxItems) throw new InvalidOperationException("MENU_TOO_LARGE");
            var envelope = new Dictionary<string, object>(menu);
            // The fixed cost is measured with an empty array and the widest possible numbers. This
            // means the real page, pageCount and totalControls values can never make a page larger
            // than it was measured.
            envelope["controls"] = new object[0]; envelope["page"] = MaxPages - 1;
            envelope["pageCount"] = MaxPages; envelope["totalControls"] = MaxItems;
            var baseBytes = Bytes(envelope); if (baseBytes > PageBytes) throw new InvalidOperationException("MENU_PAGE_TOO_LARGE");
            var ranges = new List<Range>(); var current = new Range(); var used = baseBytes;
            for (var index = 0; index < controls.Count; index++)
            {
                var size = Bytes(controls[index]);
                // A single control that cannot fit on an otherwise empty page can never be placed,
                // so the whole menu is rejected.
                if (size > PageBytes - baseBytes) throw new InvalidOperationException("MENU_PAGE_TOO_LARGE");
                var separator = current.Count == 0 ? 0 : 1;
                if (current.Count == PageItems || used + size + separator > PageBytes)
                {
                    ranges.Add(current);
                    // This is checked before another page is opened, so at most MaxPages ranges
                    // are ever produced.
                    if (ranges.Count >= MaxPages) throw new InvalidOperationException("MENU_PAGE_TOO_LARGE");
                    current = new Range { Start = index }; used = baseBytes; separator = 0;
                }
                current.Count++; used += size + separator;
            }
            ranges.Add(current);
            if (ranges.Count > MaxPages) throw new InvalidOperationException("MENU_PAGE_TOO_LARGE");
            return ranges;
        }

        /// <summary>
        /// The page number must fall within both MaxPages and the page count computed for this
        /// snapshot. The result is a copy of the snapshot that holds only this page's controls,
        /// plus the page, pageCount and totalControls fields.
        /// </summary>
        internal static Dictionary<string, object> Page(object snapshot, int page)
        {
            if (page < 0 || page >= MaxPages) throw new InvalidOperationException("MENU_PAGE_INVALID");
            var copied = Copy(snapshot);
            object raw; if (!copied.TryGetValue("controls", out raw)) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
            var controls = raw as IList; var ranges = Partition(copied, controls);
            if (page >= ranges.Count) throw new InvalidOperationException("MENU_PAGE_INVALID");
            var range = ranges[page]; var selected = new List<object>(range.Count);
            for (var index = 0; index < range.Count; index++) selected.Add(controls[range.Start + index]);
            copied["controls"] = selected; copied["page"] = page; copied["pageCount"] = ranges.Count; copied["totalControls"] = controls.Count;
            return copied;
        }

        /// <summary>
        /// The result is thrown away; the call only raises the same errors that a real page request
        /// would.
        /// </summary>
        internal static void ValidateSnapshotPage(object snapshot, int page) { Page(snapshot, page); }
        internal static void ValidateSnapshotPage(object snapshot, BridgeRequest request)
        {
            // For invoke_menu, this applies the same view and page as Response. The control_id
            // must then equal, as an exact string, the id of a control on that page. A control
            // elsewhere in the menu gives MENU_CONTROL_UNAVAILABLE.
            var page = Page(View(snapshot, RequestView(request)), RequestPage(request));
            if (request.cmd != "invoke_menu") return;
            var id = request.GetPayloadValue("control_id", "");
            foreach (var rawControl in (IList)page["controls"])
            {
                object itemIdObject; var item = Copy(rawControl); if (item.TryGetValue("id", out itemIdObject) && object.Equals(itemIdObject, id)) return;
            }
            throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
        }

        internal static byte[] DigestControls(IList controls, string suffix)
        {
            return DigestControls(controls, "", suffix);
        }

        /// <summary>
        /// The hash is the SHA-256 of prefix + "[" + the controls' JSON joined with commas + "]" +
        /// suffix. Each piece is fed to the digest in turn, so the whole string is never built. An
        /// empty list hashes prefix + "[]" + suffix.
        /// </summary>
        internal static byte[] DigestControls(IList controls, string prefix, string suffix)
        {
            if (controls == null) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
            if (controls.Count > MaxItems) throw new InvalidOperationException("MENU_TOO_LARGE");
            using (var digest = SHA256.Create())
            {
                var data = Encoding.UTF8.GetBytes(prefix + "["); digest.TransformBlock(data, 0, data.Length, data, 0);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                for (var index = 0; index < controls.Count; index++)
                {
                    data = Encoding.UTF8.GetBytes((index == 0 ? "" : ",") + serializer.Serialize(controls[index]));
                    digest.TransformBlock(data, 0, data.Length, data, 0);
                }
                data = Encoding.UTF8.GetBytes("]" + suffix); digest.TransformFinalBlock(data, 0, data.Length);
                return digest.Hash;
            }
        }

        /// <summary>
        /// Non-menu commands, null replies and failed replies pass through unchanged. Only "menu"
        /// is replaced inside the copied data, and every other key in the data is kept.
        /// </summary>
        internal static BridgeResponse Response(BridgeRequest request, BridgeResponse response)
        {
            if (!IsMenu(request) || response == null || !response.success) return response;
            try { var copied = Copy(response.data); object raw; if (!copied.TryGetValue("menu", out raw)) throw new InvalidOperationException("MENU_SCHEMA_INVALID");
                copied["menu"] = Page(View(raw, RequestView(request)), RequestPage(request)); return BridgeResponse.Ok(response.id, copied); }
            catch (InvalidOperationException ex) { return BridgeResponse.Fail(response.id, ex.Message); }
        }
    }
}
