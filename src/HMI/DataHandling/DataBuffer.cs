/*
 * Wraps a fixed byte array with a cursor (position), a high-water mark (endPosition) and a saved
 * mark, so binary messages can be written and read field by field. Every read and write moves the
 * cursor through Advance, which clamps it to the array length and raises endPosition. Encode
 * methods take BitConverter's host-order bytes, permute them into the requested ByteOrder with
 * ReorderBytes, then write them with SetBytes. Decode methods run the same path in reverse:
 * GetBytes, ReorderBytes, then BitConverter. Encoders report failure by returning false, while
 * decoders throw.
 */
using System;

namespace HMI.DataHandling
{
	public class DataBuffer
	{
		private byte[] buffer;

		private int position;

		/// <summary>
		/// Furthest position any read or write has reached. Only Advance raises it, and only Clear
		/// and ExternalReadComplete set it back to 0, so Rewind and Reset leave it unchanged.
		/// </summary>
		private int endPosition;

		/// <summary>
		/// Saved by Mark and restored by Reset.
		/// </summary>
		private int markPosition;

		public int Position
		{
			get
			{
				return this.position;
			}
		}

		public int EndPosition
		{
			get
			{
				return this.endPosition;
			}
		}

		public int RemainingBytes
		{
			get
			{
				// Measured to the end of the array, not to endPosition, so it also counts bytes
				// that were never written.
				return this.buffer.Length - this.position;
			}
		}

		public byte[] Buffer
		{
			get
			{
				// Returns the live array, so changes made through it are seen by this buffer.
				return this.buffer;
			}
		}

		private DateTime UTCBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public DataBuffer(int initialSize)
		{
			this.position = 0;
			this.endPosition = 0;
			this.markPosition = 0;
			this.buffer = new byte[initialSize];
		}

		/// <summary>
		/// Uses the given array itself. endPosition starts at 0 even if the array already holds
		/// data, so IsFull stays false until reads advance over the whole array.
		/// </summary>
		public DataBuffer(byte[] initialBuffer)
		{
			this.position = 0;
			this.endPosition = 0;
			this.markPosition = 0;
			this.buffer = initialBuffer;
		}

		public void Rewind()
		{
			this.position = 0;
		}

		public void Mark()
		{
			this.markPosition = this.position;
		}

		/// <summary>
		/// Sets the mark back to 0, so a second Reset without a new Mark returns the cursor to the
		/// start.
		/// </summary>
		public void Reset()
		{
			this.position = this.markPosition;
			this.markPosition = 0;
		}

		public void Clear()
		{
			this.position = 0;
			this.endPosition = 0;
			this.markPosition = 0;
			Array.Clear(this.buffer, 0, this.buffer.Length);
		}

		/// <summary>
		/// Returns to the mark and forgets the high-water mark, but leaves the bytes in the array
		/// untouched.
		/// </summary>
		public void ExternalReadComplete()
		{
			this.Reset();
			this.endPosition = 0;
		}

		public bool IsFull()
		{
			// Advance clamps the cursor to the array length, so endPosition can reach the length
			// but never exceed it.
			return this.endPosition >= this.buffer.Length;
		}

		/// <summary>
		/// No room check: writing when position equals the array length throws
		/// IndexOutOfRangeException before the cursor moves.
		/// </summary>
		public void SetByte(byte b)
		{
			this.buffer[this.position] = b;
			this.Advance(1);
		}

		/// <summary>
		/// No room check here either; ConstrainedCopy throws if b does not fit. The Encode methods
		/// check RemainingBytes first, so their calls never overrun.
		/// </summary>
		public void SetBytes(byte[] b)
		{
			Array.ConstrainedCopy(b, 0, this.buffer, this.position, b.Length);
			this.Advance(b.Length);
		}

		public byte GetByte()
		{
			byte b = this.buffer[this.position];
			this.Advance(1);
			return b;
		}

		/// <summary>
		/// Returns null without moving the cursor when too few bytes remain. For example, with
		/// length 10 and position 8, GetBytes(4) tests 12 &lt;= 10 and returns null.
		/// </summary>
		public byte[] GetBytes(int count)
		{
			byte[] array = new byte[count];
			if (this.position + count <= this.buffer.Length)
			{
				Array.ConstrainedCopy(this.buffer, this.position, array, 0, count);
				this.Advance(count);
				return array;
			}
			return null;
		}

		/// <summary>
		/// When b cannot be filled from what remains, nothing is copied and the cursor stays put,
		/// with no signal to the caller.
		/// </summary>
		public void CopyBytes(int count, byte[] b, int offset)
		{
			if (this.position + count <= this.buffer.Length)
			{
				Array.ConstrainedCopy(this.buffer, this.position, b, offset, count);
				this.Advance(count);
			}
		}

		/// <summary>
		/// Clamps instead of throwing. With length 10 and position 8, Advance(5) leaves position
		/// and endPosition at 10.
		/// </summary>
		public void Advance(int numBytes)
		{
			if (this.position + numBytes <= this.buffer.Length)
			{
				this.position += numBytes;
			}
			else
			{
				this.position = this.buffer.Length;
			}
			if (this.endPosition < this.position)
			{
				this.endPosition = this.position;
			}
		}

		/// <summary>
		/// Permutes b in place between host order and byteOrder. On a little-endian host every
		/// permutation undoes itself, so encoders and decoders can share this call. It returns true
		/// at once when the requested order matches the host. It returns false for lengths other
		/// than 2, 4 or 8, and for word-swapped orders on 2 bytes.
		/// </summary>
		protected bool ReorderBytes(byte[] b, ByteOrder byteOrder)
		{
			bool hostIsLittleEndian = BitConverter.IsLittleEndian;
			if ((byteOrder == ByteOrder.LittleEndian && hostIsLittleEndian) || (byteOrder == ByteOrder.BigEndian && !hostIsLittleEndian))
			{
				return true;
			}
			if (b.Length == 2)
			{
				switch (byteOrder)
				{
				case ByteOrder.BigEndian:
				case ByteOrder.LittleEndian:
				{
					byte temp = b[0];
					b[0] = b[1];
					b[1] = temp;
					return true;
				}
				default:
					return false;
				}
			}
			if (b.Length == 4)
			{
				byte b0;
				byte b1;
				byte b2;
				byte b3;
				switch (byteOrder)
				{
				case ByteOrder.BigEndian:
					b0 = b[0];
					b1 = b[1];
					b2 = b[2];
					b3 = b[3];
					break;
				case ByteOrder.LittleEndian:
					b0 = b[3];
					b1 = b[2];
					b2 = b[1];
					b3 = b[0];
					break;
				// The host-order copy is first gathered into most-significant-first order. On a
				// little-endian host, the host bytes 44 33 22 11 of 0x11223344 become 22 11 44 33.
				case ByteOrder.LittleEndianHighWordFirst:
					b0 = b[1];
					b1 = b[0];
					b2 = b[3];
					b3 = b[2];
					break;
				case ByteOrder.BigEndianLowWordFirst:
					b0 = b[2];
					b1 = b[3];
					b2 = b[0];
					b3 = b[1];
					break;
				default:
					return false;
				}
				// BitConverter on a little-endian host expects least-significant first, so the
				// gathered bytes are written back reversed.
				if (hostIsLittleEndian)
				{
					b[0] = b3;
					b[1] = b2;
					b[2] = b1;
					b[3] = b0;
				}
				else
				{
					b[0] = b0;
					b[1] = b1;
					b[2] = b2;
					b[3] = b3;
				}
				return true;
			}
			if (b.Length != 8)
			{
				return false;
			}
			byte byte0;
			byte byte1;
			byte byte2;
			byte byte3;
			byte byte4;
			byte byte5;
			byte byte6;
			byte byte7;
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
			// Keeps the two bytes inside each 16-bit word and reverses the order of the four
			// words.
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
			if (hostIsLittleEndian)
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

		/// <summary>
		/// A null from GetBytes leaves the cursor unmoved. A rejected byte order throws only after
		/// the cursor has already moved past the 4 bytes.
		/// </summary>
		public uint DecodeUint(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(4);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeUInt: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeUInt: Invalid ByteOrder specified");
			}
			return BitConverter.ToUInt32(bytes, 0);
		}

		/// <summary>
		/// Room is checked before anything is written, so a false return leaves the buffer and the
		/// cursor unchanged.
		/// </summary>
		public bool EncodeUint(uint value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 4)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		public int DecodeInt(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(4);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeInt: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeInt: Invalid ByteOrder specified");
			}
			return BitConverter.ToInt32(bytes, 0);
		}

		public bool EncodeInt(int value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 4)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		public float DecodeFloat(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(4);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeFloat: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeFloat: Invalid ByteOrder specified");
			}
			return BitConverter.ToSingle(bytes, 0);
		}

		public bool EncodeFloat(float value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 4)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		public long DecodeLong(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(8);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeLong: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeLong: Invalid ByteOrder specified");
			}
			return BitConverter.ToInt64(bytes, 0);
		}

		public bool EncodeLong(long value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 8)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		public ulong DecodeUlong(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(8);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeUlong: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeUlong: Invalid ByteOrder specified");
			}
			return BitConverter.ToUInt64(bytes, 0);
		}

		public bool EncodeUlong(ulong value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 8)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		public double DecodeDouble(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(8);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeDouble: end of buffer reached");
			}
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				throw new Exception("Cannot DecodeDouble: Invalid ByteOrder specified");
			}
			return BitConverter.ToDouble(bytes, 0);
		}

		public bool EncodeDouble(double value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 8)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		/// <summary>
		/// Builds the value from the two bytes directly, so the result does not depend on host
		/// order. Only BigEndian and LittleEndian are accepted. The bytes 01 02 give 258 as
		/// BigEndian and 513 as LittleEndian, and FF FE as BigEndian wrap to -2.
		/// </summary>
		public short DecodeShort(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(2);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeShort: end of buffer reached");
			}
			switch (byteOrder)
			{
			case ByteOrder.BigEndian:
				return (short)(bytes[0] << 8 | bytes[1]);
			case ByteOrder.LittleEndian:
				return (short)(bytes[1] << 8 | bytes[0]);
			default:
				throw new Exception("Cannot DecodeShort: Invalid ByteOrder specified");
			}
		}

		/// <summary>
		/// A word-swapped order makes ReorderBytes reject the 2 bytes, so this returns false
		/// without writing.
		/// </summary>
		public bool EncodeShort(short value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 2)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		/// <summary>
		/// Same assembly as DecodeShort, but the cast to ushort keeps FF FE as 65534.
		/// </summary>
		public ushort DecodeUshort(ByteOrder byteOrder)
		{
			byte[] bytes = this.GetBytes(2);
			if (bytes == null)
			{
				throw new Exception("Cannot DecodeUshort: end of buffer reached");
			}
			switch (byteOrder)
			{
			case ByteOrder.BigEndian:
				return (ushort)(bytes[0] << 8 | bytes[1]);
			case ByteOrder.LittleEndian:
				return (ushort)(bytes[1] << 8 | bytes[0]);
			default:
				throw new Exception("Cannot DecodeUshort: Invalid ByteOrder specified");
			}
		}

		public bool EncodeUshort(ushort value, ByteOrder byteOrder)
		{
			if (this.RemainingBytes < 2)
			{
				return false;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			if (!this.ReorderBytes(bytes, byteOrder))
			{
				return false;
			}
			this.SetBytes(bytes);
			return true;
		}

		/// <summary>
		/// A stored 0 decodes to default(DateTime), not to the 1970 base. Any other value counts
		/// seconds from that base, at 10,000,000 ticks per second, so 86400 adds one day.
		/// </summary>
		public DateTime DecodeUnixTimestamp(ByteOrder byteOrder)
		{
			long seconds = this.DecodeUint(byteOrder);
			if (seconds == 0L)
			{
				return default(DateTime);
			}
			return this.UTCBaseTime.Add(new TimeSpan(seconds * TimeSpan.TicksPerSecond));
		}

		public bool EncodeUnixTimestamp(DateTime value, ByteOrder byteOrder)
		{
			// Fractional seconds are dropped by the cast. Kind is not consulted, so a local-time
			// value is measured from the UTC base as if it were UTC.
			return this.EncodeUint((uint)(value - this.UTCBaseTime).TotalSeconds, byteOrder);
		}
	}
}
