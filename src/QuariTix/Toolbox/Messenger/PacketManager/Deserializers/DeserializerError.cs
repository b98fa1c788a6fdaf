namespace QuariTix.Toolbox.Messenger.PacketManager.Deserializers;

/// <summary>Reasons the deserializer does not (yet) hold a parsed frame.</summary>
public enum DeserializerError
{
	/// <summary>Deserializer is in accepted state with a valid frame.</summary>
	None = 0,

	/// <summary>
	/// Frame structure violated protocol invariants (bad SOF, etc.). Consider this
	/// frame corrupted; caller should enter resync.
	/// </summary>
	Corrupted,

	/// <summary>
	/// Parser state reached an impossible configuration. Treat as fatal-ish and
	/// resync.
	/// </summary>
	Invalid,

	/// <summary>Read budget expired before a complete frame arrived.</summary>
	Timeout,

	/// <summary>Underlying I/O read failed.</summary>
	Failed,

	/// <summary>Caller cancelled the read.</summary>
	Cancelled,

	/// <summary>Sync-word mismatch (SOF present but wrong, etc.).</summary>
	Sync,

	/// <summary>Checksum comparison failed.</summary>
	Checksum,

	/// <summary>Length field violated structural limits.</summary>
	Length,

	/// <summary>Length exceeded configured maximum.</summary>
	MaxLength,

	/// <summary>Generic / catch-all error.</summary>
	Unknown,

	/// <summary>
	/// Foreign takes the next implicit value after Unknown. Inserting or reordering members above
	/// it renumbers it and every member after it.
	/// </summary>
	Foreign,
}
