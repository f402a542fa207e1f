/*
 * Converts values between the register byte layouts used by Modbus devices and the host's native
 * layout, so integers and floating-point numbers can be read from and written to raw byte buffers.
 * ReorderBytes does all the reordering: it permutes a 2-, 4- or 8-byte array in place, and every
 * encoder and decoder calls it, so a new ByteOrder value means extending its switches. The two
 * decoders reorder a four-byte copy of the caller's buffer and throw on failure. The encoders
 * reorder the fresh array from BitConverter.GetBytes and return null on failure.
 */
using System;

namespace HMI.DataHandling
{
    /// <summary>
    /// The ByteOrder is used to interpret communication data depending on 
    /// a host manufacturer implementation. Different controller manufacturers
    /// and device connections (Modbus/TCP, Modbus/RTU) might have a different
    /// ByteOrder definition regarding registers.
    /// </summary>
    public static class ByteOrderConverter
    {
        /// <summary>
        /// Rewrites b in place and returns false for an unsupported length or order. Each
        /// permutation it applies is its own inverse, so the same call turns wire bytes into native
        /// ones when decoding and native bytes into wire ones when encoding.
        /// </summary>
        private static bool ReorderBytes(byte[] b, ByteOrder byteOrder)
        {
            bool LittleEndian = BitConverter.IsLittleEndian;
            // Nothing moves when the requested order already matches the host, e.g. LittleEndian
            // on a little-endian machine; the word-ordered variants never take this shortcut.
            if (((byteOrder == ByteOrder.LittleEndian) && LittleEndian)
               || ((byteOrder == ByteOrder.BigEndian) && !LittleEndian))
            {
                // Don't need to modify anything, nothing to be done
                return true;
            }

            byte temp;
            // Two bytes hold a single register, so the only possible change is a swap; the
            // word-ordered variants reach the default and report failure for 16-bit values.
            if (b.Length == 2)
            {
                switch (byteOrder)
                {
                    // Swap the byte order
                    case ByteOrder.BigEndian:
                    case ByteOrder.LittleEndian:
                        temp = b[0];
                        b[0] = b[1];
                        b[1] = temp;
                        return true;
                    default:
                        return false;
                }
            }
            else if (b.Length == 4)
            {
                // Each case loads byte0 as the most significant byte through byte3 as the least,
                // so the write-out below depends only on the host. Example:
                // LittleEndianHighWordFirst wire bytes 34 12 78 56 give byte0..byte3 = 12 34 56
                // 78, i.e. 0x12345678, stored as 78 56 34 12 on a little-endian host.
                byte byte0, byte1, byte2, byte3;
                switch (byteOrder)
                {
                    case ByteOrder.BigEndian:
                        byte0 = b[0];
                        byte1 = b[1];
                        byte2 = b[2];
                        byte3 = b[3];
                        break;
                    case ByteOrder.LittleEndian:
                        byte0 = b[3];
                        byte1 = b[2];
                        byte2 = b[1];
                        byte3 = b[0];
                        break;
                    case ByteOrder.LittleEndianHighWordFirst:
                        byte0 = b[1];
                        byte1 = b[0];
                        byte2 = b[3];
                        byte3 = b[2];
                        break;
                    case ByteOrder.BigEndianLowWordFirst:
                        byte0 = b[2];
                        byte1 = b[3];
                        byte2 = b[0];
                        byte3 = b[1];
                        break;
                    default:
                        return false;
                }
                // Store in native order: least significant byte first on little-endian hosts, most
                // significant first otherwise.
                if (LittleEndian)
                {
                    b[0] = byte3;
                    b[1] = byte2;
                    b[2] = byte1;
                    b[3] = byte0;
                }
                else
                {
                    b[0] = byte0;
                    b[1] = byte1;
                    b[2] = byte2;
                    b[3] = byte3;
                }
                return true;
            }
            else if (b.Length == 8)
            {
                // Same scheme for 64-bit values across four 16-bit registers. The high-word-first
                // variant swaps the bytes inside each register, and the low-word-first variant
                // reverses the register order while keeping each register big-endian.
                byte byte0, byte1, byte2, byte3, byte4, byte5, byte6, byte7;
                switch (byteOrder)
                {
                    case ByteOrder.BigEndian:
                        byte0 = b[0];
                        byte1 = b[1];
                        byte2 = b[2];
                        byte3 = b[3];
                        byte4 = b[4];
                        byte5 = b[5];
                        byte6 = b[6];
                        byte7 = b[7];
                        break;
                    case ByteOrder.LittleEndian:
                        byte0 = b[7];
                        byte1 = b[6];
                        byte2 = b[5];
                        byte3 = b[4];
                        byte4 = b[3];
                        byte5 = b[2];
                        byte6 = b[1];
                        byte7 = b[0];
                        break;
                    case ByteOrder.LittleEndianHighWordFirst:
                        byte0 = b[1];
                        byte1 = b[0];
                        byte2 = b[3];
                        byte3 = b[2];
                        byte4 = b[5];
                        byte5 = b[4];
                        byte6 = b[7];
                        byte7 = b[6];
                        break;
                    case ByteOrder.BigEndianLowWordFirst:
                        byte0 = b[6];
                        byte1 = b[7];
                        byte2 = b[4];
                        byte3 = b[5];
                        byte4 = b[2];
                        byte5 = b[3];
                        byte6 = b[0];
                        byte7 = b[1];
                        break;
                    default:
                        return false;
                }
                if (LittleEndian)
                {
                    b[0] = byte7;
                    b[1] = byte6;
                    b[2] = byte5;
                    b[3] = byte4;
                    b[4] = byte3;
                    b[5] = byte2;
                    b[6] = byte1;
                    b[7] = byte0;
                }
                else
                {
                    b[0] = byte0;
                    b[1] = byte1;
                    b[2] = byte2;
                    b[3] = byte3;
                    b[4] = byte4;
                    b[5] = byte5;
                    b[6] = byte6;
                    b[7] = byte7;
                }
                return true;
            }
            else
            {
                // Any other length, including an empty array, is unsupported; the caller decides
                // whether that throws or yields null.
                return false;
            }
        }

        /// <summary>
        /// Since Registers in Modbus are transfered using 2 Bytes, only for DataType UINT, INT and SINT the Byteorder matters.
        /// </summary>
        /// <param name="data"></param>
        public static void SwapBytes(byte[] data)
        {
            // Swaps every adjacent pair in place, e.g. 01 02 03 04 becomes 02 01 04 03. It ignores
            // ByteOrder and expects an even length, since an odd last byte has no partner at i +
            // 1.
            for (int i = 0; i < data.Length; i+=2)
            {
                byte temp = data[i];
                data[i] = data[i + 1];
                data[i + 1] = temp;
            }
        }

        public static UInt32 DecodeUint(byte[] b, ByteOrder byteOrder, int index = 0)
        {
            // A null buffer is reported with the same end-of-buffer message as running out of
            // data.
            if (b == null)
                throw new Exception("Cannot DecodeUInt: end of buffer reached");

            // Work on a four-byte copy so the caller's buffer is never reordered; Array.Copy
            // throws if fewer than four bytes remain after index.
            byte[] data = new byte[4];
            Array.Copy(b, index, data, 0, 4);
            if (!ReorderBytes(data, byteOrder))
                throw new Exception("Cannot DecodeUInt: Invalid ByteOrder specified");
            // After ReorderBytes the copy is in host order, which is what BitConverter expects.
            return BitConverter.ToUInt32(data, 0);
        }

        public static byte[] EncodeUint(UInt32 value, ByteOrder byteOrder)
        {
            // GetBytes returns a new native-order array, so it can be reordered in place; null
            // signals a ByteOrder that ReorderBytes does not handle.
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static int DecodeInt(byte[] b, ByteOrder byteOrder, int index = 0)
        {
            if (b == null)
                throw new Exception("Cannot DecodeInt: end of buffer reached");

            byte[] data = new byte[4];
            // Mirrors DecodeUint, reading the same four bytes as a signed two's-complement value.
            Array.Copy(b, index, data, 0, 4);
            if (!ReorderBytes(data, byteOrder))
                throw new Exception("Cannot DecodeInt: Invalid ByteOrder specified");
            return BitConverter.ToInt32(data, 0);
        }

        public static byte[] EncodeInt(int value, ByteOrder byteOrder)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeFloat(float value, ByteOrder byteOrder)
        {
            // A float is four bytes, so the register order applies to its IEEE bit pattern exactly
            // as to a 32-bit integer.
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeLong(long value, ByteOrder byteOrder)
        {
            // Eight bytes, handled by the four-register branch of ReorderBytes.
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeUlong(ulong value, ByteOrder byteOrder)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeDouble(double value, ByteOrder byteOrder)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeShort(short value, ByteOrder byteOrder)
        {
            // Two bytes: only BigEndian and LittleEndian succeed, and a word-ordered ByteOrder
            // makes this return null.
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }

        public static byte[] EncodeUshort(ushort value, ByteOrder byteOrder)
        {
            // Same two-byte rules as EncodeShort.
            byte[] b = BitConverter.GetBytes(value);
            if (!ReorderBytes(b, byteOrder))
                return null;
            return b;
        }
    }
}
