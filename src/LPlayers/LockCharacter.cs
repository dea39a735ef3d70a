/*
 * Freezes the player's character on every game tick unless a license file matches this machine.
 * The constructor runs VerifyLicense once and stores the inverse in isLocked. OnTick reads that
 * flag and, while it is set, calls LockPlayer and shows a subtitle. VerifyLicense reads
 * scripts/.nicg/license.dat, pulls fields out with the string-searching JsonGet, and compares the
 * stored hwid with one that ComputeHwid builds from the registry machine GUID and the host name. A
 * missing file, a missing field or any exception counts as unlicensed.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LPlayers
{
    public class LockCharacter : Script
    {
        /// <summary>
        /// Set only by the constructor, so the lock state does not change while this script
        /// instance runs.
        /// </summary>
        private bool isLocked = true;

        public LockCharacter()
        {
            Tick += OnTick;

            // Negated because VerifyLicense returns true for a valid license, and a valid license
            // means unlocked.
            isLocked = !VerifyLicense();
        }

        private bool VerifyLicense()
        {
            try
            {
                string pathScripts = System.IO.Path.Combine("scripts", ".nicg", "license.dat");
                if (!File.Exists(pathScripts))
                {
                    return false;
                }

                string json = File.ReadAllText(pathScripts, Encoding.UTF8);

                string storedHwid = JsonGet(json, "hwid");
                string signature = JsonGet(json, "signature");
                string userId = JsonGet(json, "userId");

                // JsonGet returns null for a missing key or a literal null, so either one fails
                // this check.
                if (string.IsNullOrEmpty(storedHwid) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(userId))
                {
                    return false;
                }

                string currentHwid = ComputeHwid();

                // The comparison ignores case, so a lowercase hex hwid in the file still matches
                // the uppercase hex that Sha256Hex produces.
                return string.Equals(storedHwid, currentHwid, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private string ComputeHwid()
        {
            string guid = StripNonAlnum(GetMachineGuid());
            string hostname = StripNonAlnum(Dns.GetHostName());

            string cookie = "";
            // A part of two or fewer characters is left out. For example, a host "PC1" with a GUID
            // that strips to "ab" gives the cookie "::PC1".
            if (!string.IsNullOrEmpty(guid) && guid.Length > 2) cookie += guid;
            cookie += "::";
            if (!string.IsNullOrEmpty(hostname) && hostname.Length > 2) cookie += hostname;
            // This applies only when both parts were left out.
            if (cookie == "::") cookie = "fallback";

            string sha256 = Sha256Hex(cookie);
            if (sha256.Length < 32) return "PLHWID-00000000000000000000000000000000";
            
            // Keeps the first 32 of the 64 hex characters, which is the first 16 hash bytes.
            return "PLHWID-" + sha256.Substring(0, 32);
        }

        private string GetMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Returns an empty string if the key or the value is absent.
                    return key?.GetValue("MachineGuid")?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        private string StripNonAlnum(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private string Sha256Hex(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                // "X2" writes each byte as two uppercase hex digits, zero-padded.
                foreach (byte b in hashBytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Finds the first place the quoted key appears anywhere in the text and does not track
        /// nesting. A quoted value is read up to the next quote. A bare value is read up to the
        /// next comma or closing brace and trimmed, so {"userId": 42} gives "42".
        /// </summary>
        private string JsonGet(string json, string key)
        {
            string keyPattern = "\"" + key + "\"";
            int idx = json.IndexOf(keyPattern);
            if (idx < 0) return null;
            
            idx = json.IndexOf(':', idx + keyPattern.Length);
            if (idx < 0) return null;
            
            idx++;
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t' || json[idx] == '\r' || json[idx] == '\n')) idx++;
            
            if (idx >= json.Length) return null;
            
            if (json[idx] == '"')
            {
                int endQuote = json.IndexOf('"', idx + 1);
                if (endQuote < 0) return null;
                return json.Substring(idx + 1, endQuote - idx - 1);
            }
            else if (idx + 4 <= json.Length && json.Substring(idx, 4) == "null")
            {
                return null;
            }
            else
            {
                int end = json.IndexOfAny(new char[] { ',', '}' }, idx);
                if (end >= 0) return json.Substring(idx, end - idx).Trim();
                return null;
            }
        }

        /// <summary>
        /// Runs on every tick while locked, so each step is applied again every frame.
        /// </summary>
        private void LockPlayer()
        {
            Ped player = Game.Player.Character;

            Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0, true);

            player.Velocity = Vector3.Zero;
            // Writing the current position back each tick, together with the zeroed velocity,
            // holds the ped in place.
            player.PositionNoOffset = player.Position;
            player.IsInvincible = true;
            player.CanRagdoll = false;

            if (player.IsInVehicle())
            {
                player.Task.LeaveVehicle(LeaveVehicleFlags.None);
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (isLocked)
            {
                LockPlayer();
                // Shown for 1000 ms but refreshed every tick, so it stays on screen.
                Screen.ShowSubtitle("~r~License không hợp lệ.~s~ Vui lòng kích hoạt mod qua Launcher.", 1000);
            }
        }
    }
}
