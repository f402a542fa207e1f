/*
 * Enumerations describe how a value is typed and encoded: its data type, binary or BCD format,
 * byte and word order, string encoding and sign representation.
 */
namespace HMI.DataHandling
{
  public enum DataType
  {
    BOOL,
    Integer,
    INT,
    UINT,
    DINT,
    UDINT,
    REAL,
    STRING
  }

  public enum DataFormat
  {
    Binary,
    BCD
  }

  public enum ByteOrder
  {
    BigEndian = 1,
    LittleEndian = 2,
    BigEndianLowWordFirst = 3,
    /// <summary>
    /// Shares value 1 with BigEndian, so the two names compare equal.
    /// </summary>
    BigEndianHighWordFirst = BigEndian,
    LittleEndianLowWordFirst = LittleEndian,
    LittleEndianHighWordFirst = 4,
  }

  public enum StringFormat
  {
    ASCII,
    UTF8,
    UTF16,
    Shift_JIS
  }

  public enum SignFormat
  {
    TwosComplement,
    MSB,
    Unsigned
  }

}
