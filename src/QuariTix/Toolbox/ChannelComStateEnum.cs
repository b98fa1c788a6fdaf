namespace QuariTix.Toolbox;

/// <summary>
/// Enumerates the states of the communication state machine.
/// </summary>
public enum ChannelComStateEnum
{
	/// <summary>
	/// Combo box to be disabled.
	/// </summary>
	Connected,

	/// <summary>
	/// Combo box box, cancel button to be enabled.
	/// </summary>
	Busy,

	/// <summary>
	/// Combo box to be enabled.
	/// </summary>
	Disconnected,
}
