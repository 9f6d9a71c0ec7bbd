// Part of the stand-in host: the game's side, played by typed commands.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using PlayFab.Party;
using UnityEngine;

namespace RaftDurability.Host
{
    public static class Game
    {
        const string Commands = "Commands: host | join ID | player ID | world | send-world ID | message ID HEX | leave | " +
            "frame SECONDS | item USES | use LOSS | equipment LOSS | armor LOSS | bottle | flippers | headlight | quit";

        static readonly Raft_Network network = new Raft_Network();
        static readonly PlayFabMultiplayerManager manager = PlayFabMultiplayerManager.Get();
        static readonly GameManager gameManager = new GameManager();
        static readonly PlayerInventory inventory = new PlayerInventory();
        static readonly Slot gear = new Slot { itemInstance = new ItemInstance(100) };
        static readonly Equipment_ArmorPiece armor = new Equipment_ArmorPiece();
        static readonly Equipment_AirBottle bottle = new Equipment_AirBottle();
        static readonly Equipment_Flipper flippers = new Equipment_Flipper();
        static readonly Equipment_HeadLight headlight = new Equipment_HeadLight();

        /// <summary>Starts the plug-in as BepInEx's chainloader and Unity would.</summary>
        public static void LoadPlugin()
        {
            // BepInEx's chainloader adds the plug-in as a component on a GameObject and Unity then
            // calls Awake; here Awake is called by reflection on an instance made with new.
            typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
        }

        public static void Run()
        {
            LoadPlugin();
            ComponentManager<Raft_Network>.Value = network;
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    if (!Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) Console.WriteLine(Commands);
                }
                catch (FormatException)
                {
                    Console.WriteLine(Commands);
                }
            }
            // Unity raises Application.quitting itself when the player exits; here it is raised
            // once, when input ends or quit is typed.
            Application.quitting?.Invoke();
        }

        static bool Execute(string[] words)
        {
            switch (words)
            {
                case ["host"]:
                    Enter(true);
                    return true;
                case ["join", var id]:
                    Enter(false);
                    network.HostID = (Network_UserId)id;
                    manager.RemotePlayers.Add(Player(id));
                    return true;
                case ["player", var id]:
                    manager.RemotePlayers.Add(Player(id));
                    return true;
                case ["world"]:
                    gameManager.OnWorldRecieved();
                    return true;
                case ["send-world", var id]:
                    network.SendWorld((Network_UserId)id);
                    return true;
                case ["message", var id, var hex]:
                    var bytes = Convert.FromHexString(hex);
                    var buffer = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    network.OnDataMessageReceived(manager, Player(id), buffer, (uint)bytes.Length);
                    Marshal.FreeHGlobal(buffer);
                    return true;
                case ["leave"]:
                    GameManager.IsLeavingGame = true;
                    network.CleanupState();
                    return true;
                case ["frame", var seconds]:
                    // In Unity, Time.unscaledTime is read-only and follows real time; here it
                    // moves only by the typed seconds, and onBeforeRender is then raised once by
                    // hand.
                    Time.unscaledTime += float.Parse(seconds, CultureInfo.InvariantCulture);
                    Application.onBeforeRender?.Invoke();
                    return true;
                case ["item", var uses]:
                    inventory.GetSelectedHotbarSlot().itemInstance = new ItemInstance(int.Parse(uses));
                    return PrintUses(inventory.GetSelectedHotbarSlot());
                case ["use", var loss]:
                    inventory.RemoveDurabillityFromHotSlot(int.Parse(loss));
                    return PrintUses(inventory.GetSelectedHotbarSlot());
                case ["equipment", var loss]:
                    inventory.RemoveDurabillityFromEquipment(gear, int.Parse(loss));
                    return PrintUses(gear);
                case ["armor", var loss]:
                    armor.RemoveDurability(int.Parse(loss));
                    return PrintUses(armor.slot);
                case ["bottle"]:
                    bottle.UpdateEquipment();
                    return PrintUses(bottle.slot);
                case ["flippers"]:
                    flippers.UpdateEquipment();
                    return PrintUses(flippers.slot);
                case ["headlight"]:
                    headlight.UpdateEquipment();
                    return PrintUses(headlight.slot);
                default:
                    return false;
            }
        }

        /// <summary>The local player enters a PlayFab room as host or as a client connected to one.</summary>
        static void Enter(bool host)
        {
            Raft_Network.IsHost = host;
            network.IsConnectedToHost = true;
            GameManager.IsLeavingGame = false;
            manager.State = PlayFabMultiplayerManagerState.LocalPlayerInRoom;
        }

        static PlayFabPlayer Player(string id) => new PlayFabPlayer { EntityKey = new PlayFabEntityKey { Id = id } };

        static bool PrintUses(Slot slot)
        {
            Console.WriteLine(slot.IsEmpty ? "Slot is empty." : "Uses left: " + slot.itemInstance.Uses);
            return true;
        }
    }
}
