/*
 * Keeps the host's durability percentages in step across a multiplayer session using fixed 15-byte
 * packets: a constant 11-byte header followed by tool and equipment as little-endian 16-bit
 * values. The host loads its settings from config lazily. It sends them to a player before that
 * player receives the world, and again whenever a request packet arrives. A client without
 * settings asks the host at most every two seconds from the before-render hook until it accepts a
 * valid reply. Until then, Current gives clients vanilla percentages.
 */
using System;
using PlayFab.Party;
using UnityEngine;

namespace RaftDurability
{
    internal static class SettingsPacket
    {
        /// <summary>
        /// Putting this value in both fields marks a request; it lies above 500, so IsValid never
        /// accepts it as settings.
        /// </summary>
        internal const int Request = 0xffff;

        static readonly byte[] Header = {
            0xe0, 0x26, 0x01, 0x01, 0, 0, 0, 0x59, 0x44, 0x4d, 2
        };

        internal static byte[] Create(int tool, int equipment)
        {
            byte[] packet = new byte[15];
            Header.CopyTo(packet, 0);
            // Only the low 16 bits of each value are written. For example, 250 becomes the bytes
            // 0xFA and 0x00.
            packet[11] = (byte)tool;
            packet[12] = (byte)(tool >> 8);
            packet[13] = (byte)equipment;
            packet[14] = (byte)(equipment >> 8);
            return packet;
        }

        internal static bool TryRead(
            IntPtr ptr, uint size, out int tool, out int equipment)
        {
            // The outputs default to 100, so any failed read leaves vanilla values.
            tool = equipment = 100;
            // Any size other than exactly 15, or any header byte that differs, means the packet is
            // not one of these.
            if (ptr == IntPtr.Zero || size != 15) return false;
            for (int i = 0; i < Header.Length; i++)
            {
                if (System.Runtime.InteropServices.Marshal.ReadByte(ptr, i) != Header[i])
                    return false;
            }
            tool = System.Runtime.InteropServices.Marshal.ReadByte(ptr, 11) |
                (System.Runtime.InteropServices.Marshal.ReadByte(ptr, 12) << 8);
            equipment = System.Runtime.InteropServices.Marshal.ReadByte(ptr, 13) |
                (System.Runtime.InteropServices.Marshal.ReadByte(ptr, 14) << 8);
            return true;
        }
    }

    internal static class SettingsSync
    {
        /// <summary>
        /// Null means the settings are not yet loaded (host) or not yet received (client); Reset
        /// returns the field to null.
        /// </summary>
        static DurabilitySettings? settings;
        static float nextRequest;
        internal static DurabilitySettings Current
        {
            get
            {
                // Only the host reads its config, and that needs DurabilityRuntime.Instance to be
                // set.
                if (Raft_Network.IsHost && !settings.HasValue)
                {
                    settings = DurabilityRuntime.Instance.ReadSettings();
                }
                return settings ?? DurabilitySettings.Vanilla;
            }
        }

        internal static void Reset()
        {
            settings = null;
            // Zero lets a client send its first request on the very next frame.
            nextRequest = 0f;
            DurabilityLoss.Reset();
        }

        internal static void RequestIfNeeded()
        {
            if (Raft_Network.IsHost || settings.HasValue ||
                Time.unscaledTime < nextRequest) return;
            // The next attempt time is set before the connection check, so attempts are spaced two
            // seconds of unscaled time apart even while nothing is sent.
            nextRequest = Time.unscaledTime + 2f;
            Raft_Network network = ComponentManager<Raft_Network>.Value;
            if (network != null && network.IsConnectedToHost && !GameManager.IsLeavingGame)
                SendTo(network.HostID, SettingsPacket.Create(
                    SettingsPacket.Request, SettingsPacket.Request));
        }

        static void SendTo(
            Network_UserId recipient, byte[] packet)
        {
            PlayFabMultiplayerManager manager =
                PlayFabMultiplayerManager.Get();
            if (manager == null || manager.State !=
                PlayFabMultiplayerManagerState.LocalPlayerInRoom) return;
            foreach (PlayFabPlayer player in manager.RemotePlayers)
            {
                // The recipient is found by converting each remote player's entity id. Only the
                // first match gets the packet, and no match sends nothing.
                if ((Network_UserId)player.EntityKey.Id != recipient) continue;
                manager.SendDataMessage(packet,
                    new PlayFabPlayer[] { player },
                    DeliveryOption.Guaranteed);
                break;
            }
        }

        internal static void BeforeSendWorld(Network_UserId recipient)
        {
            if (!Raft_Network.IsHost) return;
            SendTo(recipient, SettingsPacket.Create(
                Current.Tool, Current.Equipment));
        }

        internal static void WorldReceived()
        {
            // Reading Current makes a host load and log its config at this point; on a client it
            // only returns the current value.
            _ = Current;
        }

        internal static bool ReceivePacket(Raft_Network network,
            PlayFabPlayer from, IntPtr ptr, uint size)
        {
            int tool;
            int equipment;
            if (!SettingsPacket.TryRead(ptr, size, out tool, out equipment))
                return true;
            if (!network.IsConnectedToHost || GameManager.IsLeavingGame)
                return false;
            Network_UserId sender = (Network_UserId)from.EntityKey.Id;
            DurabilitySettings packetSettings = new DurabilitySettings(
                tool, equipment);
            // The host answers a request by sending its current percentages back to the sender.
            if (Raft_Network.IsHost &&
                tool == SettingsPacket.Request &&
                equipment == SettingsPacket.Request)
            {
                SendTo(sender, SettingsPacket.Create(
                    Current.Tool, Current.Equipment));
            }
            else if (!Raft_Network.IsHost && sender == network.HostID &&
                !settings.HasValue && packetSettings.IsValid)
            {
                settings = packetSettings;
                DurabilityLoss.Reset();
                DurabilityRuntime.Instance.LogSynced(packetSettings);
            }
            return false;
        }
    }
}
