/*
 * Chooses which packet-parser session to build by reading the sync validators at the edges of the
 * recipe. A start sync on the first chunk's first non-length unit, plus an end sync on the last
 * chunk's last unit, gives start/end framing, but only when no parsable length is defined. A start
 * sync alone gives start/length framing, and anything else gives the plain session. Both
 * CreateSession overloads make the same choice and differ only in whether a DataLink is passed on.
 */
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using BrariDor.Toolbox.Messenger.PacketManager;

namespace QuariTix.Toolbox.Messenger.PacketManager;

public static class PacketParserSessionFactory
{
    public static PacketParserSession CreateSession(PacketParserRecipe recipe)
    {
        if (ExtractStartSequence(out var messageStartSequence, recipe))
        {
            // A defined parsable length wins: even when an end sync exists, the start/length
            // session is chosen.
            if (ExtractEndSequence(out var messageEndSequence, recipe) && !recipe.isParsableLengthDefined)
                return new PacketParserSessionStartEnd(recipe, messageStartSequence, messageEndSequence);
            return new PacketParserSessionStartLength(recipe, messageStartSequence);
        }

        return new PacketParserSession(recipe);
    }

    public static PacketParserSession CreateSession(PacketParserRecipe recipe, DataLink dataLink)
    {
        if (ExtractStartSequence(out var messageStartSequence, recipe))
        {
            if (ExtractEndSequence(out var messageEndSequence, recipe) && !recipe.isParsableLengthDefined)
                return new PacketParserSessionStartEnd(recipe, dataLink, messageStartSequence, messageEndSequence);
            return new PacketParserSessionStartLength(recipe, dataLink, messageStartSequence);
        }

        return new PacketParserSession(recipe, dataLink);
    }

    /// <summary>
    /// Returns the framing sequences configured on the recipe. Each output is empty when the recipe defines no
    /// matching sync validator.
    /// </summary>
    internal static void TryGetFramingSequences(PacketParserRecipe recipe, out byte[] startSequence, out byte[] endSequence)
    {
        ExtractStartSequence(out startSequence, recipe);
        ExtractEndSequence(out endSequence, recipe);
    }

    private static bool ExtractStartSequence(out byte[] startSequence, PacketParserRecipe recipe)
    {
        // The __PACKETLENGTH__ unit carries no bytes of its own, so it is skipped and a leading
        // length placeholder cannot hide the start marker.
        var startUnit = recipe.First().Where(x => x.Structure.Name != "__PACKETLENGTH__").First();
        if (startUnit.HasValidator && startUnit.Validator is PacketParserUnitValidatorSync validator)
        {
            // The marker bytes come from the validator's sync value, using the unit's own
            // endianness flag.
            startSequence = validator.Sync.GetValue(0, startUnit.Structure.IsBigEndian)!;
            return true;
        }

        startSequence = [];
        return false;
    }

    private static bool ExtractEndSequence(out byte[] endSequence, PacketParserRecipe recipe)
    {
        // Only the final unit of the final chunk is checked, and unlike the start search, no
        // length placeholder is skipped here.
        var endUnit = recipe.Last().Last();
        if (endUnit.HasValidator && endUnit.Validator is PacketParserUnitValidatorSync validator)
        {
            endSequence = validator.Sync.GetValue(0, recipe.Last().Last().Structure.IsBigEndian)!;
            return true;
        }

        endSequence = [];
        return false;
    }
}
