using System.Collections.Generic;
using System.IO;
using GTA.Math;
using LPlayers;
using SHVDN;
using Xunit;

namespace TorlaTro.Tests
{
    // LockCharacter keeps the player locked while no valid licence file exists.
    public class LicenceLockJobTests
    {
        /// <summary>
        /// Covers both no licence file at all and a file that is present but rejected.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{\"hwid\":\"PLHWID-00000000000000000000000000000000\",\"signature\":\"s\",\"userId\":\"u\"}")]
        public void TickLocksThePlayerWithoutValidLicence(string licence)
        {
            using (var host = new GameHost())
            {
                if (licence != null)
                {
                    Directory.CreateDirectory(Path.Combine(host.Folder, "scripts", ".nicg"));
                    File.WriteAllText(Path.Combine(host.Folder, "scripts", ".nicg", "license.dat"), licence);
                }
                GameWorld.EntityState player = GameWorld.Get(GameWorld.PlayerPed);
                // The player starts in a vehicle and moving, so the asserts show the lock removed
                // the vehicle and stopped the motion.
                player.Vehicle = GameWorld.Spawn(new GTA.Model("adder").Hash, Vector3.Zero, 0f);
                player.Velocity = new Vector3(3f, 0f, 0f);
                host.Start<LockCharacter>();
                // One tick is enough for the full lock to apply.
                host.Tick();
                Assert.True(GameWorld.ControlsDisabled);
                Assert.Equal(Vector3.Zero, player.Velocity);
                Assert.True(player.Invincible);
                Assert.False(player.CanRagdoll);
                Assert.Equal(0, player.Vehicle);
                Assert.StartsWith("~r~License không hợp lệ.", GameWorld.Subtitle);
            }
        }
    }

    // LegacyRuntimeHost's bridge on 51237, with no pinned Legacy runtime present.
    public class LegacyHostJobTests
    {
        [Fact]
        public void AnswersStatusAndRefusesMenusAndOtherCommands()
        {
            using (var host = new GameHost())
            {
                host.Start<LegacyRuntimeHost>();
                var data = (Dictionary<string, object>)host.Send(51237, "{\"id\":\"1\",\"cmd\":\"get_status\"}")["data"];
                Assert.Equal(2, data["protocol"]);
                // No Legacy runtime is present, so no mod reports online.
                Assert.Empty((object[])data["online_mods"]);
                // Menus are refused as unverified even for a named mod, instead of failing as
                // unknown.
                Assert.Equal("ADAPTER_UNVERIFIED", host.Send(51237, "{\"id\":\"2\",\"cmd\":\"get_menu\",\"payload\":{\"mod_id\":\"nib_legacy\"}}")["error"]);
                Assert.Equal("UNSUPPORTED_COMMAND", host.Send(51237, "{\"id\":\"3\",\"cmd\":\"set_suit\"}")["error"]);
            }
        }
    }
}
