/*
 * Turns the saved-vehicle entries of one specific legacy script into menu rows, and carries out
 * the actions behind those rows. Map checks a schema item and builds an action row for it. For
 * some keys it adds a delete row whose id carries a SHA-256 of the saved file. Invoke runs Map
 * again over every item through InspectDetailed to find the one row whose id matches. It then
 * either deletes the saved file or calls the script's apply method by reflection and checks the
 * outcome. All private script state is read by field name, and game queries go through the
 * replaceable Operations field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GTA;

namespace TorlaTro
{
    internal static class LegacyCriminalVehicles
    {
        /// <summary>
        /// Snapshot taken through IOperations. A default instance, with false flags and zero
        /// numbers, stands for a missing or non-vehicle object.
        /// </summary>
        internal sealed class VehicleState
        {
            internal bool Exists;
            internal bool Driveable;
            internal bool Occupied;
            internal int Handle;
            internal double Distance;
        }

        internal interface IOperations
        {
            VehicleState Vehicle(object vehicle);

            bool Exists(object entity);

            void ValidateModels(object script, int hash, bool spawnVehicle);
        }

        private sealed class NativeOperations : IOperations
        {
            private const int PedModelHash = -163714847;

            public bool Exists(object entity)
            {
                var gameEntity = entity as Entity;
                return gameEntity != null && gameEntity.Exists();
            }

            /// <summary>
            /// Occupied means the player's character sits in this vehicle. Distance is measured
            /// from that character's position.
            /// </summary>
            public VehicleState Vehicle(object vehicle)
            {
                var car = vehicle as GTA.Vehicle;
                if (car == null || !car.Exists())
                {
                    return new VehicleState();
                }
                return new VehicleState
                {
                    Exists = true,
                    Driveable = car.IsDriveable,
                    Handle = car.Handle,
                    Occupied = Game.Player.Character.IsSittingInVehicle(car),
                    Distance = car.Position.DistanceTo(Game.Player.Character.Position),
                };
            }

            private static void Validate(Model model, bool ped)
            {
                // A model must be in the CD image, valid, and of the requested kind (ped or
                // vehicle), or MODEL_NOT_AVAILABLE is thrown.
                if (!model.IsInCdImage || !model.IsValid || (ped ? !model.IsPed : !model.IsVehicle))
                {
                    throw new InvalidOperationException("MODEL_NOT_AVAILABLE");
                }
            }

            /// <summary>
            /// The profile's hash is checked only when a new vehicle will be spawned. The script
            /// constant model and PedModelHash are checked on every call.
            /// </summary>
            public void ValidateModels(object script, int hash, bool spawnVehicle)
            {
                if (spawnVehicle)
                {
                    Validate(new Model(hash), false);
                }
                Validate(new Model(LegacyMappedOptions.Constant(script, "ᙵᙃ")), false);
                Validate(new Model(PedModelHash), true);
            }
        }

        /// <summary>
        /// Assignable so another implementation can replace the native game calls. Invoke throws
        /// LEGACY_SCHEMA if it is null.
        /// </summary>
        internal static IOperations Operations = new NativeOperations();

        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A missing field throws LEGACY_SCHEMA instead of returning null, so an absent field is
        /// not mistaken for a null value.
        /// </summary>
        private static object Read(object owner, string name)
        {
            var field = owner.GetType().GetField(name, Flags);
            if (field == null)
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            return field.GetValue(owner);
        }

        /// <summary>
        /// Example: item Id "abcdeXYZ" becomes "crimevehicle:XYZ:" plus the profile's identity hash
        /// in hex. The id therefore changes whenever the profile object is replaced.
        /// </summary>
        private static string Id(LegacyMenuSchema.ItemContext item, object profile)
        {
            return "crimevehicle:" + item.Id.Substring(5) + ":" + RuntimeHelpers.GetHashCode(profile).ToString("x");
        }

        internal static bool Recognizes(string id)
        {
            return id != null && id.StartsWith("crimevehicle:", StringComparison.Ordinal);
        }

        internal static List<Dictionary<string, object>> Map(object script, string mod, LegacyMenuSchema schema, LegacyMenuSchema.ItemContext item)
        {
            // Null means the item does not belong here: wrong mod, wrong root or wrong key prefix.
            // Invoke skips such items.
            if (mod != "nib_criminalsv" || item.Root != "\u181Fᙉ" || !item.Key.StartsWith(LegacyMappedOptions.Constant(script, "ᙟᙂ"), StringComparison.Ordinal))
            {
                return null;
            }
            var profile = schema.Profile(item);
            var saved = Read(script, "\u181Dᙉ") as IList;
            if (profile == null || profile.GetType().FullName != script.GetType().FullName + "+ᝫᙉ" || saved == null || !saved.Contains(profile))
            {
                return null;
            }
            var rows = new List<Dictionary<string, object>>();
            rows.Add(new Dictionary<string, object>
            {
                { "id", Id(item, profile) },
                { "label", item.Label },
                { "path", new[] { "Xe đã lưu" } },
                { "kind", "action" },
                { "enabled", true },
                { "readOnly", false },
                { "valueKnown", false },
                { "applyMode", "live" },
            });
            // Only keys with this further prefix also get a delete row.
            if (item.Key.StartsWith(LegacyMappedOptions.Constant(script, "᥍"), StringComparison.Ordinal))
            {
                string fingerprint = null;
                // If hashing fails with one of the caught exceptions, fingerprint stays null. The
                // delete row is then disabled and read-only, gets reason MENU_CONTROL_UNAVAILABLE,
                // and its id ends in ":delete:unknown". Other exceptions propagate.
                try { fingerprint = FileHash(SavedPath(script, profile)); }
                catch (InvalidOperationException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Embedding the file hash in the id lets Delete refuse with MENU_STALE if the file
                // changed after the menu was built.
                var deleteRow = new Dictionary<string, object>
                {
                    { "id", Id(item, profile) + ":delete:" + (fingerprint ?? "unknown") },
                    { "label", "Xóa xe đã lưu" },
                    { "path", Append(new[] { "Xe đã lưu" }, item.Label) },
                    { "kind", "action" },
                    { "enabled", fingerprint != null },
                    { "readOnly", fingerprint == null },
                    { "valueKnown", false },
                    { "applyMode", "live" },
                    { "requiresConfirmation", true },
                    { "confirmationText", LegacyMappedOptions.Constant(script, "᥏") + (string)Read(profile, "ឳ") + LegacyMappedOptions.Constant(script, "ᥑ") },
                };
                if (fingerprint == null)
                {
                    deleteRow["reason"] = "MENU_CONTROL_UNAVAILABLE";
                }
                rows.Add(deleteRow);
            }
            return rows;
        }

        /// <summary>
        /// Example: ["A"] with caption "B" gives ["A","B"]. The input array is left unchanged.
        /// </summary>
        private static string[] Append(string[] path, string caption)
        {
            var copy = new string[path.Length + 1];
            Array.Copy(path, copy, path.Length);
            copy[path.Length] = caption;
            return copy;
        }

        internal static void Invoke(object script, string mod, LegacyMenuSchema schema, string id, object value)
        {
            // Passes confirmed as false, so any delete id fails with MENU_CONFIRMATION_REQUIRED.
            Invoke(script, mod, schema, id, value, false);
        }

        internal static void Invoke(object script, string mod, LegacyMenuSchema schema, string id, object value, bool confirmed)
        {
            // These actions take no value, so any non-null value is rejected.
            if (value != null)
            {
                throw new InvalidOperationException("OPTION_VALUE_INVALID");
            }
            object profile = null;
            // Every item is mapped again to find the row with this id. A second match throws
            // LEGACY_SCHEMA, so an ambiguous id never acts.
            schema.InspectDetailed(script, item =>
            {
                var rows = Map(script, mod, schema, item);
                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        if (object.Equals(row["id"], id))
                        {
                            if (profile != null)
                            {
                                throw new InvalidOperationException("LEGACY_SCHEMA");
                            }
                            profile = schema.Profile(item);
                        }
                    }
                }
                return rows;
            });
            if (profile == null)
            {
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            }
            // Example: for "crimevehicle:XYZ:1a:delete:ABCD", marker + 8 skips the eight
            // characters of ":delete:", leaving "ABCD" as the expected fingerprint.
            var marker = id.IndexOf(":delete:", StringComparison.Ordinal);
            if (marker >= 0)
            {
                Delete(script, profile, confirmed, id.Substring(marker + 8));
                return;
            }
            if (Operations == null)
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            if (!object.Equals(Read(script, "\u180Fᙉ"), true) || Convert.ToInt32(Read(script, "ᡕᙉ")) != 0 || Operations.Exists(Read(script, "ᡎᙉ")))
            {
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            }
            var oldVehicle = Read(profile, "ᝥ");
            var oldState = Operations.Vehicle(oldVehicle);
            // An existing driveable vehicle blocks apply if the player sits in it, if its distance
            // is not finite, or if it is closer than 100 units.
            if (oldState.Exists && oldState.Driveable)
            {
                if (oldState.Occupied || !Finite(oldState.Distance) || oldState.Distance < 100)
                {
                    throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                }
            }
            // Closer distances were already rejected, so selected means 100 to under 200 units
            // away. Example: at 150 the old vehicle is expected to be reused and no models are
            // checked. At 250, models are checked, but not the profile's hash, because a driveable
            // vehicle exists.
            var selected = oldState.Exists && oldState.Driveable && oldState.Distance < 200;
            if (!selected)
            {
                Operations.ValidateModels(script, Convert.ToInt32(Read(profile, "ភ")), !oldState.Exists || !oldState.Driveable);
            }
            // The method is looked up by the profile's exact type as its single parameter and must
            // return void.
            var apply = script.GetType().GetMethod("ឧᙉ", Flags, null, new[] { profile.GetType() }, null);
            if (apply == null || apply.ReturnType != typeof(void))
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            apply.Invoke(script, new object[] { profile });
            // The field is read again because apply may have replaced its value.
            var newVehicle = Read(profile, "ᝥ");
            var newState = Operations.Vehicle(newVehicle);
            if (!newState.Exists || !newState.Driveable)
            {
                throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
            if (selected)
            {
                // On the reuse path, the result must be the same object with the same handle, now
                // within 10 units.
                if (!object.ReferenceEquals(oldVehicle, newVehicle) || oldState.Handle != newState.Handle || !Finite(newState.Distance) || newState.Distance >= 10)
                {
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
                return;
            }
            // On the spawn path, script fields must point at this profile and the new vehicle. The
            // profile's "ឫ" must equal the new handle, the entities in "ᡎᙉ" and "ᡏᙉ" must exist,
            // and "ᡒᙉ" must be true.
            if (!object.ReferenceEquals(Read(script, "\u181Eᙉ"), profile) || !object.ReferenceEquals(Read(script, "\u187Eᙉ"), newVehicle) || Convert.ToInt32(Read(profile, "ឫ")) != newState.Handle || !Operations.Exists(Read(script, "ᡎᙉ")) || !Operations.Exists(Read(script, "ᡏᙉ")) || !object.Equals(Read(script, "ᡒᙉ"), true))
            {
                throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
        }

        /// <summary>
        /// Blank directory or file fields throw LEGACY_SCHEMA. The file must sit directly in the
        /// resolved root folder (compared case-insensitively) and exist, or
        /// MENU_CONTROL_UNAVAILABLE is thrown.
        /// </summary>
        internal static string SavedPath(object script, object profile)
        {
            var directory = Read(script, "᠄ᙉ") as string;
            var file = Read(profile, "ត") as string;
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(file))
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            // Trailing separators are trimmed because GetDirectoryName returns the folder without
            // one, and the two are compared as strings.
            var root = Path.GetFullPath(directory + LegacyMappedOptions.Constant(script, "\u17EBᙂ")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(file);
            if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            }
            FileSystemInfo entry = new FileInfo(full);
            // Walks from the file up through every parent to the drive root and rejects any
            // reparse point on that path.
            while (entry != null)
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                }
                entry = entry is FileInfo ? ((FileInfo)entry).Directory : ((DirectoryInfo)entry).Parent;
            }
            return full;
        }

        private static string FileHash(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                // Produces 64 uppercase hex characters with no dashes, the same form that Map
                // embeds in the delete id.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Steps run in order: confirmation, path check, hash match, method lookup, removal, a
        /// check that the file is gone, clearing two script fields, refresh, and a final check of
        /// the list.
        /// </summary>
        private static void Delete(object script, object profile, bool confirmed, string fingerprint)
        {
            if (!confirmed)
            {
                throw new InvalidOperationException("MENU_CONFIRMATION_REQUIRED");
            }
            var file = SavedPath(script, profile);
            if (!string.Equals(FileHash(file), fingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("MENU_STALE");
            }
            var remove = profile.GetType().GetMethod("ឋ", Flags, null, Type.EmptyTypes, null);
            var refresh = script.GetType().GetMethod("នᙉ", Flags, null, Type.EmptyTypes, null);
            if (remove == null || remove.ReturnType != typeof(void) || refresh == null || refresh.ReturnType != typeof(void))
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            remove.Invoke(profile, null);
            // Removal is only trusted if the file no longer exists afterwards.
            if (File.Exists(file))
            {
                throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
            script.GetType().GetField("\u181Eᙉ", Flags).SetValue(script, null);
            script.GetType().GetField("ᠩᙉ", Flags).SetValue(script, null);
            refresh.Invoke(script, null);
            var saved = Read(script, "\u181Dᙉ") as IList;
            if (saved == null)
            {
                throw new InvalidOperationException("LEGACY_SCHEMA");
            }
            // After the refresh, no listed profile may still resolve to the deleted path. Paths
            // are normalized and compared case-insensitively, as in SavedPath.
            foreach (var other in saved)
            {
                if (Read(other, "ត") is string listed && string.Equals(Path.GetFullPath(listed), file, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
                }
            }
        }

        /// <summary>
        /// NaN compares false with &lt;, so a NaN distance would slip past the "Distance &lt; 100"
        /// rejection. This check catches it, along with either infinity.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
