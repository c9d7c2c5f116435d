using System.Linq;

namespace GarlaVia
{
/// <summary>
/// A contiguous memory range given as a start offset and a byte count.
/// </summary>
public struct MemoryPartition
{
    public MemoryPartition(int offset, int size)
    {
        this.Offset = offset;
        this.Size = size;
    }

    /// <summary>
    /// The begin memory address.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// The partition size.
    /// </summary>
    public int Size { get; }

    /// <summary>
    /// Merge several partitions
    /// </summary>
    /// <returns>the combined partition</returns>
    public static MemoryPartition MergePartitions(params MemoryPartition[] partitions)
    {
		// The result spans from the lowest start to the highest end. For example, (10,4) and
		// (20,2) merge to (10,12), including the gap between them.
		var begin = partitions.Select(p => p.Offset).Min();
        return new MemoryPartition(begin, partitions.Select(p => p.Offset + p.Size).Max() - begin);
    }
}
}
