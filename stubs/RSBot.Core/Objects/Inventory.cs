// Stands in for the host bot. There is no game server here: what the game would do on a request
// of the character happens at once.
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects;

/// <summary>The character's items: slots 0..12 are the equipment, the bag follows.</summary>
public class Inventory
{
    private const byte FirstBagSlot = 13;

    public List<InventoryItem> Items { get; } = new();

    /// <summary>The number of slots, the 13 equipment slots included.</summary>
    public byte Capacity { get; set; }

    public InventoryItem? GetItem(Func<InventoryItem, bool> predicate) => Items.FirstOrDefault(predicate);

    public InventoryItem? GetItem(TypeIdFilter filter) => Items.FirstOrDefault(item => filter.Matches(item.Record));

    public IEnumerable<InventoryItem> GetItems(Func<InventoryItem, bool> predicate) => Items.Where(predicate);

    public IEnumerable<InventoryItem> GetEquippedPartItems() => Items.Where(item => item.Slot < FirstBagSlot);

    public IEnumerable<InventoryItem> GetNormalPartItems(Func<InventoryItem, bool>? predicate = null) =>
        Items.Where(item => item.Slot >= FirstBagSlot && (predicate == null || predicate(item)));

    /// <summary>The first empty bag slot; 0 when the bag is full.</summary>
    public byte GetFreeSlot()
    {
        for (var slot = FirstBagSlot; slot < Capacity; slot++)
            if (Items.All(item => item.Slot != slot))
                return slot;

        return 0;
    }
}

/// <summary>An item in a slot of the inventory.</summary>
public class InventoryItem
{
    public byte Slot { get; set; }

    public ushort Amount { get; set; } = 1;

    public RefObjItem Record { get; set; } = new();

    /// <summary>Uses one of the items; the last one used leaves the inventory.</summary>
    public bool Use()
    {
        var inventory = Game.Player?.Inventory;
        if (inventory == null || !inventory.Items.Contains(this) || Amount == 0)
            return false;

        if (--Amount == 0)
            inventory.Items.Remove(this);
        return true;
    }

    /// <summary>Uses a reverse return scroll to a way (2, 3, or 7 with a place id).</summary>
    public bool UseTo(byte world, int place) => Use();
}

/// <summary>Finds items by their four type ids.</summary>
public class TypeIdFilter
{
    private readonly byte _typeId1, _typeId2, _typeId3, _typeId4;

    public TypeIdFilter(byte typeId1, byte typeId2, byte typeId3, byte typeId4)
    {
        _typeId1 = typeId1;
        _typeId2 = typeId2;
        _typeId3 = typeId3;
        _typeId4 = typeId4;
    }

    internal bool Matches(RefObjCommon? record) =>
        record != null && record.TypeID1 == _typeId1 && record.TypeID2 == _typeId2 &&
        record.TypeID3 == _typeId3 && record.TypeID4 == _typeId4;
}
