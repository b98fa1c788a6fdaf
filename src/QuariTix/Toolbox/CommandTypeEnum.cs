namespace QuariTix.Toolbox;

/// <summary>
/// Command type.
/// </summary>
public enum CommandTypeEnum
{
	/// <summary>
	/// Explicit values: renumbering changes the integer each member converts to.
	/// </summary>
	Request = 2,
	Response = 3,
}
