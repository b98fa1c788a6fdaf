using System;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.PacketValidators;

/// <summary>
/// A section contains fields that can be used to validate the packet.
/// </summary>
public sealed class PacketValidatorChecksum : PacketValidator
{
    /// <summary>
    /// Start and End are stored but not applied here, so ValidateChecksum expects source to be just
    /// the covered bytes.
    /// </summary>
    public PacketChecksumAlgorithm Algorithm { get; }
    
    /// <summary>
    /// Start index for this section.
    /// </summary>
    public StructureIndex Start { get; }
    
    /// <summary>
    /// Stop index for this section.
    /// </summary>
    public StructureIndex End { get; }
    
    public DataType.BinarySerializer ChecksumSerializer { get; }
    
    public PacketValidatorChecksum(string name, DataType.BinarySerializer serializer, PacketChecksumAlgorithm algorithm, StructureIndex start, StructureIndex end) 
        : base(name)
    {
        Algorithm = algorithm;
        Start = start;
        End = end;
        
        ChecksumSerializer = serializer;
    }

    /// <summary>
    /// Validates checksum according to the checksum algorithm.
    /// </summary>
    /// <param name="source">Packet data.</param>
    /// <param name="value">Checksum.</param>
    /// <returns>True if the check succeeds, otherwise false.</returns>
    public bool ValidateChecksum(ReadOnlyMemory<byte> source, ReadOnlyMemory<byte> value)
    {
        // The buffer size is the algorithm width rounded up to whole bytes. The computed checksum
        // is serialized into it for a byte-wise compare.
        Memory<byte> data = new byte[Algorithm.GetSize()];
        object checksumValue = Algorithm.Calculate(source.Span);
        ChecksumSerializer.Invoke(data.Span, checksumValue);
        // A checksum of a different length never matches, even if its leading bytes agree.
        return value.Span.SequenceEqual(data.Span);
    }
}
