/*
 * Builds a linked chain of byte chunks for ReadOnlySequence<byte>, each appended segment's
 * RunningIndex continuing where its predecessor ends.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace QuariTix.Toolbox.ParserStructures.PacketParser
{
    public class PacketSegment : ReadOnlySequenceSegment<byte>
    {
        public PacketSegment(ReadOnlyMemory<byte> chunk)
        {
            this.Memory = chunk;
        }


        public PacketSegment Append(ReadOnlyMemory<byte> chunk)
        {
            var newSegment = new PacketSegment(chunk)
            {
                RunningIndex = RunningIndex + Memory.Length
            };

            // Overwrites any existing Next, so appending to a segment that is not the tail drops
            // the rest of the chain.
            Next = newSegment;

            return newSegment;
        }
    }
}
