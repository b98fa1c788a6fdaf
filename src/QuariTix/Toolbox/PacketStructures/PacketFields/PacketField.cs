/*
 * Base for the fields of a packet. It adds the containing section, a set of attribute flags with
 * one query property per flag, and a way to list the fields of the same container.
 */
using System.Collections.Generic;
using System.Linq;

using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.Utilities;


namespace QuariTix.Toolbox.PacketStructures.PacketFields
{
    public abstract class PacketField : PacketStructure
    {
        public PacketContainerSection? Container { get; private set; }

        public PacketField(
            string name,
            DataType type,
            StructureLength length,
            bool isBigEndian)
            : base(name, type, length, isBigEndian)
        {
        }

        /// <summary>
        /// Starts with no flags set; within this class only SetAttribute and ClearAttribute change
        /// it.
        /// </summary>
        protected StructureAttributes Attributes { get; private set; }

        public bool IsMessageIdentifier => Attributes.HasFlag(StructureAttributes.MessageIdentifier);
        public bool IsTypeIdentifier => Attributes.HasFlag(StructureAttributes.TypeIdentifier);
        public bool IsChannelIdentifier => Attributes.HasFlag(StructureAttributes.ChannelIdentifier);
        /// <summary>
        /// Visible unless Invisible is set. With no attributes set, a field is visible.
        /// </summary>
        public bool IsVisible => !Attributes.HasFlag(StructureAttributes.Invisible);
        public bool IsValidator => Attributes.HasFlag(StructureAttributes.Validator);


        public void SetContainer(
            PacketContainerSection container)
        {
            Container = container;
        }

        /// <summary>
        /// Flags are set with OR and cleared with AND of the complement, so several can change at
        /// once and setting a flag twice has no effect.
        /// </summary>
        public void SetAttribute(
            StructureAttributes attrib)
        {
            Attributes |= attrib;
        }

        public void ClearAttribute(
            StructureAttributes attrib)
        {
            Attributes &= ~attrib;
        }

        public IEnumerable<PacketField> GetSiblings()
        {
            // A field with no container has no siblings; otherwise the container's
            // GetFields(false) result is returned as it is.
            if (Container is null)
                return Enumerable.Empty<PacketField>();

            return Container.GetFields(false);
        }
    }
}
