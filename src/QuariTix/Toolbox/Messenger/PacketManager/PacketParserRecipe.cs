/*
 * Builds the ordered parsing plan for a packet format and checks that it is usable. The
 * constructor calls GenerateParsingChunks, which first turns the format's sections into parser
 * units with constant, field-relative or unresolved lengths (GenerateParserUnits). It then
 * attaches sync validators to matching units (LinkValidatorsToParserUnits) and finally splits the
 * units into chunks at each variable-length unit. The constructor checks the chunks it gets back:
 * one "first" flag on the first chunk, sequential indices, and a fixed-length start. It also
 * records the maximum length, the bandwidth flag, the validators and whether the length field can
 * be read while buffering.
 */
using System.Collections;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.Extensions;


namespace QuariTix.Toolbox.Messenger.PacketManager;

/// <summary>
/// A read-only collection of parsing chunks generated from a packet format,
/// containing unit creation and linking logic.
/// </summary>
public class PacketParserRecipe : IReadOnlyCollection<PacketParserChunk>
{
    /// <summary>
    /// Chunks materialized once in the constructor; the collection interface members below read
    /// from this list.
    /// </summary>
    private readonly IReadOnlyCollection<PacketParserChunk> _parsingChunks;

    /// <summary>
    /// Validators taken straight from the packet format, kept alongside the chunks built from them.
    /// </summary>
    public readonly IEnumerable<PacketValidator> _PacketValidators;

    // Detect packet length section in order to use while buffering.
    public bool isParsableLengthDefined = false;

    /// <summary>
    /// Falls back to 512 when the format leaves it unset.
    /// </summary>
    public int MaxPacketLength { get; private set; }
    /// <summary>
    /// Falls back to false when the format leaves it unset.
    /// </summary>
    public bool IsBandwidthOptimized { get; private set; }

    /// <summary>
    /// Throws ArgumentException when no chunk can be built and InvalidOperationException when the
    /// chunk sequence breaks a rule; exceptions from unit generation and validator linking also
    /// surface from here.
    /// </summary>
    public PacketParserRecipe(PacketFormat packetFormat)
    {
        // ToList forces the lazy generator to run now, so unit creation, validator linking and
        // chunk splitting all finish before the checks below inspect the result.
        _parsingChunks = GenerateParsingChunks(packetFormat).ToList();

        MaxPacketLength = packetFormat.MaxPacketLength ?? 512;
        IsBandwidthOptimized = packetFormat.IsBandwidthOptimized ?? false;

        if (!_parsingChunks.Any())
        {
            throw new ArgumentException(
                "No parsing unit can be created from the given PacketFormat instance.",
                nameof(packetFormat));
        }

        // Exactly one chunk may be flagged first, and it must be the first one in the list.
        if (!_parsingChunks.First().IsFirst || _parsingChunks.Skip(1).Any(chunk => chunk.IsFirst))
        {
            throw new InvalidOperationException(
                "Only the first chunk can be marked as \"first\".");
        }

        // Zip pairs each chunk with its successor, so indices 0,1,2 pass while 0,2 fails; a single
        // chunk yields no pairs and passes.
        if (!_parsingChunks.Zip(_parsingChunks.Skip(1), (a, b) => a.Index + 1 == b.Index).All(check => check))
        {
            throw new InvalidOperationException(
                "Indices of the chunks must be sequential and must be incremented" +
                " by one for each instance.");
        }

        // Parsing has to begin with a known number of bytes before any variable part can be
        // measured.
        if (_parsingChunks.First().IsVariableLength)
        {
            throw new InvalidOperationException(
                "A PacketParserRecipe must start with a fixed-length parsing unit.");
        }

        _PacketValidators = packetFormat.GetValidators();

        // False with fewer than two sections. True only when the second section's length refers
        // to a structure other than the __PACKETLENGTH__ macro field.
        isParsableLengthDefined = packetFormat._packetSections.ElementAtOrDefault(1)?.Length as StructureLengthRelative is not null
            && (packetFormat._packetSections.ElementAt(1).Length as StructureLengthRelative).Structure.Name != "__PACKETLENGTH__";
    }

    /// <summary>
    /// Produces one unit per payload section and one per field of each container section, in
    /// section order. A variable field whose length cannot be worked out from its own section keeps
    /// a null length until the whole-packet length resolves it.
    /// </summary>
    private static IEnumerable<PacketParserUnit> GenerateParserUnits(PacketFormat packetFormat)
    {
        // Pairs are collected first so the single unresolved length can be patched by index before
        // any unit is created.
        var parserUnitPrototype = new List<(PacketStructure Structure, PacketParserUnitLength? Length)>();

        foreach (var packetSection in packetFormat.GetSections())
        {
            if (packetSection is PacketPayloadSection packetPayloadSection)
            {
                if (packetSection.Length is StructureLengthAbsolute structureLengthAbsolute)
                {
                    // An absolute payload length becomes a constant unit length.
                    parserUnitPrototype.Add((
                        Structure: packetPayloadSection,
                        Length: new PacketParserUnitLength(structureLengthAbsolute.Value)
                    ));
                }
                else if (packetSection.Length is StructureLengthRelative structureLengthRelative)
                {
                    // A relative payload length refers to the length structure plus the
                    // expression's constant.
                    parserUnitPrototype.Add((
                        Structure: packetPayloadSection,
                        Length: new PacketParserUnitLength(
                            structureLengthRelative.Structure,
                            structureLengthRelative.Expression.Constant)
                    ));
                }
                else
                {
                    // Start/end framing read from a definition file gets the __PACKETLENGTH__ macro
                    // from its parser, and the built-in protocols add it themselves.
                    throw new NotSupportedException(
                        "The payload length must be absolute or relative to a field such as __PACKETLENGTH__.");
                }
            }
            else if (packetSection is PacketContainerSection packetContainerSection)
            {
                foreach (var packetField in packetContainerSection.GetFields(false))
                {
                    // Only a variable-length field needs its length derived from its section's
                    // length field.
                    if (!packetField.IsFixedLength)
                    {
                        if (packetContainerSection.Length is StructureLengthRelative sectionLengthRelative)
                        {
                            // The field whose value holds the section length.
                            var packetLengthField = sectionLengthRelative.Structure;

                            // The measured range defaults to the whole section, from its first to
                            // its last field, unless the length names explicit start or end
                            // fields.
                            PacketField sectionLengthStartField = packetContainerSection.GetFirstField();
                            PacketField sectionLengthEndField = packetContainerSection.GetLastField();

                            if (sectionLengthRelative.Start is StructureIndexRelative sectionStartIndexRelative)
                            {
                                sectionLengthStartField = sectionStartIndexRelative.Structure as PacketField;
                            }

                            if (sectionLengthRelative.End is StructureIndexRelative sectionEndIndexRelative)
                            {
                                sectionLengthEndField = sectionEndIndexRelative.Structure as PacketField;
                            }

                            // Adds up the sizes of the section's fields from the start field
                            // through the end field; the variable field's length is then the
                            // length field's value minus this sum.
                            var sectionValidationContentLength = packetContainerSection
                                .GetFields(false)
                                .SkipWhile(field => field != sectionLengthStartField)
                                .TakeWhileInclusive(field => field != sectionLengthEndField)
                                .Select(field => new PacketParserUnitLength(field.Size))
                                .Aggregate(PacketParserUnitLength.Zero,
                                    (sum, value) => sum + value);

                            parserUnitPrototype.Add((
                                Structure: packetField,
                                Length: new PacketParserUnitLength(packetLengthField) -
                                        sectionValidationContentLength
                            ));

                            // Skips the generic handling below, which would otherwise add the same
                            // field a second time with a null length.
                            continue;
                        }
                    }

                    // A variable field without a relative section length is left unresolved (null)
                    // for the whole-packet pass.
                    if (!packetField.IsFixedLength)
                    {
                        parserUnitPrototype.Add((
                            Structure: packetField,
                            Length: null
                        ));
                    }
                    else
                    {
                        parserUnitPrototype.Add((
                            Structure: packetField,
                            Length: new PacketParserUnitLength(packetField.Size)
                        ));
                    }
                }
            }
        }
        
        // Resolving residual packet length (carefully if there are more than one headers or footers
        // can be butchered) because normally there is no need for 2 different PacketHeaders, and
        // if the headers are to dynamic length almost anything goes wrong.

        if (parserUnitPrototype
            .Where(pair => pair.Length is null)
            .HaveMultipleItems())
        {
            // Only one unresolved length can be derived from the packet length, so a second
            // null-length unit is rejected.
            throw new InvalidOperationException();
        }

        // FindIndex returns -1 when every unit already has a length.
        var variableLengthPacketHeaderIndex = parserUnitPrototype.FindIndex(
            pair => pair.Length is null);

        if (variableLengthPacketHeaderIndex != -1 &&
            parserUnitPrototype[variableLengthPacketHeaderIndex].Structure is not PacketPayloadSection)
        {
            // Resolving the unit requires the packet's own length to be relative to a field.
            if (packetFormat.Length is not StructureLengthRelative packetLength)
            {
                throw new InvalidOperationException();
            }

            var packetLengthMainField = packetLength.Structure;

            // The measured range defaults to the packet's first through last field and is narrowed
            // by any explicit start or end structure.
            PacketField packetLengthStartField = packetFormat.GetFirstField();
            PacketField packetLengthEndField = packetFormat.GetLastField();

            if (packetLength.Start is StructureIndexRelative packetStartIndexRelative)
            {
                packetLengthStartField = packetStartIndexRelative.Structure as PacketField;
            }

            if (packetLength.End is StructureIndexRelative packetEndIndexRelative)
            {
                packetLengthEndField = packetEndIndexRelative.Structure as PacketField;
            }

            // Sums the unit lengths across the measured range, counting the unresolved unit as
            // zero; with units of 2, 1, unresolved and 2 bytes the sum is 5, so the unresolved
            // unit becomes the length field's value minus 5.
            var packetValidationLength = parserUnitPrototype
                .SkipWhile(pair => pair.Structure != packetLengthStartField)
                .TakeWhileInclusive(pair => pair.Structure != packetLengthEndField)
                .Select(pair => pair.Length ?? PacketParserUnitLength.Zero)
                .Aggregate(PacketParserUnitLength.Zero, 
                    (sum, length) => sum + length);

            // Overwrite __PACKETLENGTH__ macro field unit (variable length) to real length.

            var varUnitStructure = parserUnitPrototype[variableLengthPacketHeaderIndex].Structure;
            // Tuples are values, so the list slot is replaced outright rather than edited in
            // place.
            parserUnitPrototype[variableLengthPacketHeaderIndex] = (
                varUnitStructure, new PacketParserUnitLength(packetLengthMainField) - packetValidationLength
            );
        }

        // Return prototype list as parser unit instances are created, because
        // the information has transferred into parser units. Thus, there is no
        // need to hold whole information in a collection one more time.
        return parserUnitPrototype
            .Select(prototype => new PacketParserUnit(prototype.Structure, prototype.Length));
    }

    /// <summary>
    /// Turns each format validator into a parser-unit validator keyed by its target structure, then
    /// hands each unit the validator recorded for its structure.
    /// </summary>
    private static void LinkValidatorsToParserUnits(
        PacketFormat packetFormat,
        IEnumerable<PacketParserUnit> packetParserUnits)
    {
        /*
         * Temporary collection for tracking of validators which validates
         * bit fields in order to prevent changing the same unit quadruple.
         */
        var dataFieldValidators = new Dictionary<PacketStructure, PacketParserUnitValidator?>();

        foreach (var validator in packetFormat.GetValidators())
        {
            // The validator's Name must match a field in the format; otherwise the format is
            // rejected.
            var packetStructure = packetFormat.GetField(validator.Name);
            if (packetStructure is null)
            {
                throw new InvalidOperationException();
            }

            // Sync and checksum validators are supported; any other validator type throws.
            PacketParserUnitValidator? parserUnitValidator = validator switch
            {
                PacketValidatorSync packetValidatorSync =>
                    GenerateValidatorSync(packetValidatorSync),

                PacketValidatorChecksum packetValidatorChecksum =>
                    GenerateValidatorChecksum(packetValidatorChecksum),

                _ => throw new InvalidOperationException()
            };

            // GenerateValidatorSync may reassign the captured packetStructure to a bit field's
            // data field, and the switch runs before this line, so bit-field validators are stored
            // under the data field.
            dataFieldValidators[packetStructure] = parserUnitValidator;

            // Local function sharing packetStructure and dataFieldValidators with the loop body.
            PacketParserUnitValidator GenerateValidatorSync(PacketValidatorSync packetValidatorSync)
            {
                PacketParserUnitValidator validatorSync = new PacketParserUnitValidatorSync(
                    packetStructure,
                    packetValidatorSync.SyncValue);

                // Bit fields are checked through the data field that contains them, so the key
                // moves to that data field.
                if (packetStructure is PacketBitField field)
                {
                    /*
                     * In case of that validation target field is a bit field, the
                     * collection validator must be used due to actual validation
                     * will be on the data field, not for the bit field itself.
                     */

                    packetStructure = field.DataField;

                    // When the same data field already has a validator from an earlier bit field,
                    // the new one is wrapped with it in a collection instead of overwriting it.
                    if (dataFieldValidators.TryGetValue(
                        packetStructure, out var dataFieldValidator))
                    {
                        // Bit field validation
                        validatorSync = new PacketParserUnitValidatorCollection(
                            old: dataFieldValidator,
                            validator: validatorSync);
                    }
                }

                return validatorSync;
            }

            // Works out which units and offsets a checksum covers, starting from every unit and
            // the Begin and End markers.
            PacketParserUnitValidatorChecksum? GenerateValidatorChecksum(PacketValidatorChecksum packetValidatorChecksum)
            {
                var validationParserUnits = packetParserUnits;
                PacketParserUnitIndex validationStartIndex = PacketParserUnitIndex.Begin;
                PacketParserUnitIndex validationEndIndex = PacketParserUnitIndex.End;

                // An absolute start offset becomes a unit-relative start only when it lands
                // exactly on a unit boundary.
                if (packetValidatorChecksum.Start is StructureIndexAbsolute startIndexAbsolute)
                {
                    // Sums the lengths of leading fixed units while the running total stays at or
                    // under the start offset; with units of 2 and 3 bytes and an offset of 5 the
                    // total is 5.
                    var preceedingParserUnitsLength = packetParserUnits
                        .TakeWhileAggregate(
                            seed: PacketParserUnitLength.Zero,
                            func: (sum, parserUnit) => sum + parserUnit.Length,
                            predicate: sum => !sum.IsVariable && sum.Constant <= startIndexAbsolute.Value)
                        .Sum(parserUnit => parserUnit.Length.Constant);

                    // On a boundary, the leading units are removed and the start points to the
                    // first remaining unit; otherwise the raw byte offset is kept.
                    if (preceedingParserUnitsLength == startIndexAbsolute.Value)
                    {
                        validationParserUnits = validationParserUnits
                            .Except(packetParserUnits.TakeWhileAggregate(
                                        seed: PacketParserUnitLength.Zero,
                                        func: (sum, parserUnit) => sum + parserUnit.Length,
                                        predicate: sum => !sum.IsVariable && sum.Constant <= startIndexAbsolute.Value));

                        validationStartIndex = new PacketParserUnitIndexRelative(validationParserUnits.First());
                    }
                    else
                    {
                        validationStartIndex = new PacketParserUnitIndexAbsolute(startIndexAbsolute.Value);
                    }
                }
                else if (packetValidatorChecksum.Start is StructureIndexRelative startIndexRelative)
                {
                    // Drops units before the one whose structure name matches the start structure;
                    // First throws when no unit matches.
                    validationParserUnits = validationParserUnits
                        .SkipWhile(parserUnit => parserUnit.Structure.Name != startIndexRelative.Structure.Name);

                    validationStartIndex = new PacketParserUnitIndexRelative(validationParserUnits.First());
                }

                if (packetValidatorChecksum.End is StructureIndexAbsolute endIndexAbsolute)
                {
                    // Variable units are filtered out before summing, so only fixed lengths count
                    // toward the end offset.
                    var preceedingParserUnitsLength = packetParserUnits
                        .Where(parserUnit => !parserUnit.IsVariable)
                        .TakeWhileAggregate(
                            seed: PacketParserUnitLength.Zero, 
                            func: (sum, parserUnit) => sum + parserUnit.Length,
                            predicate: sum => !sum.IsVariable && sum.Constant <= endIndexAbsolute.Value)
                        .Sum(parserUnit => parserUnit.Length.Constant);

                    // On a boundary, the covered units are cut back to those leading units and the
                    // end points to the last of them; otherwise the raw byte offset is kept.
                    if (preceedingParserUnitsLength == endIndexAbsolute.Value)
                    {
                        validationParserUnits = validationParserUnits
                            .Intersect(packetParserUnits
                                .Where(parserUnit => !parserUnit.IsVariable)
                                .TakeWhileAggregate(
                                    seed: PacketParserUnitLength.Zero,
                                    func: (sum, parserUnit) => sum + parserUnit.Length,
                                    predicate: sum => !sum.IsVariable && sum.Constant <= endIndexAbsolute.Value));

                        validationEndIndex = new PacketParserUnitIndexRelative(validationParserUnits.Last());
                    }
                    else
                    {
                        validationEndIndex = new PacketParserUnitIndexAbsolute(endIndexAbsolute.Value);
                    }
                }
                else if (packetValidatorChecksum.End is StructureIndexRelative endIndexRelative)
                {
                    // Keeps units through the one whose structure name matches the end structure.
                    validationParserUnits = validationParserUnits
                        .TakeWhileInclusive(parserUnit => parserUnit.Structure.Name != endIndexRelative.Structure.Name);

                    validationEndIndex = new PacketParserUnitIndexRelative(validationParserUnits.Last());
                }

                // Pairs the chosen start and end positions.
                var validationRange = new PacketParserRange(validationStartIndex, validationEndIndex);

                return null;
            }
        }

        // Units whose structure has no entry keep whatever validator they already had.
        foreach (var parserUnit in packetParserUnits)
        {
            if (dataFieldValidators.TryGetValue(parserUnit.Structure, out var packetParserUnitvalidator))
            {
                parserUnit.SetValidator(packetParserUnitvalidator);
            }
        }
    }

    /// <summary>
    /// A variable-length unit closes the chunk built so far and starts the next one, so three fixed
    /// units followed by one variable unit give chunk indices 0 and 1.
    /// </summary>
    protected static IEnumerable<PacketParserChunk> GenerateParsingChunks(PacketFormat packetFormat)
    {
        // Buffer for the units of the chunk currently being built.
        var parserUnitsForChunk = new List<PacketParserUnit>();
        var chunkIndex = 0;

        // ToArray fixes the unit instances, so the validators set on them below stay on the same
        // objects that are then chunked.
        var parserUnits = GenerateParserUnits(packetFormat).ToArray();

        // Must run before chunking because it changes the units in place.
        LinkValidatorsToParserUnits(packetFormat, parserUnits);

        foreach (var unit in parserUnits)
        {
            // Units with a null length do not trigger a split here.
            if (unit.Length != null && unit.Length.IsVariable)
            {
                /*
                 * If the unit is variable, no need to go further and collect
                 * units for current chunk; return the resulting chunk (partial
                 * interpretation) and become chunk index ready for the next
                 * chunk (the interpretation in packets after variable length
                 * data field).
                 */

                yield return new PacketParserChunk(
                    chunkIndex,
                    parserUnitsForChunk,
                    firstChunk: chunkIndex == 0);

                // The next chunk gets the following index, which keeps the sequence the
                // constructor checks.
                chunkIndex++;
                parserUnitsForChunk.Clear();
            }

            parserUnitsForChunk.Add(unit);
        }

        // The trailing chunk is always produced, so a format with no variable unit yields a single
        // chunk with index 0.
        yield return new PacketParserChunk(
            chunkIndex,
            parserUnitsForChunk,
            firstChunk: chunkIndex == 0
        );
    }


    /// <summary>
    /// The collection members are implemented explicitly and forward to the stored chunk list.
    /// </summary>
    int IReadOnlyCollection<PacketParserChunk>.Count => _parsingChunks.Count;
    IEnumerator<PacketParserChunk> IEnumerable<PacketParserChunk>.GetEnumerator() =>
        _parsingChunks.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)_parsingChunks).GetEnumerator();
}
