namespace QuariTix.Toolbox;

/// <summary>
/// Enumerates different file formats for files used by Eeproms parameterization.
/// </summary>
public enum FileTypeEnum
{
	/// <summary>
	/// XML file used to configure eeprom parameterization.
	/// </summary>
	XMLFile,

	/// <summary>
	/// Hex file used to import data directly into eeprom object.
	/// </summary>
	BINFile
}
