using System;

#pragma warning disable CS1591
internal sealed class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get { return count; }
    }

    public int this[int index]
    {
        get { return items[index]; }
    }

    public IntList()
    {
        items = new int[16];
    }

    public int Add(int item)
    {
        // When the backing array is full, it is replaced by one twice as large and the used slots
        // are copied over, so the 17th Add grows 16 slots to 32.
        if (count == items.Length)
        {
            int[] c = new int[count * 2];
            Array.Copy(items, 0, c, 0, count);
            items = c;
        }
        items[count] = item;
        // Returns the slot the item went into, then advances the count.
        return count++;
    }

    public int[] ToArray()
    {
        // Copies only the used slots, so later Adds never change the returned array.
        int[] c = new int[count];
        Array.Copy(items, 0, c, 0, count);
        return c;
    }

}

internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Value;
    internal TreeNode Left;
    internal TreeNode Right;

    public TreeNode() { }
}

internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;

    public NodePair() { }

}
