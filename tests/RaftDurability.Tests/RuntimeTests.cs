/*
 * Runs the plug-in inside this test process: the static constructor preloads the patched game
 * once, and each test loads the plug-in through Game.LoadPlugin and ends by raising
 * Application.quitting, so the next test starts with nothing bound.
 */
using System;
using System.IO;
using RaftDurability.Host;
using UnityEngine;
using Xunit;
using static RaftDurability.Tests.HostRun;

namespace RaftDurability.Tests
{
    /// <summary>
    /// The plug-in started in this process by the host's own preloader and chainloader. The tests
    /// share the game's static state, so they stay in this one class and each quits the game.
    /// </summary>
    public class RuntimeTests
    {
        static RuntimeTests()
        {
            Program.Preload(true);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        }

        /// <summary>
        /// GameCallbacks exists only after patching, so it is looked up by name in the loaded game
        /// assembly.
        /// </summary>
        static Type Callbacks => typeof(PlayerInventory).Assembly.GetType("RaftDurability.GameCallbacks");

        [Fact]
        public void PluginStartsOnceWithItsSettingsAndEveryCallbackBound()
        {
            // With no config file, the plug-in writes one with both multipliers at 1.
            File.Delete(ConfigPath);
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Game.LoadPlugin();
            // A second load keeps the first runtime and does not log initialization again.
            var first = DurabilityRuntime.Instance;
            Game.LoadPlugin();
            Console.SetOut(console);
            Assert.Same(first, DurabilityRuntime.Instance);
            Assert.Equal(1, HostRun.Count(log.ToString(), "Raft Durability initialized."));
            Assert.Contains("ToolLossMultiplier = 1", File.ReadAllText(ConfigPath));
            Assert.Contains("EquipmentLossMultiplier = 1", File.ReadAllText(ConfigPath));
            Assert.All(Callbacks.GetFields(), field => Assert.NotNull(field.GetValue(null)));
            Application.quitting();
        }

        [Fact]
        public void QuittingUnbindsEverythingAndTheGameRunsAtVanillaRates()
        {
            File.WriteAllText(ConfigPath, HostRun.Cfg("0.5", "1"));
            Game.LoadPlugin();
            Raft_Network.IsHost = true;
            var inventory = new PlayerInventory();
            inventory.GetSelectedHotbarSlot().itemInstance = new ItemInstance(100);
            // At 0.5x this loss of 4 costs 2; after quitting, the same call costs 4, so 100 ends
            // at 94.
            inventory.RemoveDurabillityFromHotSlot(4);
            Application.quitting();
            inventory.RemoveDurabillityFromHotSlot(4);
            Raft_Network.IsHost = false;
            Assert.Equal(94, inventory.GetSelectedHotbarSlot().itemInstance.Uses);
            Assert.All(Callbacks.GetFields(), field => Assert.Null(field.GetValue(null)));
            Assert.Null(Application.onBeforeRender);
            Assert.Null(Application.quitting);
            Assert.Null(DurabilityRuntime.Instance);
        }

        [Fact]
        public void EquipmentDeltaNegatesMinValueSafelyAndPassesGains()
        {
            // Negating int.MinValue would overflow, so the result is -int.MaxValue instead; a
            // positive delta, a gain, passes unchanged.
            Assert.Equal(-int.MaxValue, DurabilityLoss.ScaleEquipmentDelta(null, int.MinValue));
            Assert.Equal(5, DurabilityLoss.ScaleEquipmentDelta(null, 5));
        }
    }
}
