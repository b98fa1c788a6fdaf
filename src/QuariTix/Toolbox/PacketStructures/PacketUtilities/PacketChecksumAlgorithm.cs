/*
 * Wraps a checksum algorithm that ChecksumAlgorithmFactory builds once from the name and
 * parameters. It computes checksums over byte spans and reports the checksum's width in whole
 * bytes.
 */
using System;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.DataIntegrity;

namespace QuariTix.Toolbox.PacketStructures.PacketUtilities;

public sealed class PacketChecksumAlgorithm
{
    public string Name { get; }

    private readonly IChecksumParameters Parameters;
    
    private readonly IChecksumAlgorithm _calculateAlgorithm;

    public PacketChecksumAlgorithm(string name, IChecksumParameters parameters)
    {
        Name = name;
        Parameters = parameters;
        _calculateAlgorithm = ChecksumAlgorithmFactory.CreateAlgorithm(Parameters, Name);
    }
    
    public object Calculate(ReadOnlySpan<byte> buffer) => _calculateAlgorithm.Calculate(buffer);

    public int GetSize()
    {
        // The width in bits is rounded up to whole bytes. For example, 12 bits gives 1 plus 1, so
        // 2 bytes, and 16 bits gives exactly 2.
        int size = Parameters.Width / 8;

        return Parameters.Width % 8 != 0 ? size + 1 : size;
    }
}
