namespace QuariTix.Toolbox.Extensions;

/// <summary>Provides extensions for <see cref="Stream"/>.</summary>
public static class StreamExtensions
{
	/// <summary>Copies a specified number of bytes to another <see cref="Stream"/> object.</summary>
	/// <param name="source">An instance of <see cref="Stream"/>.</param>
	/// <param name="destination">Target instance of <see cref="Stream"/>.</param>
	/// <param name="offset">Offset from current position in bytes.</param>
	/// <param name="size">Length of stream data to copy in bytes.</param>
	public static void CopyToPartial(this Stream source, Stream destination, long offset, long size)
	{
		// Seek position at offset.
		source.Seek(offset, SeekOrigin.Begin);
		// Offset is counted from the start of the stream, not the current position, so the source
		// must support seeking.
		source.CopyToPartial(destination, size);
	}

	/// <summary>Copies a specified number of bytes to another <see cref="Stream"/> object.</summary>
	/// <param name="source">An instance of <see cref="Stream"/>.</param>
	/// <param name="destination">Target instance of <see cref="Stream"/>.</param>
	/// <param name="size">Length of stream data to copy in bytes.</param>
	public static void CopyToPartial(this Stream source, Stream destination, long size)
	{
		int read;
		long count = size;

		// Create buffer and limit buffer size to stream size.
		byte[] buffer = new byte[32768];
		// Capped at the buffer length, so the cast to int cannot overflow. For example, a size of
		// 100000 is read as 32768, 32768, 32768, then 1696.
		var upper = (int)Math.Min(buffer.Length, count);

		// The loop stops once size bytes are copied or the source reports end of stream. A short
		// source therefore copies fewer bytes without error, and a size of zero or less copies
		// nothing.
		while (count > 0 && (read = source.Read(buffer, 0, upper)) > 0)
		{
			destination.Write(buffer, 0, read);
			count -= read;

			// Limit buffer size to remaining count.
			upper = (int)Math.Min(buffer.Length, count);
		}
	}
}
