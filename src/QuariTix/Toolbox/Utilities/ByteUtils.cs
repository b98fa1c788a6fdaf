using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuariTix.Toolbox.Utilities;

#nullable enable
public static class ByteUtils
{
    public static byte[] CombineByteArrays(IEnumerable<byte[]> arrays)
    {
        var result = new byte[arrays.Sum(arr => arr.Length)];
        var offset = 0;

        foreach (var array in arrays)
        {
            Buffer.BlockCopy(array, 0, result, offset, array.Length);
            offset += array.Length;
        }

        return result;
    }

    public static byte[] ToByteArray(object value)
    {
        var byteSizeOfStructure = Marshal.SizeOf(value.GetType());
        var payload = new byte[byteSizeOfStructure];
        var ptr = Marshal.AllocHGlobal(byteSizeOfStructure);

        try
        {
            Marshal.StructureToPtr(value, ptr, false);
            Marshal.Copy(ptr, payload, 0, byteSizeOfStructure);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }

        return payload;
    }

    /// <summary>
    /// Reads object from bytes, offset must point to buffer where first element belongs to expected object, not to y'know.. header or somehting like that.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    public static object? ConvertFromBytes(Type type, byte[] buffer, int offset = 0) => FromByteArray(type, buffer, offset);

    // Only the value's own bytes from offset are reversed; a collection runs to the buffer's end.
    public static object? ConvertFromBigEndianBytes(Type type, byte[] buffer, int offset = 0) => FromByteArray(type, buffer.Skip(offset).Take(type.IsGenericType ? buffer.Length : SizeOf(type)).Reverse().ToArray());

    // The size of one value in bytes; a char takes two, as BitConverter reads it, not its marshalled one.
    internal static int SizeOf(Type type) => type == typeof(char) ? sizeof(char) : Marshal.SizeOf(type);

    private static object? FromByteArray(Type type, byte[] buffer, int offset = 0)
    {
        object? payload = null;
        var isArray = type.GetInterface(typeof(IEnumerable).FullName!) != null;

        if (isArray)
        {
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(ICollection<>))
            {
                // Something like T[]
                throw new InvalidOperationException("Olmadi gülüm dönmedi sansin!");
            }

            // Map T[] to T
            type = type.GetGenericArguments()[0];
        }


        if (isArray)
        {
            var size = SizeOf(type);
            payload = Array.CreateInstance(type, (buffer.Length - offset) / size);
            for (var i = 0; i < (buffer.Length - offset) / size; i++)
            {
                var part = new byte[size];
                Buffer.BlockCopy(buffer, offset + size * i, part, 0, size);
                var item = FromByteArray(type, part);
                ((Array)payload).SetValue(item, i);
            }
        }
        else
        {
            // Work on the passed data type.
            if (type == typeof(sbyte))
                return (sbyte)buffer[offset];

            if (type == typeof(byte))
                return buffer[offset];

            if (type == typeof(char))
                return BitConverter.ToChar(buffer, offset);

            if (type == typeof(short))
                return (short)((buffer[offset + 1] << 8) |
                            (buffer[offset]));

            if (type == typeof(ushort))
                return (ushort)((buffer[offset + 1] << 8) |
                               (buffer[offset]));

            if (type == typeof(int))
                return (buffer[offset + 3] << 24) |
                       (buffer[offset + 2] << 16) |
                       (buffer[offset + 1] << 8) |
                       (buffer[offset]);

            if (type == typeof(uint))
                return (uint)((buffer[offset + 3] << 24) |
                             (buffer[offset + 2] << 16) |
                             (buffer[offset + 1] << 8) |
                             (buffer[offset]));

            if (type == typeof(long))
                return ((long)buffer[offset + 7] << 56) |
                       ((long)buffer[offset + 6] << 48) |
                       ((long)buffer[offset + 5] << 40) |
                       ((long)buffer[offset + 4] << 32) |
                       ((long)buffer[offset + 3] << 24) |
                       ((long)buffer[offset + 2] << 16) |
                       ((long)buffer[offset + 1] << 8) |
                       ((long)buffer[offset]);

            if (type == typeof(ulong))
                return ((ulong)buffer[offset + 7] << 56) |
                       ((ulong)buffer[offset + 6] << 48) |
                       ((ulong)buffer[offset + 5] << 40) |
                       ((ulong)buffer[offset + 4] << 32) |
                       ((ulong)buffer[offset + 3] << 24) |
                       ((ulong)buffer[offset + 2] << 16) |
                       ((ulong)buffer[offset + 1] << 8) |
                       ((ulong)buffer[offset]);


            if (type == typeof(float))
                return BitConverter.ToSingle(buffer, offset);

            if (type == typeof(double))
                return BitConverter.ToDouble(buffer, offset);

            throw new NotImplementedException("Unsupported data type: " + type);
        }

        return payload;
    }

#if NET8_0_OR_GREATER
    public static ReadOnlyMemory<byte> Flatten(this IEnumerable<ReadOnlyMemory<byte>> source)
    {
        var totalSize = 0;
        foreach (var chunk in source)
            totalSize += chunk.Length;

        var flatten = new byte[totalSize];
        var concatenated = new Memory<byte>(flatten);
        var current = 0;
        foreach (var array in source)
        {
            array.CopyTo(concatenated.Slice(current));
            current += array.Length;
        }

        return new ReadOnlyMemory<byte>(flatten);
    }
#endif

}
