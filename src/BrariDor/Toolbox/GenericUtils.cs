/*
 * Checks that a Range, resolved against the memory's length (^n counts from the end), lies inside
 * it with start not past end, and that a length is non-negative.
 */
using System;

namespace BrariDor.Toolbox;

public static class GenericUtils
{
    public static bool IsValidRange(ReadOnlyMemory<byte> memory, Range range)
    {
        var startOffset = range.Start.GetOffset(memory.Length);
        var endOffset = range.End.GetOffset(memory.Length);
        
        return startOffset >= 0 && endOffset <= memory.Length && startOffset <= endOffset;
    }

    public static bool IsValidLength(int length)
    {
        return length >= 0;
    }
}
