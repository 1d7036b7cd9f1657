using System;

/// <summary>
/// A growable list of integers.
/// </summary>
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
        // Reads are bounded by the backing array, not by Count, so indexes past Count return stale
        // or zero slots.
        get { return items[index]; }
    }

    public IntList()
    {
        items = new int[16];
    }

    /// <summary>Appends a value and returns the index it was stored at.</summary>
    public int Add(int value)
    {
        // A full backing array doubles, e.g. 16 slots become 32, so appends stay amortized
        // constant time; the initial capacity is 16, so doubling never starts from zero.
        if (count == items.Length)
        {
            var grown = new int[count * 2];
            Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        // Post-increment returns the slot just written, then grows the count.
        return count++;
    }

    public int[] ToArray()
    {
        // Copies only the used slots, so callers never see spare capacity.
        var result = new int[count];
        Array.Copy(items, 0, result, 0, count);
        return result;
    }
}

internal sealed class HuffmanTreeEntry
{
    internal bool IsLeaf; // an Entry node is either
    internal ushort Value;// a symbol (if the value has no children)
    internal HuffmanTreeEntry Zero;// or a pair of nodes
    internal HuffmanTreeEntry One;//  representing a bit (0 and 1)
}

internal sealed class DecodingTree
{
    internal HuffmanTreeEntry Root;
    internal HuffmanTreeEntry Current;
}
