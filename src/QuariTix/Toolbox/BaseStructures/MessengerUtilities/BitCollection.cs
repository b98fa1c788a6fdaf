/*
 * Packs named bit fields into one 64-bit word that starts at zero. Values come either by field
 * name from a dictionary or by position from a sequence, each written through WriteBits; MaskBits
 * reads a field back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.BaseStructures.MessengerUtilities
{
    public class BitCollection {
        /// <summary>
        /// Example: value 0xB0, pos 4, mask 0xF0 gives 0xB.
        /// </summary>
        public static ulong MaskBits(ulong value,int pos,ulong mask) => (value & mask) >> pos;
        /// <summary>
        /// Clears the field, then shifts the value into place and masks it, so excess high bits are
        /// dropped: input 0x0F, value 0x13, pos 4, mask 0xF0 gives 0x3F.
        /// </summary>
        public static ulong WriteBits(ulong input,ulong value,int pos,ulong mask) => (input & ~mask) | ((value << pos) & mask);
        public static ulong Serialize(List<BitDef> bitFields,IEnumerable bitValues)
        {
            ulong raw = 0;
            // This branch is tested first because a dictionary is also enumerable.
            if(bitValues is IDictionary bitmap) // values are given as a dictionary <key,value>
            {
                Dictionary<string, BitDef> fieldMap = bitFields
                    .ToDictionary(b => b.Name, b => b);
                foreach(DictionaryEntry entry in bitmap) {
                    string key = entry.Key as string;
                    // Unboxing needs exactly a boxed ulong: a boxed int throws
                    // InvalidCastException, and an unknown name throws KeyNotFoundException.
                    ulong value = (ulong)entry.Value;
                    BitDef field = fieldMap[key];
                    raw = WriteBits(raw, value, field.Offset, field.Mask);
                }
            }
            else // values are given as a sequence of bit values
            {
                int i = 0;
                List<BitDef> listBitFields = bitFields.ToList();
                foreach (object bitValue in bitValues) {
                    // Values map to fields in list order. Fields after the last value stay 0, and
                    // more values than fields throw ArgumentOutOfRangeException.
                    BitDef bits = listBitFields[i++];
                    raw = WriteBits(raw, Convert.ToUInt64(bitValue), bits.Offset, bits.Mask);
                }
            }
            return raw;
        }
    }
}
