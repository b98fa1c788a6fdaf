namespace QuariTix.Toolbox.ParserStructures.PacketParser;

public readonly struct PacketParserRange : IEquatable<PacketParserRange>
{
    public PacketParserUnitIndex Start { get; }
    public PacketParserUnitIndex End { get; }
    public bool IsVariable { get; }
    public PacketParserRange(PacketParserUnitIndex start, PacketParserUnitIndex end)
    {
        Start = start;
        End = end;
        // A range is variable if either end depends on a parser unit.
        IsVariable = Start is PacketParserUnitIndexRelative || End is PacketParserUnitIndexRelative;
    }
    public PacketParserRange(int start, int end) : this((PacketParserUnitIndex)start, (PacketParserUnitIndex)end) { }
    /// <summary>
    /// Only a fully absolute range can become a Range; any other range throws InvalidCastException.
    /// An absolute end of -1 becomes the end of the data.
    /// </summary>
    public static explicit operator Range(PacketParserRange range)
    {
        return range.IsVariable
            ? throw new InvalidCastException()
            : new Range((int)range.Start, range.End == PacketParserUnitIndex.End ? Index.End : (int)range.End);
    }

    /// <summary>
    /// Begin is absolute 0, and End is absolute -1, which marks the end.
    /// </summary>
    public static readonly PacketParserRange All = new(PacketParserUnitIndex.Begin, PacketParserUnitIndex.End);
    public bool Equals(PacketParserRange other) => other.Start == Start && other.End == End;
}
