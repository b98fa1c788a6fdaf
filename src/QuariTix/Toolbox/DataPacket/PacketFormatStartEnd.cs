/*
 * Extends the packet format with a start and an end byte sequence that mark message boundaries;
 * the base constructor builds the sections and name map first, then the two sequences are stored.
 */
using System.Collections.Generic;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;

namespace QuariTix.Toolbox.DataPacket;

public class PacketFormatStartEnd : PacketFormat
{
  public readonly byte[] MessageStartSequence;
  public readonly byte[] MessageEndSequence;

  public PacketFormatStartEnd(
    PacketFormatParameters parameters,
    IEnumerable<PacketSection> sections,
    IEnumerable<PacketLength> lengths,
    IEnumerable<PacketValidator> validators,
    IEnumerable<PacketValidatorChecksum> checksumOrderList,
    byte[] startSequence,
    byte[] endSequence)
    : base(
      parameters,
      sections,
      lengths,
      validators,
      checksumOrderList)
  {
    // Stored by reference without a copy.
    MessageStartSequence = startSequence;
    MessageEndSequence = endSequence;
  }
}
