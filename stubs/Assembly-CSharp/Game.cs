// Stand-in for the game's Assembly-CSharp: only the types and members that the patcher, the
// plug-in and the stand-in host use, with plain game logic. A slot holds an item with a number of
// uses. Each method the patcher hooks holds exactly the one call it looks for.
using System;
using System.Runtime.InteropServices;
using PlayFab.Party;

public class ItemInstance
{
    public int Uses;

    public ItemInstance(int uses)
    {
        Uses = uses;
    }
}

public class Slot
{
    public ItemInstance itemInstance;

    public bool IsEmpty => itemInstance == null;

    /// <summary>A negative amount wears the item, down to no uses left; a positive one adds uses.</summary>
    public void IncrementUses(int amount, bool notify)
    {
        if (!IsEmpty) itemInstance.Uses = Math.Max(0, itemInstance.Uses + amount);
    }
}

public class PlayerInventory
{
    readonly Slot selectedHotbarSlot = new Slot();

    public Slot GetSelectedHotbarSlot() => selectedHotbarSlot;

    public bool RemoveDurabillityFromHotSlot(int amount)
    {
        return RemoveStacksFromHotSlot(amount);
    }

    public bool RemoveStacksFromHotSlot(int amount) => RemoveStacksFromSlot(GetSelectedHotbarSlot(), amount);

    public void RemoveDurabillityFromEquipment(Slot slot, int amount)
    {
        RemoveStacksFromSlot(slot, amount);
    }

    public bool RemoveStacksFromSlot(Slot slot, int amount)
    {
        if (slot.IsEmpty) return false;
        slot.IncrementUses(-amount, false);
        return true;
    }
}

/// <summary>Worn gear: its slot holds an item with 100 uses.</summary>
public abstract class Equipment
{
    public readonly Slot slot = new Slot { itemInstance = new ItemInstance(100) };
}

public class Equipment_ArmorPiece : Equipment
{
    public void RemoveDurability(int amount)
    {
        slot.IncrementUses(-amount, true);
    }
}

public class Equipment_AirBottle : Equipment
{
    public void UpdateEquipment()
    {
        slot.IncrementUses(-1, false);
    }
}

public class Equipment_Flipper : Equipment
{
    public void UpdateEquipment()
    {
        slot.IncrementUses(-1, false);
    }
}

public class Equipment_HeadLight : Equipment
{
    public void UpdateEquipment()
    {
        slot.IncrementUses(-1, false);
    }
}

public class GameManager
{
    public static bool IsLeavingGame;

    public void OnWorldRecieved()
    {
        Console.WriteLine("Game: world received.");
    }
}

public class Raft_Network
{
    public static bool IsHost;
    public bool IsConnectedToHost;
    public Network_UserId HostID;

    public void SendWorld(Network_UserId recipient)
    {
        Console.WriteLine("Game: sending the world to " + recipient + ".");
    }

    public void CleanupState()
    {
        Console.WriteLine("Game: session state cleaned up.");
    }

    /// <summary>The game's own handler for data messages from other players.</summary>
    public void OnDataMessageReceived(object sender, PlayFabPlayer from, IntPtr buffer, uint bufferSize)
    {
        var bytes = new byte[bufferSize];
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Console.WriteLine("Game: message from " + from.EntityKey.Id + ": " + BitConverter.ToString(bytes).Replace("-", ""));
    }
}

public readonly struct Network_UserId
{
    readonly string id;

    Network_UserId(string id)
    {
        this.id = id;
    }

    public static explicit operator Network_UserId(string id) => new Network_UserId(id);
    public static bool operator ==(Network_UserId a, Network_UserId b) => a.id == b.id;
    public static bool operator !=(Network_UserId a, Network_UserId b) => a.id != b.id;
    public override bool Equals(object obj) => obj is Network_UserId other && other == this;
    public override int GetHashCode() => id == null ? 0 : id.GetHashCode();
    public override string ToString() => id;
}

public static class ComponentManager<T>
{
    public static T Value;
}
