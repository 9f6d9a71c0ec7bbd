/*
 * Pins the rules under the feature tests: remainder arithmetic, how settings are rounded, clamped
 * and validated, which packets are accepted, what a client ignores, and when the patcher refuses.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Mono.Cecil;
using RaftDurability.Preloader;
using Xunit;
using static RaftDurability.Tests.HostRun;

namespace RaftDurability.Tests
{
    /// <summary>The rules, branches and error paths those tests rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void RemainderCarriesFractionsAndClampsToIntMax()
        {
            var remainder = new DurabilityRemainder();
            // 3 at 50 percent is 1.5: 1 now and 0.5 kept, which makes the next call exactly 2.
            Assert.Equal(1, remainder.Scale(3, 50));
            Assert.Equal(2, remainder.Scale(3, 50));
            Assert.Equal(0, remainder.Scale(0, 50));
            // A fresh remainder at 500 percent would give five times int.MaxValue; the result is
            // clamped instead of overflowing.
            Assert.Equal(int.MaxValue, new DurabilityRemainder().Scale(int.MaxValue, 500));
        }

        [Fact]
        public void HostSettingsAreRoundedClampedAndNaNIsVanilla()
        {
            Assert.Contains("Host settings loaded: tool durability loss 0.13x, equipment 5x.", Run(["host", "world"], Cfg("0.125", "7")));
            // NaN falls back to the vanilla 1x, and -1 and 7 are clamped to the 0 to 5 range;
            // 0.125 is shown as 0.13.
            Assert.Contains("Host settings loaded: tool durability loss 1x, equipment 0x.", Run(["host", "world"], Cfg("NaN", "-1")));
        }

        static bool TryRead(byte[] packet, out int tool, out int equipment)
        {
            // TryRead takes a pointer and a length, so the bytes are copied to unmanaged memory,
            // which is freed even if the read throws.
            var buffer = Marshal.AllocHGlobal(packet.Length);
            Marshal.Copy(packet, 0, buffer, packet.Length);
            try { return SettingsPacket.TryRead(buffer, (uint)packet.Length, out tool, out equipment); }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void PacketIsReadOnlyWithItsSizeAndHeader()
        {
            Assert.True(TryRead(SettingsPacket.Create(50, 200), out var tool, out var equipment));
            Assert.Equal((50, 200), (tool, equipment));
            var badHeader = SettingsPacket.Create(50, 200);
            // A change to the header makes the read fail and reset both outputs to the vanilla
            // 100.
            badHeader[10] = 3;
            Assert.False(TryRead(badHeader, out tool, out equipment));
            Assert.Equal((100, 100), (tool, equipment));
            // Only the 15-byte size is accepted, and a null pointer fails even with that size.
            Assert.False(TryRead(new byte[16], out _, out _));
            Assert.False(SettingsPacket.TryRead(IntPtr.Zero, 15, out _, out _));
        }

        [Fact]
        public void SettingsOutsideZeroToFiveTimesAreInvalid()
        {
            Assert.True(new DurabilitySettings(0, 500).IsValid);
            Assert.False(new DurabilitySettings(501, 100).IsValid);
            Assert.False(new DurabilitySettings(100, -1).IsValid);
            // The request marker lies outside the valid range, so a request never passes as
            // settings.
            Assert.False(new DurabilitySettings(SettingsPacket.Request, SettingsPacket.Request).IsValid);
        }

        [Fact]
        public void ClientIgnoresSettingsFromOthersInvalidOnesAndAnyWhileLeaving()
        {
            // Settings from a non-host, out-of-range settings, a request and anything after
            // leaving are all dropped; none reach the game and nothing is sent.
            var output = Run(["join h1", "player x", "message x " + HalfAndDouble, "message h1 " + Header + "58026400",
                "message h1 " + Request, "leave", "message h1 " + HalfAndDouble]);
            Assert.DoesNotContain("Host settings received", output);
            Assert.DoesNotContain("Game: message", output);
            Assert.DoesNotContain("PlayFab: sent", output);
        }

        [Fact]
        public void PatcherRefusesASecondPatchAndAnUnsupportedSignature()
        {
            using var patched = FeatureTests.ReadGame();
            Patcher.Patch(patched);
            Assert.Contains("callbacks already exist", Assert.Throws<InvalidOperationException>(() => Patcher.Patch(patched)).Message);
            using var other = FeatureTests.ReadGame();
            var module = other.MainModule;
            // The fourth parameter, the message length, is made an int, which the patcher rejects.
            module.GetType("Raft_Network").Methods.Single(m => m.Name == "OnDataMessageReceived").Parameters[3].ParameterType = module.TypeSystem.Int32;
            Assert.Contains("Unsupported", Assert.Throws<InvalidOperationException>(() => Patcher.Patch(other)).Message);
        }
    }
}
