/*
 * Checks DataBuffer, a byte array with a read/write cursor, and the static ByteOrderConverter
 * against hand-written hex for every ByteOrder and value width, then checks the Enums name
 * parsers. Encode methods on the buffer report a refusal by returning false and leave the cursor
 * and bytes as they were. Decode methods throw a plain Exception whose message names the cause,
 * and the converter's encoders return null instead. Hex turns a spaced hex string into the
 * expected bytes, so layouts can be read group by group.
 */
using System;
using HMI.DataHandling;
using HMI.Utils;
using Xunit;

namespace RemoteViewer.Tests
{
    public class DataHandlingTests
    {
        /// <summary>
        /// Spaces only group the digits, so "0102 F9FF" gives 01 02 F9 FF.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return Convert.FromHexString(hex.Replace(" ", ""));
        }

        [Fact]
        public void MessageWrittenFieldByFieldReadsBack()
        {
            var buffer = new DataBuffer(16);
            // Three widths in two orders are written: 0x0102 big endian is 01 02, -7 little endian
            // is F9 FF FF FF, and 2.5 as a big-endian double is 40 04 00 00 00 00 00 00. The
            // cursor therefore ends at 2 + 4 + 8 = 14.
            Assert.True(buffer.EncodeUshort(0x0102, ByteOrder.BigEndian));
            Assert.True(buffer.EncodeInt(-7, ByteOrder.LittleEndian));
            Assert.True(buffer.EncodeDouble(2.5, ByteOrder.BigEndian));
            Assert.Equal(14, buffer.Position);
            Assert.Equal(Hex("0102 F9FFFFFF 4004000000000000"), buffer.Buffer[..14]);

            // Rewind sets the cursor back to 0, so the same bytes are read with the orders they
            // were written in.
            buffer.Rewind();
            Assert.Equal(0x0102, buffer.DecodeUshort(ByteOrder.BigEndian));
            Assert.Equal(-7, buffer.DecodeInt(ByteOrder.LittleEndian));
            Assert.Equal(2.5, buffer.DecodeDouble(ByteOrder.BigEndian));
        }

        /// <summary>
        /// The word-swapped orders work on 16-bit words. LittleEndianHighWordFirst keeps the high
        /// word first but swaps the bytes inside each word, so 11223344 gives 22 11 44 33.
        /// BigEndianLowWordFirst keeps the bytes of each word but puts the low word first, giving
        /// 33 44 11 22. Eight bytes follow the same rule across four words.
        /// </summary>
        [Theory]
        [InlineData(ByteOrder.BigEndian, "11223344", "1122334455667788")]
        [InlineData(ByteOrder.LittleEndian, "44332211", "8877665544332211")]
        [InlineData(ByteOrder.LittleEndianHighWordFirst, "22114433", "2211443366558877")]
        [InlineData(ByteOrder.BigEndianLowWordFirst, "33441122", "7788556633441122")]
        public void FourAndEightByteValuesUseTheOrdersLayout(ByteOrder order, string four, string eight)
        {
            // Twelve bytes hold exactly one 4-byte and one 8-byte value, so the whole buffer can
            // be compared.
            var buffer = new DataBuffer(12);
            Assert.True(buffer.EncodeUint(0x11223344u, order));
            Assert.True(buffer.EncodeUlong(0x1122334455667788ul, order));
            Assert.Equal(Hex(four + eight), buffer.Buffer);
            Assert.Equal(Hex(four), ByteOrderConverter.EncodeUint(0x11223344u, order));
            Assert.Equal(Hex(four), ByteOrderConverter.EncodeInt(0x11223344, order));
            Assert.Equal(Hex(eight), ByteOrderConverter.EncodeUlong(0x1122334455667788ul, order));
            Assert.Equal(Hex(eight), ByteOrderConverter.EncodeLong(0x1122334455667788L, order));
            // The third argument is an offset: the leading 00 is skipped and decoding starts at
            // index 1.
            Assert.Equal(0x11223344u, ByteOrderConverter.DecodeUint(Hex("00" + four), order, 1));
            Assert.Equal(0x11223344, ByteOrderConverter.DecodeInt(Hex(four), order));
            buffer.Rewind();
            Assert.Equal(0x11223344u, buffer.DecodeUint(order));
            Assert.Equal(0x1122334455667788ul, buffer.DecodeUlong(order));

            // The signed and floating types take the same 4- and 8-byte paths.
            var values = new DataBuffer(24);
            // In 24 bytes the int sits at 0, the float at 4, the long at 8 and the double at 16,
            // which is where the slices below are taken.
            Assert.True(values.EncodeInt(-123456789, order));
            Assert.True(values.EncodeFloat(-1.25f, order));
            Assert.True(values.EncodeLong(-1234567890123L, order));
            Assert.True(values.EncodeDouble(Math.PI, order));
            Assert.Equal(ByteOrderConverter.EncodeFloat(-1.25f, order), values.Buffer[4..8]);
            Assert.Equal(ByteOrderConverter.EncodeDouble(Math.PI, order), values.Buffer[16..]);
            values.Rewind();
            Assert.Equal(-123456789, values.DecodeInt(order));
            Assert.Equal(-1.25f, values.DecodeFloat(order));
            Assert.Equal(-1234567890123L, values.DecodeLong(order));
            Assert.Equal(Math.PI, values.DecodeDouble(order));
        }

        [Theory]
        [InlineData(ByteOrder.BigEndian, "FFFE 0102")]
        [InlineData(ByteOrder.LittleEndian, "FEFF 0201")]
        public void TwoByteValuesInPlainOrders(ByteOrder order, string bytes)
        {
            // -2 as a short is FFFE; two-byte values accept only the plain orders.
            var buffer = new DataBuffer(4);
            Assert.True(buffer.EncodeShort(-2, order));
            Assert.True(buffer.EncodeUshort(0x0102, order));
            Assert.Equal(Hex(bytes), buffer.Buffer);
            Assert.Equal(buffer.Buffer[..2], ByteOrderConverter.EncodeShort(-2, order));
            Assert.Equal(buffer.Buffer[2..], ByteOrderConverter.EncodeUshort(0x0102, order));

            buffer.Rewind();
            // The bytes are read back with the opposite signedness: FFFE unsigned is 65534, and
            // 0102 as a short is 258.
            Assert.Equal(65534, buffer.DecodeUshort(order));
            Assert.Equal(258, buffer.DecodeShort(order));
            buffer.Rewind();
            Assert.Equal(-2, buffer.DecodeShort(order));
        }

        [Theory]
        [InlineData(ByteOrder.BigEndianLowWordFirst)]
        [InlineData(ByteOrder.LittleEndianHighWordFirst)]
        public void WordSwappedOrdersAreRefusedForTwoBytes(ByteOrder order)
        {
            // The buffer wraps an array that already has contents, so a refused write would show
            // up as changed bytes.
            var buffer = new DataBuffer(new byte[] { 1, 2, 3, 4 });
            Assert.False(buffer.EncodeShort(1, order));
            Assert.False(buffer.EncodeUshort(1, order));
            Assert.Equal(0, buffer.Position);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer.Buffer);
            Assert.Null(ByteOrderConverter.EncodeShort(1, order));
            Assert.Null(ByteOrderConverter.EncodeUshort(1, order));
            // Assert.Throws matches the exact type, so these decoders throw a plain Exception
            // rather than a subclass, and the message names the order.
            Assert.Contains("Invalid ByteOrder", Assert.Throws<Exception>(() => buffer.DecodeShort(order)).Message);
            Assert.Contains("Invalid ByteOrder", Assert.Throws<Exception>(() => buffer.DecodeUshort(order)).Message);
        }

        [Fact]
        public void UnknownOrderIsRefusedForFourAndEightBytes()
        {
            // 9 is not a defined ByteOrder value, so the 4- and 8-byte paths must refuse it.
            var order = (ByteOrder)9;
            var buffer = new DataBuffer(16);
            Assert.False(buffer.EncodeUint(1, order));
            Assert.False(buffer.EncodeDouble(1, order));
            Assert.Equal(0, buffer.Position);
            Assert.Null(ByteOrderConverter.EncodeInt(1, order));
            Assert.Null(ByteOrderConverter.EncodeLong(1, order));
            Assert.Contains("Invalid ByteOrder", Assert.Throws<Exception>(() => ByteOrderConverter.DecodeUint(new byte[4], order)).Message);
            Assert.Contains("Invalid ByteOrder", Assert.Throws<Exception>(() => buffer.DecodeInt(order)).Message);
            Assert.Contains("Invalid ByteOrder", Assert.Throws<Exception>(() => buffer.DecodeUlong(order)).Message);
        }

        [Fact]
        public void EndOfBufferRefusesWritesAndThrowsOnReads()
        {
            // Seven bytes: no 8-byte value fits; one 4-byte value fits and leaves 3; a short then
            // fits and leaves 1; the last byte keeps its initial 0.
            var buffer = new DataBuffer(7);
            Assert.False(buffer.EncodeLong(1, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeUlong(1, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeDouble(1, ByteOrder.BigEndian));
            Assert.True(buffer.EncodeUint(0xAABBCCDD, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeUint(1, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeInt(1, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeFloat(1, ByteOrder.BigEndian));
            // The refused writes did not move the cursor past the uint.
            Assert.Equal(4, buffer.Position);
            Assert.True(buffer.EncodeShort(1, ByteOrder.BigEndian));
            Assert.False(buffer.EncodeUshort(1, ByteOrder.BigEndian));
            Assert.Equal(Hex("AABBCCDD 0001 00"), buffer.Buffer);

            // Reads over the same seven bytes: 8-byte reads fail at 0, the uint succeeds, and with
            // 3 bytes left every 4-byte read fails without moving the cursor.
            var read = new DataBuffer(Hex("AABBCCDD 0001 00"));
            Action[] eightByte = { () => read.DecodeLong(ByteOrder.BigEndian),
                () => read.DecodeUlong(ByteOrder.BigEndian), () => read.DecodeDouble(ByteOrder.BigEndian) };
            Action[] fourByte = { () => read.DecodeUint(ByteOrder.BigEndian),
                () => read.DecodeInt(ByteOrder.BigEndian), () => read.DecodeFloat(ByteOrder.BigEndian) };
            foreach (Action decode in eightByte)
                Assert.Contains("end of buffer reached", Assert.Throws<Exception>(decode).Message);
            Assert.Equal(0xAABBCCDD, read.DecodeUint(ByteOrder.BigEndian));
            foreach (Action decode in fourByte)
            {
                Assert.Contains("end of buffer reached", Assert.Throws<Exception>(decode).Message);
                Assert.Equal(4, read.Position);
            }
            // The short takes 00 01 and leaves one byte, too few for either 2-byte read.
            Assert.Equal(1, read.DecodeShort(ByteOrder.BigEndian));
            Assert.Contains("end of buffer reached", Assert.Throws<Exception>(() => read.DecodeShort(ByteOrder.BigEndian)).Message);
            Assert.Contains("end of buffer reached", Assert.Throws<Exception>(() => read.DecodeUshort(ByteOrder.BigEndian)).Message);
            // A null array gives the same end-of-buffer message rather than a
            // NullReferenceException.
            Assert.Contains("end of buffer reached", Assert.Throws<Exception>(() => ByteOrderConverter.DecodeInt(null, ByteOrder.BigEndian)).Message);
        }

        [Fact]
        public void CursorMarksClampsAndSkipsShortCopies()
        {
            // Ten bytes, 01 to 0A. Advance(2) and Mark record position 2, and Reset returns there
            // after the ushort read moved the cursor to 4.
            var buffer = new DataBuffer(Hex("0102030405060708090A"));
            buffer.Advance(2);
            buffer.Mark();
            Assert.Equal(0x0304, buffer.DecodeUshort(ByteOrder.BigEndian));
            buffer.Reset();
            Assert.Equal(2, buffer.Position);
            var copy = new byte[4];
            // Only 8 bytes remain from position 2, so a 9-byte copy does nothing: copy stays
            // zeroed, the cursor stays at 2, and GetBytes(9) gives null.
            buffer.CopyBytes(9, copy, 0);
            Assert.Equal(new byte[4], copy);
            Assert.Equal(2, buffer.Position);
            Assert.Null(buffer.GetBytes(9));
            // Three bytes from position 2 (03 04 05) land in copy from index 1 onward.
            buffer.CopyBytes(3, copy, 1);
            Assert.Equal(new byte[] { 0, 3, 4, 5 }, copy);
            Assert.False(buffer.IsFull());
            // Advance stops at the buffer length, 10, instead of going past it; at that point
            // IsFull is true and no bytes remain.
            buffer.Advance(50);
            Assert.Equal(10, buffer.Position);
            Assert.True(buffer.IsFull());
            Assert.Equal(0, buffer.RemainingBytes);
            // Unlike the Encode methods, SetByte at the end does not return false but throws
            // IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => buffer.SetByte(1));
            // ExternalReadComplete zeroes both the cursor and the end position, while Clear zeroes
            // the contents.
            buffer.ExternalReadComplete();
            Assert.Equal(0, buffer.Position);
            Assert.Equal(0, buffer.EndPosition);
            buffer.Clear();
            Assert.Equal(new byte[10], buffer.Buffer);
        }

        [Fact]
        public void UnixTimestampCountsSecondsFrom1970AndZeroIsUnset()
        {
            var buffer = new DataBuffer(8);
            // One day after the epoch is 86400 seconds, which is 0x00015180 written as four
            // big-endian bytes.
            Assert.True(buffer.EncodeUnixTimestamp(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), ByteOrder.BigEndian));
            Assert.Equal(Hex("00015180"), buffer.Buffer[..4]);
            buffer.Rewind();
            // DateTime equality ignores Kind, so the Utc value that was written compares equal to
            // this unspecified one.
            Assert.Equal(new DateTime(1970, 1, 2), buffer.DecodeUnixTimestamp(ByteOrder.BigEndian));
            // The next four bytes are still zero, and a zero timestamp decodes to
            // default(DateTime), not to the epoch.
            Assert.Equal(default(DateTime), buffer.DecodeUnixTimestamp(ByteOrder.BigEndian));
        }

        /// <summary>
        /// Names are matched case-sensitively. The HighWordFirst form of big endian and the
        /// LowWordFirst form of little endian map to the plain orders, while a lower-case name or
        /// null falls back to LittleEndian.
        /// </summary>
        [Theory]
        [InlineData("BigEndian", ByteOrder.BigEndian)]
        [InlineData("LittleEndian", ByteOrder.LittleEndian)]
        [InlineData("BigEndianLowWordFirst", ByteOrder.BigEndianLowWordFirst)]
        [InlineData("BigEndianHighWordFirst", ByteOrder.BigEndian)]
        [InlineData("LittleEndianLowWordFirst", ByteOrder.LittleEndian)]
        [InlineData("LittleEndianHighWordFirst", ByteOrder.LittleEndianHighWordFirst)]
        [InlineData("bigendian", ByteOrder.LittleEndian)]
        [InlineData(null, ByteOrder.LittleEndian)]
        public void ParseByteOrderKnowsTheDefinitionNames(string name, ByteOrder expected)
        {
            Assert.Equal(expected, Enums.ParseByteOrder(name));
        }

        [Fact]
        public void OtherEnumParsersKnowTheirNamesAndFallBack()
        {
            // For these three enums, every value's own name parses back to that value.
            foreach (DataType t in Enum.GetValues<DataType>())
                Assert.Equal(t, Enums.ParseDataType(t.ToString()));
            foreach (SignFormat s in Enum.GetValues<SignFormat>())
                Assert.Equal(s, Enums.ParseSignFormat(s.ToString()));
            foreach (StringFormat s in Enum.GetValues<StringFormat>())
                Assert.Equal(s, Enums.ParseStringFormat(s.ToString()));
            // DataFormat is matched on the short names BCD and Bin.
            Assert.Equal(DataFormat.BCD, Enums.ParseDataFormat("BCD"));
            Assert.Equal(DataFormat.Binary, Enums.ParseDataFormat("Bin"));

            // The fallbacks: an unknown DataType name gives STRING, "Signed" gives TwosComplement,
            // and null gives ASCII. Lower-case "bcd" gives Binary, so this parser is
            // case-sensitive too.
            Assert.Equal(DataType.STRING, Enums.ParseDataType("int"));
            Assert.Equal(SignFormat.TwosComplement, Enums.ParseSignFormat("Signed"));
            Assert.Equal(StringFormat.ASCII, Enums.ParseStringFormat(null));
            Assert.Equal(DataFormat.Binary, Enums.ParseDataFormat("bcd"));
        }
    }
}
