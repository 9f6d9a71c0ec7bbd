/*
 * Scales durability loss for the selected hotbar item and for equipment slots by percentages read
 * from SettingsSync.Current, where 100 means unchanged. Each item instance gets its own
 * DurabilityRemainder in a weak table keyed by that instance, so the fraction left over from one
 * loss carries into the next and repeated small losses average out to the set rate. Reset swaps in
 * a new, empty table, which drops every carried fraction.
 */
using System.Runtime.CompilerServices;

namespace RaftDurability
{
    internal static class DurabilityLoss
    {
        static ConditionalWeakTable<ItemInstance, DurabilityRemainder> remainders =
            new ConditionalWeakTable<ItemInstance, DurabilityRemainder>();

        internal static int Scale(PlayerInventory inventory, int vanillaLoss)
        {
            int percent = SettingsSync.Current.Tool;
            // A percent of 100 or a non-positive loss passes through unchanged, and no remainder
            // entry is created for the item.
            if (percent == 100 || vanillaLoss <= 0) return vanillaLoss;

            Slot slot = inventory.GetSelectedHotbarSlot();
            if (slot == null || slot.IsEmpty) return vanillaLoss;

            var remainder = remainders.GetValue(
                slot.itemInstance, key => new DurabilityRemainder());
            return remainder.Scale(vanillaLoss, percent);
        }

        internal static int ScaleEquipment(Slot slot, int vanillaLoss)
        {
            int percent = SettingsSync.Current.Equipment;
            if (percent == 100 || vanillaLoss <= 0 ||
                slot == null || slot.IsEmpty) return vanillaLoss;

            var remainder = remainders.GetValue(
                slot.itemInstance, key => new DurabilityRemainder());
            return remainder.Scale(vanillaLoss, percent);
        }

        internal static int ScaleEquipmentDelta(Slot slot, int delta)
        {
            if (delta >= 0) return delta;
            // int.MinValue cannot be negated, so it is mapped to int.MaxValue; the scaled result
            // is negated back, so callers still receive a loss.
            int vanillaLoss = delta == int.MinValue ? int.MaxValue : -delta;
            return -ScaleEquipment(slot, vanillaLoss);
        }

        internal static void Reset()
        {
            remainders = new ConditionalWeakTable<ItemInstance, DurabilityRemainder>();
        }
    }

    internal sealed class DurabilityRemainder
    {
        long remainder;

        internal int Scale(int amount, int percent)
        {
            if (amount <= 0) return amount;
            // The product is taken in long, so int.MaxValue times 500 cannot overflow. For
            // example, with amount 1 and percent 50, the first call gives scaled 50, remainder 50
            // and result 0; the second gives scaled 100, remainder 0 and result 1.
            long scaled = (long)amount * percent + remainder;
            remainder = scaled % 100;
            long result = scaled / 100;
            // The result is clamped because percentages above 100 can push it past int.MaxValue.
            return (int)System.Math.Min(int.MaxValue, result);
        }
    }

    internal readonly struct DurabilitySettings
    {
        internal DurabilitySettings(int tool, int equipment)
        {
            Tool = tool;
            Equipment = equipment;
        }

        internal int Tool { get; }
        internal int Equipment { get; }
        /// <summary>
        /// The 0 to 500 bounds are the same span that ToPercent clamps to, which is 0x to 5x in
        /// hundredths.
        /// </summary>
        internal bool IsValid => Tool >= 0 && Tool <= 500 &&
            Equipment >= 0 && Equipment <= 500;

        internal static DurabilitySettings Vanilla =>
            new DurabilitySettings(100, 100);
    }
}
