/*
 * Drives the plug-in end to end: some tests patch a fresh copy of the game assembly with Cecil and
 * inspect it, the rest feed command lines to the host program through HostRun.Run and check its
 * console output, where Uses lists each printed uses count in order.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using RaftDurability.Preloader;
using Xunit;
using static RaftDurability.Tests.HostRun;

namespace RaftDurability.Tests
{
    /// <summary>One test for each thing the plug-in does, through the host program.</summary>
    public class FeatureTests
    {
        /// <summary>
        /// Each call loads its own in-memory copy of the single target DLL, which the tests patch
        /// without writing it back.
        /// </summary>
        internal static AssemblyDefinition ReadGame() =>
            AssemblyDefinition.ReadAssembly(Path.Combine(System.AppContext.BaseDirectory, "game", Patcher.TargetDLLs.Single()));

        [Fact]
        public void PatchAddsCallbacksAndHooksEachMethod()
        {
            Assert.Equal(["Assembly-CSharp.dll"], Patcher.TargetDLLs);
            using var game = ReadGame();
            Patcher.Patch(game);
            var module = game.MainModule;
            string[] names = ["ScaleToolDurability", "ScaleEquipmentDurability", "ScaleEquipmentDelta", "WorldReceived", "SessionReset", "SendWorld", "ReceivePacket"];
            var callbacks = module.GetType("RaftDurability.GameCallbacks");
            Assert.Equal(names, callbacks.Fields.Select(f => f.Name));
            Assert.Equal(names.Select(n => "Invoke" + n), callbacks.Methods.Select(m => m.Name));
            var hooked = new[] {
                ("PlayerInventory", "RemoveDurabillityFromHotSlot"), ("PlayerInventory", "RemoveDurabillityFromEquipment"),
                ("Equipment_ArmorPiece", "RemoveDurability"), ("Equipment_AirBottle", "UpdateEquipment"),
                ("Equipment_Flipper", "UpdateEquipment"), ("Equipment_HeadLight", "UpdateEquipment"), ("GameManager", "OnWorldRecieved"),
                ("Raft_Network", "CleanupState"), ("Raft_Network", "SendWorld"), ("Raft_Network", "OnDataMessageReceived") };
            // Each hooked method must call some member of the added callbacks type.
            foreach (var (type, method) in hooked)
                Assert.Contains(module.GetType(type).Methods.Single(m => m.Name == method).Body.Instructions,
                    i => i.Operand is MethodReference called && called.DeclaringType == callbacks);
        }

        [Fact]
        public void UnpatchedGameLogsTheInstallHintAndRunsAtVanillaRates()
        {
            // Without the patcher only the hint is logged, and 3 uses are lost at full rate
            // despite the 0.5 setting.
            var output = Run(["host", "item 100", "use 3"], Cfg("0.5", "1"), argument: "--no-patcher");
            Assert.Contains("Install RaftDurability.Patcher.dll in BepInEx/patchers and restart.", output);
            Assert.DoesNotContain("initialized", output);
            Assert.Equal([100, 97], Uses(output));
        }

        [Fact]
        public void ToolLossIsScaledWithCarryPerItem()
        {
            // At 0.5x, 3 becomes 1.5: drop 1 and carry 0.5, then 1.5 plus 0.5 drops 2; a new item
            // starts with no carry.
            var output = Run(["host", "item 100", "use 3", "use 3", "item 100", "use 3"], Cfg("0.5", "1"));
            Assert.Equal([100, 99, 97, 100, 99], Uses(output));
        }

        [Fact]
        public void EquipmentLossIsScaledWithCarry()
        {
            // Equipment carries the same way as tools: 1 then 2, so 99 then 97.
            var output = Run(["host", "equipment 3", "equipment 3"], Cfg("1", "0.5"));
            Assert.Equal([99, 97], Uses(output));
        }

        [Fact]
        public void WornEquipmentWearIsScaled()
        {
            // The armor's loss of 2 is doubled to 4; each worn piece ends at 98 after one update.
            var output = Run(["host", "armor 2", "bottle", "flippers", "headlight"], Cfg("1", "2"));
            Assert.Equal([96, 98, 98, 98], Uses(output));
        }

        [Fact]
        public void HostReadsItsSettingsFromDiskOncePerWorld()
        {
            var output = Run(["host", "item 100", "use 4", "use 4"], edit: Cfg("0.5", "2"));
            Assert.Equal(1, Count(output, "Host settings loaded: tool durability loss 0.5x, equipment 2x."));
            Assert.Equal([100, 98, 96], Uses(output));
        }

        [Fact]
        public void HostSendsItsSettingsOnlyToThePlayerInTheRoom()
        {
            // p2 gets the settings before its world and again in reply to its request; p3 is not
            // in the room and p4 never asks, and the request stays out of the game's handler.
            var output = Run(["host", "player p2", "player p4", "send-world p2", "message p2 " + Request, "send-world p3"], Cfg("0.5", "2"));
            var sent = "PlayFab: sent 15 bytes to p2: " + HalfAndDouble;
            Assert.Equal(2, Count(output, sent));
            Assert.True(output.IndexOf(sent) < output.IndexOf("Game: sending the world to p2."));
            Assert.DoesNotContain("to p3:", output);
            Assert.DoesNotContain("to p4:", output);
            Assert.DoesNotContain("Game: message", output);
        }

        [Fact]
        public void ClientRequestsEveryTwoSecondsUntilItAdoptsTheHostsSettings()
        {
            // Frames bring time to 0 and 2 seconds, one request each; once the settings are
            // adopted, 5 more seconds send none. Messages without the header still reach the game.
            var output = Run(["join h1", "frame 0", "frame 1", "frame 1", "message h1 " + HalfAndDouble, "frame 5",
                "message h1 010203", "item 100", "use 3"]);
            Assert.Equal(2, Count(output, "PlayFab: sent 15 bytes to h1: " + Request));
            Assert.Contains("Host settings received: tool durability loss 0.5x, equipment 2x.", output);
            Assert.Contains("Game: message from h1: 010203", output);
            Assert.DoesNotContain("Game: message from h1: " + Header, output);
            Assert.Equal([100, 99], Uses(output));
        }

        [Fact]
        public void LeavingClearsSettingsAndCarry()
        {
            // Kept carry would make the last use drop 2, to 97; 98 shows leave cleared it, and the
            // second load shows the settings were read anew.
            var output = Run(["host", "world", "item 100", "use 3", "leave", "world", "use 3"], Cfg("0.5", "1"));
            Assert.Equal(2, Count(output, "Host settings loaded"));
            Assert.Equal([100, 99, 98], Uses(output));
        }
    }
}
