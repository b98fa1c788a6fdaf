/*
 * Builds a PacketFormat from a packet definition through a fixed chain of calls:
 * SetPacketFormatOptions, RegisterSections, RegisterChecksumAlgorithms, RegisterValidators,
 * RegisterLengths, then CreatePacketFormat. RegisterSections through RegisterValidators each throw
 * unless State shows that the step before them ran. Sections are kept twice: once as registered,
 * and once as a flat list of fields in which each payload section is a single entry. Positions in
 * that flat list decide whether a structure lies inside a validator's or a length's range.
 * CreatePacketFormat turns name references into direct structure references, derives concrete
 * section and packet lengths where it can, checks that relative lengths depend only on earlier
 * structures, and orders checksums so that nested ones come first.
 */
using System.Numerics;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;

namespace QuariTix.Toolbox.DataPacket.PacketDefinition;

public abstract class PacketDefinitionParserSession : IDisposable
{
    /// <summary>
    /// The guards compare State for equality, so the declaration order here does not need to match
    /// the call order. RegisterLengths and CreatePacketFormat do not check State at all.
    /// </summary>
    public enum SessionState
    {
        Unknown,
        PacketFormatOptionsSet,
        ChecksumAlgorithmsRegistered,
        ValidatorsRegistered,
        SectionsRegistered,
        LengthsRegistered
    }

    /// <summary>
    /// Names are unique without regard to case. RegisterChecksumAlgorithms enforces this, and
    /// GetChecksumAlgorithm relies on it when it calls SingleOrDefault.
    /// </summary>
    private readonly ICollection<PacketChecksumAlgorithm> _checksumAlgorithms = new List<PacketChecksumAlgorithm>();
    /// <summary>
    /// Holds validators in registration order. FinalizePacketValidators replaces checksum entries
    /// in place, so their positions are kept.
    /// </summary>
    private readonly IList<PacketValidator> _packetValidators = new List<PacketValidator>();
    /// <summary>
    /// Filled by GenerateChecksumOrderList. Each checksum appears only after every checksum whose
    /// field lies inside its range.
    /// </summary>
    private readonly IList<PacketValidatorChecksum> _packetChecksumOrderList = new List<PacketValidatorChecksum>();
    /// <summary>
    /// The preset "__PACKETLENGTH__" entry added by RegisterLengths always comes first, followed by
    /// the user lengths.
    /// </summary>
    private readonly IList<PacketLength> _packetLengths = new List<PacketLength>();

    /// <summary>
    /// The flat list of container fields without bit fields, with each payload section as one
    /// entry. It is null until RegisterSections calls GenerateStructureList.
    /// RealizeStartEndsReferences later inserts the macro length field at position 0.
    /// </summary>
    private IList<PacketStructure> _packetStructures;
    private readonly IList<PacketSection> _packetSections = new List<PacketSection>();
    /// <summary>
    /// If several payload sections are registered, the last one seen is kept here.
    /// </summary>
    private PacketPayloadSection? _packetSectionPayload;
    private bool _isDisposed;

    public SessionState State { get; private set; }

    public FileStream Stream { get; }

    public PacketFormatParameters Parameters { get; private set; }

    public StructureReference? ValidatorReference { get; private set; }

    /// <summary>
    /// Set only when one sync validator is named after the first flat structure and another after
    /// the last one. In that case the payload may stay indefinite and be sized from the whole
    /// packet length.
    /// </summary>
    private bool _potentialStartEnd = false;

    public PacketDefinitionParserSession(string definitionFilePath)
    {
        // The file is opened at construction, so a missing or unreadable path fails here. The
        // stream stays open until Dispose.
        Stream = File.OpenRead(definitionFilePath);
        Parameters = PacketFormatParameters.Default;
    }

    /// <summary>
    /// Has no state guard and always moves State back to PacketFormatOptionsSet, which is the only
    /// state RegisterSections accepts.
    /// </summary>
    public PacketDefinitionParserSession SetPacketFormatOptions(PacketFormatParameters options)
    {
        Parameters = options;
        State = SessionState.PacketFormatOptionsSet;
        return this;
    }

    /// <summary>
    /// Sections are appended to any already registered. The flat list is then rebuilt from all of
    /// them.
    /// </summary>
    public PacketDefinitionParserSession RegisterSections(IEnumerable<PacketSection> sections)
    {
        if (State != SessionState.PacketFormatOptionsSet)
        {
            throw new InvalidOperationException();
        }

        foreach (var packetSection in sections)
        {
            if (packetSection is PacketPayloadSection packetSectionPayload)
            {
                _packetSectionPayload = packetSectionPayload;
            }
            _packetSections.Add(packetSection);
        }

        State = SessionState.SectionsRegistered;
        GenerateStructureList();

        return this;
    }
    /// <summary>
    /// Containers contribute their fields without bit fields, and payload sections contribute
    /// themselves. Any other section kind is left out of the flat list, unlike in
    /// GetStructuresFlat.
    /// </summary>
    public void GenerateStructureList()
    {
        _packetStructures = new List<PacketStructure>();
        foreach (var element in _packetSections)
        {
            if (element is PacketContainerSection section)
            {
                foreach (PacketField packetField in section.GetFields(false))
                {
                    _packetStructures.Add(packetField);
                }
            }
            else if (element is PacketPayloadSection payloadSection)
            {
                _packetStructures.Add(payloadSection);
            }
        }
    }

    /// <summary>
    /// Requires State to be SectionsRegistered. If a duplicate is found, the algorithms added
    /// before it stay registered and State is not advanced.
    /// </summary>
    public PacketDefinitionParserSession RegisterChecksumAlgorithms(IEnumerable<PacketChecksumAlgorithm> checksumAlgorithms)
    {
        if (State != SessionState.SectionsRegistered)
        {
            throw new InvalidOperationException("Packet sections/Fields must be registered prior to this operation.");
        }

        foreach (var checksumAlgorithm in checksumAlgorithms)
        {
            // Each algorithm is added before the next one is checked, so duplicates within the
            // same input are caught as well as clashes with earlier calls.
            if (_checksumAlgorithms.Any(algorithm => string.Equals(algorithm.Name, checksumAlgorithm.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new PacketDefinitionValidatorException($"A checksum algorithm is already registered with this name: {checksumAlgorithm.Name}");
            }

            _checksumAlgorithms.Add(checksumAlgorithm);
        }

        State = SessionState.ChecksumAlgorithmsRegistered;
        return this;
    }

    /// <summary>
    /// Requires State to be ChecksumAlgorithmsRegistered. Duplicate names are rejected without
    /// regard to case, a checksum may not cover its own field, and sync validators on the first and
    /// last flat structure enable the start/end payload sizing.
    /// </summary>
    public PacketDefinitionParserSession RegisterValidators(IEnumerable<PacketValidator> packetValidators)
    {
        bool containsSyncBegin = false;
        bool containsSyncEnd = false;

        if (State != SessionState.ChecksumAlgorithmsRegistered)
        {
            throw new InvalidOperationException("Packet checksum algorithms must be registered prior to this operation.");
        }

        foreach (PacketValidator packetValidator in packetValidators)
        {
            if (_packetValidators.Any(validator => string.Equals(validator.Name, packetValidator.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new PacketDefinitionValidatorException($"A packet validator is already registered with this name: {packetValidator.Name}");
            }

            // GetField returns null for a name that is not a field. IsIncludedInRange then returns
            // false, so such a checksum passes this check.
            if (packetValidator is PacketValidatorChecksum checksumValidator &&
                IsIncludedInRange(GetField(checksumValidator.Name), checksumValidator.Start, checksumValidator.End))
            {
                throw new PacketDefinitionParserChecksumException($"CHECKSUM field cannot include itself {checksumValidator.Name} ");
            }

            if (packetValidator is PacketValidatorSync)
            {
                // First() and Last() throw if the flat list is empty. The match here uses ordinal,
                // case-sensitive ==, unlike the duplicate check above.
                if (packetValidator.Name == _packetStructures.First().Name)
                {
                    containsSyncBegin = true;
                }
                else if (packetValidator.Name == _packetStructures.Last().Name)
                {
                    containsSyncEnd = true;
                }
            }
            _packetValidators.Add(packetValidator);
        }

        State = SessionState.ValidatorsRegistered;
        _potentialStartEnd = containsSyncBegin && containsSyncEnd;

        return this;
    }

    /// <summary>
    /// Reads the first and last flat structures, so RegisterSections must have run first. The
    /// preset length is added without the duplicate check, so a user length named
    /// "__PACKETLENGTH__" in any case is rejected.
    /// </summary>
    public PacketDefinitionParserSession RegisterLengths(IEnumerable<PacketLength> packetLengths)
    {

        PacketLength presetPacketLength = new PacketLength("__PACKETLENGTH__", typeof(ulong), null,
        new StructureIndexReference(new StructureReference(_packetStructures.First().Name)),
        new StructureIndexReference(new StructureReference(_packetStructures.Last().Name))
        );
        _packetLengths.Add(presetPacketLength);

        foreach (PacketLength packetLength in packetLengths)
        {
            if (_packetLengths.Any(length => string.Equals(length.Name, packetLength.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new PacketDefinitionValidatorException($"A packet length is already registered with this name: {packetLength.Name}");
            }

            _packetLengths.Add(packetLength);
        }

        // Only the user lengths are passed on, so the preset whole-packet length is never a
        // payload-length candidate.
        if (_packetSectionPayload?.Length is StructureLengthIndefinite)
        {
            FindPayloadLength(packetLengths);
        };

        State = SessionState.LengthsRegistered;
        return this;
    }

    /// <summary>
    /// Picks the narrowest user length whose range covers the payload and whose own field lives in
    /// the first section. For example, candidates spanning flat indexes 2 to 9 (distance 7) and 3
    /// to 5 (distance 2) resolve to the second. Because the comparison is strict, ties keep the
    /// earlier candidate.
    /// </summary>
    public void FindPayloadLength(IEnumerable<PacketLength> packetLengths)
    {
        int minSize = int.MaxValue;

        foreach (PacketLength packetLength in packetLengths)
        {
            if (IsIncludedInRange(_packetSectionPayload, packetLength.Start, packetLength.End) == true)
            {
                // Only lengths declared in the first section qualify. If that section is not a
                // container, no candidate is taken.
                if (_packetSections[0] is PacketContainerSection section)
                {
                    var hasField = section.GetFields(false).Any(x => x.Name.Equals(packetLength.Name));
                    if (hasField)
                    {
                        // These casts throw InvalidCastException unless both ends are name
                        // references. FindIndex yields -1 for a name that is not in the flat list,
                        // such as an "@section" name.
                        var startRefName = ((StructureIndexReference)packetLength.Start).Reference.Name;
                        var endRefName = ((StructureIndexReference)packetLength.End).Reference.Name;
                        int startRefIndex = _packetStructures.ToList().FindIndex(x => x.Name.Equals(startRefName));
                        int endRefIndex = _packetStructures.ToList().FindIndex(x => x.Name.Equals(endRefName));
                        if (minSize > (endRefIndex - startRefIndex))
                        {
                            minSize = endRefIndex - startRefIndex;
                            _packetSectionPayload.Length = new StructureLengthReference(new StructureReference(packetLength.Name), packetLength.Start, packetLength.End);
                        }

                    }
                }
            }
        }
        // Throws when no candidate was found, unless the sync start/end pair allows
        // RealizeStartEndsReferences to size the payload later.
        if (_packetSectionPayload?.Length is StructureLengthIndefinite && !_potentialStartEnd)
        {
            throw new InvalidOperationException("Payload length can not be indefinite or payload length can not be after payload definition. The protocol shall not pass further!");
        }

    }
    /// <summary>
    /// Returns an expression whose second list holds the flat structures from the start name
    /// through the end name inclusive, with a constant of 0. For example, start index 2 and end
    /// index 4 give Skip(2).Take(3), which yields items 2, 3 and 4. Both ends must be name
    /// references.
    /// </summary>
    public StructureExpression? FindReferencedConstantLenght(PacketLength packetLength)
    {
        var startRefName = ((StructureIndexReference)packetLength.Start).Reference.Name;
        var endRefName = ((StructureIndexReference)packetLength.End).Reference.Name;
        var packetStructureList = _packetStructures.ToList();
        int startRefIndex = packetStructureList.FindIndex(x => x.Name.Equals(startRefName));
        int endRefIndex = packetStructureList.FindIndex(x => x.Name.Equals(endRefName));
        var referencedFields = _packetStructures.Skip(startRefIndex).Take(endRefIndex - startRefIndex + 1);

        return new StructureExpression(Enumerable.Empty<PacketStructure>(), referencedFields, 0);
    }

    /// <summary>
    /// Compares positions after resolving start, end and target to the same scale. For a section
    /// target the positions are section indexes, and a field index counts as its container's index.
    /// For a field target they are flat-list indexes. A null argument gives false, and a target
    /// missing from its list throws.
    /// </summary>
    public bool IsIncludedInRange<T>(T targetted, StructureIndex start, StructureIndex end)
    {
        if (targetted is null || start is null || end is null)
        {
            return false;
        }

        int startIndex, endIndex, targettedIndex;

        if (targetted is PacketSection section)
        {
            // A relative index counts here only if it points at a field. A relative index to a
            // section falls through to the throw below.
            if (start is StructureIndexRelative relativeStart && relativeStart.Structure is PacketField startStructure)
            {
                startIndex = _packetSections.IndexOf(startStructure.Container);
            }
            else if (start is StructureIndexReference refstart)
            {
                // Returns -1 for an unknown name. For example, with sections [header, payload,
                // trailer], a start of "@header" gives 0 and an end naming a trailer field gives
                // 2, so the payload at 1 is included.
                startIndex = FindSectionReferenceIndex(refstart.Reference.Name);
            }
            else
            {
                throw new ArgumentException("StructureIndex Start type is invalid");
            }

            if (end is StructureIndexRelative relativeEnd && relativeEnd.Structure is PacketField endSTructure)
            {
                endIndex = _packetSections.IndexOf(endSTructure.Container);
            }
            else if (end is StructureIndexReference refEnd)
            {
                endIndex = FindSectionReferenceIndex(refEnd.Reference.Name);
            }
            else
            {
                throw new ArgumentException("StructureIndex Start type is invalid");
            }

            targettedIndex = _packetSections.IndexOf(section);
        }
        else if (targetted is PacketField field)
        {
            if (start is StructureIndexAbsolute absoluteStart)
            {
                // An absolute value is used directly as a flat-list position, with no bounds
                // check.
                startIndex = absoluteStart.Value;
            }
            else if (start is StructureIndexRelative relativeStart)
            {
                startIndex = _packetStructures.IndexOf(relativeStart.Structure);
            }
            else if (start is StructureIndexReference refstart)
            {
                // A '@' reference names a section, resolved as the validators are later.
                startIndex = _packetStructures.IndexOf(RealizeStructureIndex(refstart)!.Structure);
            }
            else
            {
                throw new ArgumentException("StructureIndex Start type is invalid");
            }

            if (end is StructureIndexAbsolute absoluteEnd)
            {
                endIndex = absoluteEnd.Value;
            }
            else if (end is StructureIndexRelative relativeEnd)
            {
                endIndex = _packetStructures.IndexOf(relativeEnd.Structure);
            }
            else if (end is StructureIndexReference refEnd)
            {
                // The end flag makes a container reference resolve to its last field, so the range
                // covers the whole section.
                endIndex = _packetStructures.IndexOf(RealizeStructureIndex(refEnd, true)!.Structure);
            }
            else
            {
                throw new ArgumentException("StructureIndex Start type is invalid");
            }

            targettedIndex = _packetStructures.IndexOf(field);
        }
        else
        {
            throw new ArgumentException("targetted type is invalid");
        }

        if (targettedIndex == -1)
        {
            throw new ArgumentException("Targetted structure could not be found");
        }

        // Both bounds are inclusive. An end of -1 excludes every target.
        return startIndex <= targettedIndex && targettedIndex <= endIndex;
    }

    /// <summary>
    /// Returns null for an index that is not a name reference, so callers fall back to the original
    /// with ??. Names beginning with '@' are sections: a container becomes its first field, or its
    /// last when resolving an end, and a payload section stays itself. Other names are fields,
    /// including bit fields. An unknown name or an empty container throws.
    /// </summary>
    public StructureIndexRelative? RealizeStructureIndex(StructureIndex index, bool isEndReference = false)
    {
        if (index is not StructureIndexReference referenceIndex)
        {
            return null;
        }

        string reference = referenceIndex.Reference.Name;
        PacketStructure? structure;
        if (reference.StartsWith('@'))
        {
            structure = GetSection(reference[1..]);
        }
        else
        {
            structure = GetField(reference);
        }

        if (structure is PacketContainerSection container)
        {
            if (!isEndReference)
            {
                structure = container.GetFields(false).FirstOrDefault();
            }
            else
            {
                structure = container.GetFields(false).LastOrDefault();
            }
        }

        if (structure is null)
        {
            throw new InvalidOperationException();
        }

        return new StructureIndexRelative(structure);
    }

    /// <summary>
    /// A non-reference length is simplified if it is a value, and otherwise gives null so the
    /// caller keeps it unchanged. A reference becomes a relative length on the named field.
    /// </summary>
    private StructureLengthValue? RealizeStructureLength(StructureLength length, PacketStructure? structure)
    {
        if (length is not StructureLengthReference lengthReference)
        {
            return (length as StructureLengthValue)?.Simplify();
        }

        var field = GetField((string)lengthReference.Reference);
        if (field is null)
        {
            throw new InvalidOperationException();
        }


        StructureIndex start = RealizeStructureIndex(lengthReference.Start, false) ?? lengthReference.Start;
        StructureIndex end = RealizeStructureIndex(lengthReference.End, true) ?? lengthReference.End;

        // These casts require both ends to end up relative. A name reference always does after
        // realization, while an absolute index fails the cast.
        var startStructure = ((StructureIndexRelative)start).Structure;
        var endStructure = ((StructureIndexRelative)end).Structure;
        var startIndex = _packetStructures.IndexOf(startStructure);
        var endIndex = _packetStructures.IndexOf(endStructure);

        // The constant is the negated total Size of the flat structures inside the range. For
        // example, fields of sizes 2, 1 and 4 give -7.
        StructureExpression expr = new StructureExpression(Enumerable.Empty<PacketStructure>(), Enumerable.Empty<PacketStructure>(),
            - _packetStructures.Skip(startIndex).Take(endIndex - startIndex + 1).Sum(x => x.Size));

        return new StructureLengthRelative(
            field,
            start,
            end
        )
        { Expression = expr};
    }

    /// <summary>
    /// Swaps every checksum validator whose start or end is a name reference for a copy with direct
    /// structure references. GenerateChecksumOrderList accepts only relative indexes.
    /// </summary>
    private void FinalizePacketValidators()
    {
        var toBeChanged = new List<(int Index, PacketValidator Value)>();

        foreach ((PacketValidator value, int Index) in _packetValidators.WithIndex())
        {
            switch (value)
            {
                case PacketValidatorChecksum checksumValidator:
                    {
                        StructureIndexRelative? start = RealizeStructureIndex(checksumValidator.Start);
                        StructureIndexRelative? end = RealizeStructureIndex(checksumValidator.End, true);

                        // A copy is made when either end was resolved. The other end keeps its
                        // original index.
                        if (start is not null || end is not null)
                        {
                            toBeChanged.Add((
                                Index,
                                new PacketValidatorChecksum(
                                    value.Name,
                                    checksumValidator.ChecksumSerializer,
                                    checksumValidator.Algorithm,
                                    start ?? checksumValidator.Start,
                                    end ?? checksumValidator.End
                                )
                            ));
                        }

                        break;
                    }

                case PacketValidatorSync:
                    break;
            }
        }

        // Replacements are applied after the loop because changing the list while it is enumerated
        // would throw. Each replacement is written at the same position, which keeps the
        // registration order.
        foreach ((int index, var value) in toBeChanged)
        {
            _packetValidators.RemoveAt(index);
            _packetValidators.Insert(index, value);
        }
    }
    /// <summary>
    /// Returns a replacement section, or null when nothing changed, so that the caller keeps the
    /// original. Payload sections get their realized length. Containers may hold at most one
    /// indefinite field and get a concrete length or a sized indefinite field when their length
    /// type allows it.
    /// </summary>
    private PacketSection? FinalizeSection(PacketSection section)
    {
        ArgumentNullException.ThrowIfNull(section);

        if (section is PacketPayloadSection payloadSection)
        {
            ArgumentNullException.ThrowIfNull(payloadSection.Length);

            var length = RealizeStructureLength(payloadSection.Length, payloadSection);

            // A realized value always produces a clone. A length that is not a value leaves the
            // payload unchanged.
            return length is not null ? payloadSection.Clone(length) : null;
        }

        var containerSection = (PacketContainerSection)section;

        // The single-indefinite-field rule also keeps the SingleOrDefault calls below from
        // throwing.
        if (containerSection.GetFields(false).HaveMultipleItems(@field => @field.IsIndefiniteLength))
        {
            throw new InvalidOperationException();
        }

        var sectionLength = RealizeStructureLength(section.Length, section) ?? section.Length;
        var isChanged = section.Length != sectionLength;
        var fields = containerSection.GetFields(false).ToList();

        switch (sectionLength)
        {
            // An indefinite section with no indefinite field gets the sum of its fixed field
            // sizes, so fields of 1, 2 and 4 give a length of 7. With one indefinite field, the
            // section stays indefinite.
            case StructureLengthIndefinite:
                if (!containerSection.GetFields(false).Any(@field => @field.IsIndefiniteLength))
                {
                    if (containerSection.GetFields(false).Any(@field => !@field.IsFixedLength))
                    {
                        throw new NotImplementedException();
                    }

                    sectionLength = (StructureLength)containerSection.GetFields(false).Sum(@field => @field.Size);
                    isChanged = true;
                }
                break;

            // A relative length is kept when one indefinite field can absorb it. Otherwise it is
            // replaced by the fixed total, because the fields alone define the size.
            case StructureLengthRelative:
                if (containerSection.GetFields(false).SingleOrDefault(@field => @field.IsIndefiniteLength) is PacketDataField indefiniteField)
                {
                    if (containerSection.GetFields(false).Where(@field => !@field.IsIndefiniteLength).Any(@field => !@field.IsFixedLength))
                    {
                        throw new NotImplementedException();
                    }
                }
                else
                {
                    if (containerSection.GetFields(false).Any(@field => !@field.IsFixedLength))
                    {
                        throw new NotImplementedException();
                    }

                    sectionLength = (StructureLength)containerSection.GetFields(false).Sum(@field => @field.Size);
                    isChanged = true;
                }
                break;

            // The space left after the fixed fields must be positive and a whole number of
            // elements. For example, a 20-byte section with 8 fixed bytes and a 4-byte element
            // type gives 12 / 4 = 3 elements, while an 18-byte section would leave 10 bytes and
            // throw.
            case StructureLengthAbsolute absoluteLength:
                if (containerSection.GetFields(false).SingleOrDefault(@field => @field.IsIndefiniteLength) is PacketDataField variableLengthField)
                {
                    var fieldsWithConstantLength = containerSection.GetFields(false).Where(@field => !@field.IsIndefiniteLength);
                    if (!sectionLength.IsConstant || fieldsWithConstantLength.Any(@field => !@field.IsFixedLength))
                    {
                        throw new NotImplementedException();
                    }

                    int fieldsByteLength = fieldsWithConstantLength.Sum(@field => @field.Size);
                    int sectionByteLength = (int)sectionLength;

                    if (fieldsByteLength >= sectionByteLength)
                    {
                        throw new PacketDefinitionValidatorException($"There is no space for variable-length field \"{variableLengthField.Name}\" in the section \"{section.Name}\".");
                    }

                    DataType fieldType = variableLengthField.Type;
                    int variableLengthFieldByteLength = sectionByteLength - fieldsByteLength;

                    if (variableLengthFieldByteLength % fieldType.Size != 0)
                    {
                        throw new PacketDefinitionValidatorException($"{variableLengthFieldByteLength}-bytes space allocated in \"{section.Name}\" section is not suitable for the variable-length field \"{variableLengthField.Name}\" with a size of {fieldType.Size} bytes.");
                    }

                    var newLength = new StructureLengthAbsolute(variableLengthFieldByteLength / fieldType.Size);

                    // Swaps within the list copy; the section gets the new fields only through
                    // the clone below.
                    fields.Swap(variableLengthField, variableLengthField.Clone(newLength));
                    isChanged = true;
                }
                else
                {
                    // With no indefinite field, the constant section length must equal the sum of
                    // its fixed fields exactly.
                    if (!sectionLength.IsConstant || containerSection.GetFields(false).Any(@field => !@field.IsFixedLength))
                    {
                        throw new NotImplementedException();
                    }

                    if (containerSection.GetFields(false).Sum(@field => @field.Size) != (int)absoluteLength)
                    {
                        throw new InvalidOperationException();
                    }
                }
                break;
        }

        // The clone receives the list copy, which may hold the resized indefinite field.
        return isChanged ? containerSection.Clone(sectionLength, fields) : null;
    }

    /// <summary>
    /// Lazily yields container fields in section order, with bit fields only when asked. Every
    /// non-container section is yielded as a single entry.
    /// </summary>
    public IEnumerable<PacketStructure> GetStructuresFlat(bool includeBitFields = false)
    {
        foreach (PacketSection section in _packetSections)
        {
            if (section is PacketContainerSection containerSection)
            {
                foreach (PacketField field in containerSection.GetFields(includeBitFields))
                {
                    yield return field;
                }
            }
            else
            {
                yield return section;
            }
        }
    }

    /// <summary>
    /// Bit fields map to the data field that holds them, and containers map to their first field.
    /// The result is therefore a position in the flat sequence without bit fields.
    /// </summary>
    public int GetStructureIndex(PacketStructure structure)
    {
        if (structure is PacketBitField bitField)
        {
            structure = bitField.DataField;
        }

        if (structure is PacketContainerSection section)
        {
            structure = section.GetFirstField() ?? throw new ArgumentException("No index can be found for an empty container section.");
        }

        return GetStructuresFlat().IndexOf(structure);
    }

    /// <summary>
    /// The order matters. References are resolved before checksums are ordered, and the start/end
    /// payload length is set before sections are finalized so that it gets realized with them.
    /// Per-section lengths are fixed before the packet-level split, and the dependency check and
    /// checksum ordering run on the final sections.
    /// </summary>
    public PacketFormat CreatePacketFormat()
    {
        FinalizePacketValidators();

        // Automatically compresses length:
        StructureLength length = RealizeStructureLength(Parameters.Length, null) ?? Parameters.Length;

        var toBeChanged = new List<(int Index, PacketSection Section)>();

        RealizeStartEndsReferences();
        foreach ((var packetSection, int index) in _packetSections.WithIndex())
        {
            PacketSection? finalSection = FinalizeSection(packetSection);

            if (finalSection is not null)
            {
                toBeChanged.Add((index, finalSection));
            }
        }
        // Replacements are applied after the loop so that the enumerated list is not modified
        // while it is being read.
        foreach ((int index, PacketSection section) in toBeChanged)
        {
            _packetSections.RemoveAt(index);
            _packetSections.Insert(index, section);
        }
        toBeChanged.Clear();


        if (_packetSections.HaveMultipleItems(section => section.IsIndefiniteLength))
        {
            throw new PacketDefinitionValidatorException("There are multiple sections whose lengths are indefinite.");
        }

        // An indefinite packet takes its length from the sum of its sections, so every section
        // must already be fixed.
        if (length is StructureLengthIndefinite)
        {
            if (_packetSections.Any(section => section.IsIndefiniteLength))
            {
                throw new PacketDefinitionValidatorException("Since packet is indefinite, it cannot have a section with indefinite-length.");
            }
            if (_packetSections.Any(field => !field.IsFixedLength))
            {
                throw new NotImplementedException();
            }
            length = _packetSections.Select(section => section.Length).Cast<StructureLengthValue>().Aggregate(StructureLength.Zero, (sum, length) => sum + length);
         }
        else if (length is StructureLengthValue constantLengthValue)
        {
            // A single indefinite section receives whatever the packet length leaves. For example,
            // a 64-byte packet with other sections of 10 and 4 gives 50, and a constant result of
            // zero or less throws. The clone is finalized again so that an indefinite field inside
            // it can be sized.
            if (_packetSections.SingleOrDefault(section => section.IsIndefiniteLength) is PacketSection variableLengthSection)
            {
                StructureLengthValue sectionByteLengths = _packetSections.Where(section => !section.IsIndefiniteLength)
                                                   .Select(section => section.Length)
                                                   .Cast<StructureLengthValue>()
                                                   .Aggregate(StructureLength.Zero, (sum, length) => sum + length);

                StructureLengthValue variableLengthFieldByteLength = constantLengthValue - sectionByteLengths;

                if (variableLengthFieldByteLength.IsConstant && (int)variableLengthFieldByteLength <= 0)
                {
                    throw new PacketDefinitionValidatorException("There is no space for the section \"" + variableLengthSection.Name + "\" in this packet definition.");
                }

                var section = variableLengthSection.Clone(variableLengthFieldByteLength);
                section = FinalizeSection(section) ?? section;

                toBeChanged.Add((_packetSections.IndexOf(variableLengthSection), section));
            }
            else if (constantLengthValue.IsConstant)
            {
                // With no indefinite section and a constant packet length, the section lengths
                // must add up exactly.
                if (_packetSections.Any(section => !section.IsFixedLength))
                {
                    throw new InvalidOperationException("Fixed-length packet consists of variable-length sections.");
                }

                if ((int)constantLengthValue != _packetSections.Sum(section => (int)section.Length))
                {
                    throw new InvalidOperationException("The sum of the length of sections is not equal to the packet length.");
                }
            }
        }

        foreach ((int index,PacketSection section) in toBeChanged)
        {
            _packetSections.RemoveAt(index);
            _packetSections.Insert(index, section);
        }
        toBeChanged.Clear();

        // Maps each structure to its flat position. A relative length may only depend on
        // structures at or before its own position, so a field at 3 that depends on one at 7
        // throws. A related structure missing from the flat sequence makes the dictionary lookup
        // throw.
        var indexedStructures = GetStructuresFlat().Select((structure, index) => (structure, index)).ToDictionary(pair => pair.structure, pair => pair.index);
        foreach ((PacketStructure structure, int index) in indexedStructures.Select(pair => (pair.Key, pair.Value)))
        {
            if (structure.Length is StructureLengthRelative relativeLength)
            {
                int[] referencedStructureIndexes = relativeLength.GetRelatedStructures().Select(structure => indexedStructures[structure]).ToArray();

                if (referencedStructureIndexes.Any(relatedIndex => relatedIndex > index))
                {
                    throw new InvalidOperationException();
                }
            }
        }

        // Reads, updates and reassigns Parameters, so the session also holds the finished packet
        // length.
        var parameters = Parameters;
        parameters.Length = length;
        Parameters = parameters;
        GenerateChecksumOrderList();

        return new PacketFormat(Parameters, _packetSections, _packetLengths, _packetValidators, _packetChecksumOrderList);
    }

    /// <summary>
    /// Runs only when sync validators mark the first and last flat structures. It expects at least
    /// three sections, with containers at positions 0 and 2. It adds the "__PACKETLENGTH__" macro
    /// field to the first section and, if the payload is still indefinite, ties the payload length
    /// to that field over the whole packet.
    /// </summary>
    private void RealizeStartEndsReferences()
    {
        if (!_potentialStartEnd)
        {
            return;
        }

        PacketContainerSection? payloadSize = _packetSections.ElementAt(0) as PacketContainerSection;
        PacketSection? payload = _packetSections.ElementAt(1);
        PacketContainerSection? payloadEnd = _packetSections.ElementAt(2) as PacketContainerSection;

        // These are captured before the macro field is inserted, so the range starts at the first
        // field that was originally declared.
        PacketField? start = payloadSize.GetFields(false).First();
        PacketField? end = payloadEnd.GetFields(false).Last();

        int dataLength = 0;

        // The payload is a section and not a data field, so it is not counted. For example, 12
        // bytes of header and trailer fields give a constant of -12 in the payload expression.
        foreach (PacketStructure item in _packetStructures)
        {
            if (item is PacketDataField) { dataLength += item.Size; }
        }

        PacketDataField packetLengthField = new PacketDataField(
            "__PACKETLENGTH__",
            DataType.UInt64,
            new StructureLengthAbsolute(0),
            false
        );

        // Inserted at flat position 0 and into the first section, so that the relative length
        // below can name it.
        _packetStructures.Insert(0, packetLengthField);
        payloadSize.InsertMacroField(packetLengthField);

        // A payload length declared in the definition or found by FindPayloadLength is kept.
        if (payload.Length is not StructureLengthIndefinite)
        {
            return;
        }

        payload.Length = new StructureLengthRelative(
            payloadSize.GetField("__PACKETLENGTH__"),
            StructureIndex.Parse(start.Name),
            StructureIndex.Parse(end.Name)
        )
        { Expression = new StructureExpression(Array.Empty<PacketStructure>(), Array.Empty<PacketStructure>(), -dataLength) };
    }
    /// <summary>
    /// Matching ignores case. SingleOrDefault throws if two sections share a name and returns null
    /// when none matches.
    /// </summary>
    public PacketSection? GetSection(string name)
    {
        return _packetSections.SingleOrDefault(section => string.Equals(section.Name, name, StringComparison.InvariantCultureIgnoreCase));
    }
    /// <summary>
    /// Searches the fields of every container, including bit fields, without regard to case. A name
    /// used in two containers makes SingleOrDefault throw.
    /// </summary>
    public PacketField? GetField(string name)
    {
        return _packetSections.OfType<PacketContainerSection>().SelectMany(section => section.GetFields(true)).SingleOrDefault(field => string.Equals(field.Name, name, StringComparison.InvariantCultureIgnoreCase));
    }

    public PacketChecksumAlgorithm? GetChecksumAlgorithm(string name)
    {
        return _checksumAlgorithms.SingleOrDefault(algorithm => string.Equals(algorithm.Name, name, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Unlike registration, which rejects duplicates without regard to case, this lookup is ordinal
    /// and case-sensitive.
    /// </summary>
    public PacketValidator? GetValidator(string name)
    {
        return _packetValidators.SingleOrDefault(validator => validator.Name == name);
    }

    private void GenerateChecksumOrderList()
    {
        // Keeping unique variable to verify total checksum vs end count afterwards

        var checksums = _packetValidators.Where(
            validator => validator is PacketValidatorChecksum).Cast<PacketValidatorChecksum>();
        // Counts the passes. Each pass must add at least one checksum on average, or the ordering
        // stops with an error.
        int lastCurrentlyVerified = 0;

        // Repeats passes until every checksum is ordered. A checksum is added once no unordered
        // checksum validator's field lies inside its range. Additions made earlier in a pass
        // unblock later checksums in the same pass.
        while (checksums.Count() > _packetChecksumOrderList.Count)
        {
            lastCurrentlyVerified++;
            foreach (var checksum in checksums)
            {
                if (!_packetChecksumOrderList.Contains(checksum))
                {
                    if (checksum.Start is StructureIndexRelative relativeStart)
                    {
                        if (checksum.End is StructureIndexRelative relativeEnd)
                        {
                            var startIndex = _packetStructures.IndexOf(relativeStart.Structure);
                            var endIndex = _packetStructures.IndexOf(relativeEnd.Structure);
                            var containedValidators = false;
                            // Finds nested checksums by matching flat structure names against
                            // checksum validator names.
                            foreach (PacketStructure packetStructure in _packetStructures.ToList().GetRange(startIndex, endIndex - startIndex + 1))
                            {
                                var validator = _packetValidators.Where(
                                    validator => validator is PacketValidatorChecksum).Cast<
                                    PacketValidatorChecksum>().ToList().Find(validator =>
                                    validator.Name.Equals(packetStructure.Name)
                                );

                                if (validator is not null && !_packetChecksumOrderList.Contains(validator)) { containedValidators = true; }
                            }
                            if (containedValidators)
                            {
                                // This checksum is left for a later pass, after its nested
                                // checksums have been ordered.
                                continue;
                            }
                            else
                            {
                                _packetChecksumOrderList.Add(checksum);
                            }
                        }
                        else
                        {
                            throw new FormatException($"Start/End format is not valid:{checksum.Start}/{checksum.End}");
                        }
                    }
                    else { throw new FormatException($"Start/End format is not valid:{checksum.Start}/{checksum.End}"); }

                }
            }
            // For example, if A covers B's field and B covers only plain data, pass 1 adds B and
            // pass 2 adds A. If A and B cover each other, pass 1 adds neither, so 1 > 0 throws.
            if (lastCurrentlyVerified > _packetChecksumOrderList.Count) { throw new FormatException("Checksum Ordering Failed, Some Checksums include each other, generating circular references"); }
        }
    }

    /// <summary>
    /// Maps a reference name to a flat position: a container gives its first or last field, and a
    /// field gives its own position. For a payload section it uses the section before the payload
    /// instead, with a start giving that section's last field and an end giving its first. The
    /// result is -1 when nothing matches.
    /// </summary>
    private int FindReferenceIndex(string refName, bool isEndReference)
    {
        if (refName.StartsWith('@'))
        {
            var section = GetSection(refName[1..]);

            if (!isEndReference)
            {
                if (section is PacketContainerSection packetSection)
                {
                    return _packetStructures.IndexOf(packetSection.GetFields(false).First());
                }
                else if (section is PacketPayloadSection payloadSection)
                {
                    var payloadIndex = _packetSections.IndexOf(section);
                    // Requires the payload not to be the first section, because otherwise this
                    // index would be -1.
                    var sectionLength = _packetSections[payloadIndex - 1];
                    if (sectionLength is PacketContainerSection payloadSizeSection)
                    {
                        return _packetStructures.IndexOf(payloadSizeSection.GetFields(false).Last());
                    }

                }
            }
            else
            {
                if (section is PacketContainerSection packetSection)
                {
                    return _packetStructures.IndexOf(packetSection.GetFields(false).Last());
                }
                else if (section is PacketPayloadSection payloadSection)
                {
                    var payloadIndex = _packetSections.IndexOf(section);
                    var sectionLength = _packetSections[payloadIndex - 1];
                    if (sectionLength is PacketContainerSection payloadSizeSection)
                    {
                        return _packetStructures.IndexOf(payloadSizeSection.GetFields(false).First());
                    }

                }
            }
        }
        else
        {
            var field = GetField(refName);
            return _packetStructures.IndexOf(field);
        }


        return -1;
    }

    private int FindSectionReferenceIndex(string refName)
    {
        if (refName.StartsWith('@'))
        {
            var section = GetSection(refName[1..]);
            if (section is not null)
            {
                return _packetSections.IndexOf(section);
            }

        }
        else
        {
            var field = GetField(refName);
            if (field is not null)
            {
                return _packetSections.IndexOf(field.Container);
            }
        }

        return -1;
    }

    /// <summary>
    /// Closes the definition stream on the first explicit dispose. Later calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                Stream.Dispose();
            }

            _isDisposed = true;
        }
    }


    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
