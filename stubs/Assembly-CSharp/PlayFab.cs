// Stand-in for PlayFab Party, the game's multiplayer messaging: the room's remote players and a
// SendDataMessage that prints what it sends and to whom instead of sending it.
using System;
using System.Collections.Generic;

namespace PlayFab.Party
{
    public enum PlayFabMultiplayerManagerState
    {
        NotInRoom,
        LocalPlayerInRoom,
    }

    public enum DeliveryOption
    {
        Guaranteed,
    }

    public class PlayFabEntityKey
    {
        public string Id;
    }

    public class PlayFabPlayer
    {
        public PlayFabEntityKey EntityKey;
    }

    public class PlayFabMultiplayerManager
    {
        static readonly PlayFabMultiplayerManager instance = new PlayFabMultiplayerManager();

        public PlayFabMultiplayerManagerState State;
        public readonly List<PlayFabPlayer> RemotePlayers = new List<PlayFabPlayer>();

        public static PlayFabMultiplayerManager Get() => instance;

        public void SendDataMessage(byte[] buffer, IList<PlayFabPlayer> recipients, DeliveryOption deliveryOption)
        {
            foreach (var player in recipients)
                Console.WriteLine("PlayFab: sent " + buffer.Length + " bytes to " + player.EntityKey.Id + ": " +
                    BitConverter.ToString(buffer).Replace("-", ""));
        }
    }
}
