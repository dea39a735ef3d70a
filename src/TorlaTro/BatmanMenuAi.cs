/*
 * Exposes summonable ally, enemy and killer peds, plus two clear actions, to a menu by reading and
 * invoking non-public members of another script object through reflection. Choices builds one
 * entry per catalog suit, checking each suit's model against its config and the game's model
 * checks, and Controls wraps those entries into five action descriptors. Invoke resolves a suit by
 * file name and calls the menu's summon method and then the script's create method inside a scope
 * that preserves the player model. It then re-reads the script's state and throws unless the
 * player, active suit, catalog size and tracking lists match what was expected. Clear removes one
 * role and confirms that only that role's records went away, and every failure is raised as an
 * exception carrying a fixed code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TorlaTro {
  internal static class BatmanMenuAi {
    /// <summary>
    /// Includes static, instance, public and non-public members, so private fields and methods of
    /// the other script can be found.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private static object Read(object owner, string name) {
      // If the field does not exist, GetField returns null and GetValue then throws a
      // NullReferenceException instead of returning null.
      return owner.GetType().GetField(name, Flags).GetValue(owner);
    }
    /// <summary>
    /// Returns the model only when the config's runtime type is BatmanMenuPersistence.IniType, the
    /// suit's and config's name fields agree, and the model matches another suit field ignoring
    /// case. Every failure throws SUIT_MODEL_INVALID.
    /// </summary>
    private static string ModelName(object suit) {
      object config = Read(suit, "̗̉̅");
      if (config == null || config.GetType().FullName != BatmanMenuPersistence.IniType) throw new InvalidOperationException("SUIT_MODEL_INVALID");
      string name = Read(suit, "̗̉̍") as string, configName = Read(config, "̂̒̋") as string;
      if (string.IsNullOrWhiteSpace(name) || name != configName) throw new InvalidOperationException("SUIT_MODEL_INVALID");
      // Passes "model", "general", the sentinel default and the suit name, in that order, to a
      // four-string lookup on the config.
      string model = config.GetType().GetMethod("̂̒̆", Flags, null, new[]{ typeof(string), typeof(string), typeof(string), typeof(string) }, null).Invoke(config, new object[]{ "model", "general", "__LANLEFEN_MISSING__", name }) as string;
      // Reads both names again after the lookup, so a call that changed either one is rejected. A
      // blank result, the returned sentinel, or more than 240 characters also fails.
      if (name != Read(config, "̂̒̋") as string || name != Read(suit, "̗̉̍") as string || string.IsNullOrWhiteSpace(model) || model == "__LANLEFEN_MISSING__" || model.Length > 240) throw new InvalidOperationException("SUIT_MODEL_INVALID");
      foreach (char c in model) if (char.IsControl(c)) throw new InvalidOperationException("SUIT_MODEL_INVALID");
      string expected = Read(suit, "̖̉̒") as string;
      if (!string.Equals(model, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SUIT_MODEL_INVALID");
      return model;
    }
    /// <summary>
    /// Uses the invariant culture with NumberStyles.Integer, so " -42 " parses to -42, while
    /// "1,000" and "0x10" do not parse.
    /// </summary>
    private static bool NumericModel(string name, out int hash) {
      return int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out hash);
    }
    private static int ModelHash(string name) {
      // "player" in any casing uses the current character's hash, text such as "12345" becomes
      // hash 12345, and any other text is hashed by GTA.Model.
      if (name.Equals("player", StringComparison.OrdinalIgnoreCase)) return Game.Player.Character.Model.Hash;
      int numeric;
      return NumericModel(name, out numeric) ? numeric : new GTA.Model(name).Hash;
    }
    private static bool Available(int hash) {
      // All three natives must return true, and evaluation stops at the first false one.
      return Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, hash) && Function.Call<bool>(Hash.IS_MODEL_VALID, hash) && Function.Call<bool>(Hash.IS_MODEL_A_PED, hash);
    }
    private static IList Catalog(object script) {
      object context = Read(script, "̆̒");
      // Yields null when the context is null or the field does not hold an IList.
      return context == null ? null : Read(context, "̖̃̊") as IList;
    }
    private static string FileName(object suit) {
      string path = Read(suit, "̗̉̍") as string;
      // Keeps only the last path segment, so "suits\\a.ini" becomes "a.ini".
      return path == null ? null : Path.GetFileName(path);
    }
    internal static bool ValidSuitFile(string file) {
      // Accepts only a bare name of at most 160 characters with no separator, colon, control
      // character or dot-only segment.
      if (string.IsNullOrWhiteSpace(file) || file.Length > 160 || file == "." || file == "..") return false;
      if (file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
      foreach (char c in file) if (char.IsControl(c)) return false;
      return true;
    }
    /// <summary>
    /// Needs exactly one catalog entry whose file name matches ordinally, with case counting. No
    /// match or a null catalog gives SUIT_NOT_SUPPORTED, and a second match gives SUIT_AMBIGUOUS.
    /// </summary>
    private static object Selected(object script, string file) {
      if (!ValidSuitFile(file)) throw new InvalidOperationException("SUIT_NOT_SUPPORTED");
      IList catalog = Catalog(script);
      object result = null;
      if (catalog != null) foreach (object suit in catalog) if (string.Equals(FileName(suit), file, StringComparison.Ordinal)) {
        if (result != null) throw new InvalidOperationException("SUIT_AMBIGUOUS");
        result = suit;
      }
      if (result == null) throw new InvalidOperationException("SUIT_NOT_SUPPORTED");
      return result;
    }
    internal static List<object> Choices(object script) {
      List<object> result = new List<object>();
      IList catalog = Catalog(script);
      if (catalog == null) return result;
      // A catalog of more than 256 entries fails the whole listing.
      if (catalog.Count > 256) throw new InvalidOperationException("SUIT_CATALOG_LIMIT");
      HashSet<string> files = new HashSet<string>(StringComparer.Ordinal);
      foreach (object suit in catalog) {
        string file = FileName(suit);
        // One invalid or duplicated file name throws for the whole list instead of skipping that
        // entry.
        if (!ValidSuitFile(file) || !files.Add(file)) throw new InvalidOperationException("SUIT_AMBIGUOUS");
        // Each entry starts disabled and gets enabled only when the model resolves and is
        // available.
        Dictionary<string, object> item = new Dictionary<string, object> { { "file", file }, { "label", Read(suit, "̖̉̔") as string ?? file }, { "modelAvailable", false }, { "enabled", false } };
        try {
          string model = ModelName(suit);
          int hash = ModelHash(model), numeric;
          // playerModel is reported only for named models, not for "player" or numeric hashes.
          if (!model.Equals("player", StringComparison.OrdinalIgnoreCase) && !NumericModel(model, out numeric)) item["playerModel"] = model;
          item["playerModelHash"] = hash;
          bool available = Available(hash);
          item["modelAvailable"] = available;
          item["enabled"] = available;
          if (!available) item["reason"] = "PED_NOT_AVAILABLE";
        }
        catch { item["reason"] = "SUIT_MODEL_INVALID"; }
        result.Add(item);
      }
      return result;
    }
    private static object Suit(object script) {
      // Returns the active suit only when the state field reads 0, the controller points back at
      // that suit, and the controller's ped exists and is the player's character.
      if (Convert.ToInt32(Read(script, "̎̆")) != 0) return null;
      object active = Read(script, "̆̓"), controller = Read(script, "̒̈");
      if (active == null || controller == null || active != Read(controller, "̘̄̍")) return null;
      Ped spawned = Read(controller, "̘̄̏") as Ped;
      if (spawned == null || !spawned.Exists() || spawned.Handle != Game.Player.Character.Handle) return null;
      return active;
    }
    internal static List<object> Controls(object script) {
      List<object> suits = Choices(script);
      // Spawn actions depend on at least one entry being listed, even if every entry is disabled.
      bool active = Convert.ToInt32(Read(script, "̎̆")) == 0 && suits.Count > 0;
      List<object> controls = new List<object>();
      foreach (string id in new[] { "ally", "enemy", "killer", "clear_allies", "clear_enemies" }) {
        string label = id == "ally" ? "Tạo đồng minh" : (id == "enemy" ? "Tạo đối thủ" : id == "killer" ? "Tạo sát thủ" : id == "clear_allies" ? "Xóa đồng minh" : "Xóa đối thủ");
        var control = new Dictionary<string, object> { { "id", "ai:" + id }, { "label", label }, { "path", new[] { "Đồng minh và đối thủ" } }, { "kind", "action" }, { "enabled", id.StartsWith("clear_", StringComparison.Ordinal) ? ClearReady(script) : active }, { "valueKnown", false }, { "applyMode", "live" } };
        // The three spawn controls share the same choices list instance.
        if (!id.StartsWith("clear_", StringComparison.Ordinal)) control["suitChoices"] = suits;
        if (!(bool)control["enabled"]) control["reason"] = id.StartsWith("clear_", StringComparison.Ordinal) ? "BATMAN_AI_OWNERSHIP_UNKNOWN" : "BATMAN_POWERS_NOT_ACTIVE";
        controls.Add(control);
      }
      return controls;
    }
    internal static object Invoke(object script, string id, string suitFile = null) {
      if (id == "ai:clear_allies" || id == "ai:clear_enemies") {
        // Clear actions take no suit, so passing any file name is an error.
        if (suitFile != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
        return Clear(script, id == "ai:clear_allies");
      }
      if (id != "ai:ally" && id != "ai:enemy" && id != "ai:killer") throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
      // A nonzero state field blocks spawning.
      if (Convert.ToInt32(Read(script, "̎̆")) != 0) throw new InvalidOperationException("BATMAN_TRANSITION_BUSY");
      object source = Selected(script, suitFile);
      string playerModel = ModelName(source);
      int suitModelHash = ModelHash(playerModel);
      if (!Available(suitModelHash)) throw new InvalidOperationException("PED_NOT_AVAILABLE");
      object menu = Read(script, "̆̒");
      IList flyings = Catalog(script);
      // Snapshots the catalog size, active suit, controller, player handle, player model and
      // preview field so that they can be compared after summon and create.
      int count = flyings.Count;
      object sourceFlying = Read(script, "̆̓");
      object originalController = Read(script, "̒̈");
      int originalPlayerHandle = Game.Player.Character.Handle;
      int initialPlayerModel = Game.Player.Character.Model.Hash;
      object initialPreview = sourceFlying == null ? null : Read(sourceFlying, "̖̗̉");
      MethodInfo summon = menu.GetType().GetMethod("̃̊̔", Flags, null, new[] { typeof(string), typeof(bool) }, null);
      // The create method looked up below has no matching null check.
      if (summon == null) throw new InvalidOperationException("BATMAN_AI_SCHEMA_CHANGED");
      object flying, result;
      // The using block disposes the restore scope even when summon or create throws.
      using (IDisposable restore = BatmanMenuRelease.PreserveOriginalModel(script)) {
        flying = summon.Invoke(menu, new object[] { Read(source, "̗̉̍"), false });
        // The summoned suit must be a new object of the same type with the same model and path
        // text, and the catalog must not grow.
        if (flying == null || flying.GetType() != source.GetType() || flying == source || ModelName(flying) != playerModel || Read(flying, "̗̉̍").ToString() != Read(source, "̗̉̍").ToString() || flyings.Count != count) throw new InvalidOperationException("BATMAN_AI_UNVERIFIED");
        MethodInfo create = script.GetType().GetMethod("̂̐", Flags, null, new[] { flying.GetType(), typeof(bool), typeof(bool), typeof(bool) }, null);
        // Resolves the selection again just before create, so a catalog change or a model that is
        // no longer loadable stops the spawn.
        if (!ReferenceEquals(Selected(script, suitFile), source) || !Available(suitModelHash)) throw new InvalidOperationException("PED_NOT_AVAILABLE");
        // Ally passes false for both flags, enemy sets only the first and killer only the second.
        // The last argument is always false.
        result = create.Invoke(script, new object[] { flying, id == "ai:enemy", id == "ai:killer", false });
      }
      // Any change to the snapshotted state after the scope closes counts as unverified, even when
      // a ped was created.
      if (!(Read(script, "̆̓") == sourceFlying && Read(script, "̒̈") == originalController && Game.Player.Character.Handle == originalPlayerHandle && Game.Player.Character.Model.Hash == initialPlayerModel && (sourceFlying == null || Read(sourceFlying, "̖̗̉") == initialPreview) && flyings.Count == count)) throw new InvalidOperationException("BATMAN_AI_UNVERIFIED");
      if (result == null) throw new InvalidOperationException("BATMAN_AI_REFUSED");
      Ped ped = Read(result, "̘̄̏") as Ped;
      // The ped must exist, must not be the player, must carry the suit's model hash, and the
      // result must reference the summoned suit.
      if (ped == null || !ped.Exists() || ped.Handle == Game.Player.Character.Handle || ped.Model.Hash != suitModelHash || Read(result, "̘̄̍") != flying) throw new InvalidOperationException("BATMAN_AI_UNVERIFIED");
      bool tracked = false;
      // Allies are looked up in one list, and enemies and killers in the other, by reference.
      foreach (object spawned in (IList)Read(script, id == "ai:ally" ? "̍̑" : "̍̒")) if (spawned == result) tracked = true;
      if (!tracked) throw new InvalidOperationException("BATMAN_AI_UNVERIFIED");
      // Substring(3) drops the "ai:" prefix, so "ai:killer" gives "killer".
      return new { ok = true, owned = true, role = id.Substring(3), pedHandle = ped.Handle };
    }
    private static object Clear(object script, bool allies) {
      if (!ClearReady(script)) throw new InvalidOperationException("BATMAN_AI_OWNERSHIP_UNKNOWN");
      IList owned = (IList)Read(script, "̒̌");
      // removed is the count taken before the call, and kept is used afterwards to prove the other
      // role was untouched.
      int removed = CountRole(owned, allies), kept = CountRole(owned, !allies), player = Game.Player.Character.Handle, model = Game.Player.Character.Model.Hash;
      MethodInfo clear = script.GetType().GetMethod(allies ? "̄̂" : "̄́", Flags, null, new[] { typeof(bool) }, null);
      clear.Invoke(script, new object[] { false });
      // Passes only when no records of the cleared role remain, the other role's count is
      // unchanged, and the player's handle and model are the same.
      if (CountRole(owned, allies) != 0 || CountRole(owned, !allies) != kept || Game.Player.Character.Handle != player || Game.Player.Character.Model.Hash != model) throw new InvalidOperationException("BATMAN_AI_CLEAR_UNVERIFIED");
      return new { ok = true, removed = removed, role = allies ? "allies" : "enemies" };
    }
    /// <summary>
    /// Returns true for an empty list. Every record's controller must hold a bool flag, must not be
    /// the script's own controller, and must not drive the player ped. Any exception gives false.
    /// </summary>
    private static bool ClearReady(object script) {
      try {
        IList records = Read(script, "̒̌") as IList;
        if (records == null) return false;
        foreach (object record in records) {
          object controller = Read(record, "̖̅̇");
          if (!(Read(controller, "̅̀̓") is bool)) return false;
          Ped ped = Read(controller, "̘̄̏") as Ped;
          if (controller == Read(script, "̒̈") || (ped != null && ped.Handle == Game.Player.Character.Handle)) return false;
        }
        return true;
      }
      catch { return false; }
    }
    private static int CountRole(IList list, bool allies) {
      int result = 0;
      // CountRole(list, true) counts records whose flag is true. The cast throws if the flag is
      // not a bool, which ClearReady rules out before Clear calls this.
      foreach (object record in list) if ((bool)Read(Read(record, "̖̅̇"), "̅̀̓") == allies) result++;
      return result;
    }
  }
}
