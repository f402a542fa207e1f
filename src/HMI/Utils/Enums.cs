/*
 * Translates the names used in the definition file into ByteOrder, DataFormat, DataType,
 * SignFormat and StringFormat values. Each parser matches the exact, case-sensitive string and
 * falls back to a fixed default instead of failing, so a misspelled or null name silently takes
 * that default.
 */
using HMI.DataHandling;
namespace HMI.Utils
{
	/// <summary>
	/// Defines Enums according to the strings used in the defintion file.
	/// </summary>
	public class Enums
	{
		/// <summary>
		/// The big-endian high-word-first and little-endian low-word-first names describe the plain
		/// layouts, so they map to BigEndian and LittleEndian; anything unrecognised becomes
		/// LittleEndian.
		/// </summary>
		public static ByteOrder ParseByteOrder(string str)
		{
			switch (str)
			{
			case "BigEndian": return ByteOrder.BigEndian;
			case "LittleEndian": return ByteOrder.LittleEndian;
			case "BigEndianLowWordFirst": return ByteOrder.BigEndianLowWordFirst;
			case "BigEndianHighWordFirst": return ByteOrder.BigEndian;
			case "LittleEndianLowWordFirst": return ByteOrder.LittleEndian;
			case "LittleEndianHighWordFirst": return ByteOrder.LittleEndianHighWordFirst;
			}
			return ByteOrder.LittleEndian;
		}
		
		/// <summary>
		/// Only "Bin" and "BCD" are recognised; everything else is treated as Binary.
		/// </summary>
		public static DataFormat ParseDataFormat(string str)
		{
			switch (str)
			{
			case "Bin": return  DataFormat.Binary;
			case "BCD":  return  DataFormat.BCD;
			}
			return DataFormat.Binary;
		}
		
		/// <summary>
		/// Unknown type names fall back to STRING.
		/// </summary>
		public static DataType ParseDataType(string str)
		{
			switch (str)
			{
			case "BOOL": return DataType.BOOL;
			case "Integer": return DataType.Integer;
			case "INT": return DataType.INT;
			case "UINT": return DataType.UINT;
			case "DINT": return DataType.DINT;
			case "UDINT": return DataType.UDINT;
			case "REAL": return DataType.REAL;
			case "STRING": return DataType.STRING;
			}
			return DataType.STRING;
		}
		
		/// <summary>
		/// Unknown sign formats fall back to TwosComplement.
		/// </summary>
		public static SignFormat ParseSignFormat(string str)
		{
			switch (str)
			{
			case "TwosComplement": return SignFormat.TwosComplement;
			case "Unsigned": return SignFormat.Unsigned;
			case "MSB": return SignFormat.MSB;
			}
			return SignFormat.TwosComplement;
		}
		
		/// <summary>
		/// Unknown encodings fall back to ASCII.
		/// </summary>
		public static StringFormat ParseStringFormat(string str)
		{
			switch (str)
			{
			case "ASCII": return StringFormat.ASCII;
			case "UTF8": return StringFormat.UTF8;
			case "UTF16": return StringFormat.UTF16;
			case "Shift_JIS": return StringFormat.Shift_JIS;
			}
			return StringFormat.ASCII;
		}
	}
}
