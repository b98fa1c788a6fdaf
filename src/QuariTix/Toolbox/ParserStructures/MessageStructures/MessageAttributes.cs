/*
 * Bit flags describing a message, with Envelope in the lowest bit.
 */
namespace QuariTix.Toolbox.ParserStructures.MessageStructures;

#region

using System;

#endregion

[Flags]
public enum MessageAttributes
{
    Empty = 0,
    Envelope = 1 << 0
}
