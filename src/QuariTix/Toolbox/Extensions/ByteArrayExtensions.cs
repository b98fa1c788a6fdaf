/*
 * Byte-array helpers: slicing copies a range into a new array, Combine hands the chunks to
 * ByteUtils, and Clear fills every element with zero.
 */
using System;
using System.Collections.Generic;
using QuariTix.Toolbox.Utilities;

namespace QuariTix.Toolbox.Extensions;

public static class ByteArrayExtensions
{
    public static byte[] GetSlice(this byte[] source, int offset, int size)
    {
        var slice = new byte[size];
        Buffer.BlockCopy(source, offset, slice, 0, size);
        return slice;
    }

    /// <summary>
    /// This overload takes the rest of the array, so a 10-byte source sliced at offset 4 yields 6
    /// bytes.
    /// </summary>
    public static byte[] GetSlice(this byte[] source, int offset) => source.GetSlice(offset, source.Length - offset);

    public static byte[] Combine(this IEnumerable<byte[]> chunks) => ByteUtils.CombineByteArrays(chunks);

    public static void Clear(this byte[] array) => array.Fill(0);

    public static void Fill(this byte[] array, byte value)
    {
        for (long i = 0; i < array.Length; i++)
            array[i] = value;
    }

   
}
