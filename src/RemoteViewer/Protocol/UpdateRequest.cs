using System;
using System.IO;
using HMI.DataHandling;
using HMI.Utils;
using Android;
using Android.Widget;

namespace RemoteViewer.Protocol
{
	/// <summary>
	/// Knows how to handle the Update request and response messages. On Execute() this class will send the 
	/// Update request to the connected server and read the response and decode into Frame Buffer
	/// </summary>
	public class UpdateRequest : RefreshRequest
	{
		// Request/Response protocol level ID values
		protected static ushort UPDATE_REQUEST_ID = 5;
		protected static ushort UPDATE_RESPONSE_ID = 0x0105;

		// Byte lengths
		protected static int UPDATE_REQUEST_LENGTH = 2;
		protected static int UPDATE_RESPONSE_HEADER_LENGTH = 4;

		// Keep track of current byte offset into the current frame buffer
		protected int currByteOffset;

		// Private members used only during compressed screen update decompression
		protected DataBuffer CompressedDataBuffer = null;

		// Define Data Section Types
		protected enum SectionType
		{
			UncompressedImage = 1,
			CompressedImage = 2,
			RawSound = 3,
			UncompressedJpeg = 4
		}

		// Define compressed data code types
		protected enum CompressionType
		{
			RawPixels = 0,
			RepeatLastPixel = 1,
			CopyPixelsFromPreviousLine = 2,
			CopyPixelsFromPreviousImage = 3
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public UpdateRequest() 
		{
			Buffer = new DataBuffer(UPDATE_RESPONSE_HEADER_LENGTH + 10);
			CompressedDataBuffer = null;
		}

		/// <summary>
		/// Executes the update request and ready the response. This method checks for the first 4 bytes of the Update 
		/// response. After the update response header, it will decode <num_sections> data sections returned from the
		/// server and redraw screen.
		/// </summary>
		/// <param name="stream"></param>
		public override void Execute(ProtocolStream stream)
		{
			Stream = stream;

			// Do one-time setup stuff
			if (CompressedDataBuffer == null)
			{
				// Compute byte values
				NumBytesPerPixel = ColorModeUtil.BytesPerPixel(ColorMode);
				NumBytesPerScanline = ScreenWidth * NumBytesPerPixel;
				NumBytesPerFrame = ScreenHeight * NumBytesPerScanline;

				// Create buffer big enough to hold a complete, uncompressed frame of data
				CompressedDataBuffer = new DataBuffer(NumBytesPerFrame);
			}

			// Write Update request
			Buffer.Clear();
			Buffer.EncodeUshort(UPDATE_REQUEST_ID, ByteOrder);
			Stream.WriteBytes(Buffer);

			// Read the response message header
			Buffer.Reset();
			Stream.ReadBytes(Buffer, UPDATE_RESPONSE_HEADER_LENGTH, 0);
			ushort responseId = Buffer.DecodeUshort(ByteOrder);
			if (responseId != UPDATE_RESPONSE_ID)
			{
				if (responseId == 264)
				{
					throw new ProtocolException(ProtocolError.DisabledByUser);
				}
				else
				{
					throw new ProtocolException(ProtocolError.ProtocolError);
				}
			}

			// Process num sections in the response message
			currByteOffset = 0;
			uint numSections = Buffer.DecodeUshort(ByteOrder);

			while (numSections != 0)
			{
				DecodeDataSection();
				numSections--;
			}
		}

		/// <summary>
		/// called to handle each individual response packet that is received
		/// </summary>
		protected void DecodeDataSection()
		{
			// Identify type of section
			Buffer.Reset();
			Stream.ReadBytes(Buffer, 4, 0);

			SectionType sectionType = (SectionType)Buffer.DecodeUint(ByteOrder);
			switch (sectionType)
			{
				case SectionType.UncompressedImage:

					DecodeUncompressedImage();
					break;

				case SectionType.CompressedImage:

					DecodeCompressedImage();
					break;

				case SectionType.RawSound:

					break;

				case SectionType.UncompressedJpeg:

					DecodeUncompressedJpeg();
					break;

				default:
					throw new ProtocolException(ProtocolError.ProtocolError);
			}
		}

		/// <summary>
		/// The uncompressed section of response packet will have all the bytes required to redraw of that data section of screen
		/// </summary>
		protected void DecodeUncompressedImage()
		{
			// Read remaining length
			Buffer.Reset();
			Stream.ReadBytes(Buffer, 4, 0);
			uint remainingLength = Buffer.DecodeUint(ByteOrder);
			if (remainingLength > (uint)NumBytesPerFrame)
			{
				throw new ProtocolException(ProtocolError.ProtocolError);
			}

			// Read raw screen bytes into the local buffer

			CompressedDataBuffer.Clear();
			Stream.ReadBytes(CompressedDataBuffer, (int)remainingLength, 0);

			// Copy the section's pixels into the frame
			DecodeRawPixels((int)remainingLength / NumBytesPerPixel);
		}

		/// <summary>
		/// The jpeg image is decompressed natively to save performance
		/// </summary>
		private void DecodeUncompressedJpeg()
		{
			// Read remaining length
			Buffer.Reset();
			Stream.ReadBytes(Buffer, 4, 0);
			uint length = Buffer.DecodeUint(ByteOrder);
			if ((ulong)length + 4 > (ulong)NumBytesPerFrame || (ulong)length + 4 > (ulong)FrameData.Length)
			{
				throw new ProtocolException(ProtocolError.ProtocolError);
			}

			// Read raw screen bytes and copy to a local buffer
			CompressedDataBuffer.Clear();
			CompressedDataBuffer.EncodeUint(length, ByteOrder.LittleEndian);
			Stream.ReadBytes(CompressedDataBuffer, (int)length, 4);

			CompressedDataBuffer.Reset();
			CompressedDataBuffer.CopyBytes((int)length + 4, FrameData, 0);
		}

		/// <summary>
		/// The compressed section of response will contain only couple instructions for each packet to re compose the 
		/// screen.
		/// </summary>
		protected void DecodeCompressedImage()
		{
			// Read remaining length
			Buffer.Reset();
			Stream.ReadBytes(Buffer, 4, 0);
			uint remainingLength = Buffer.DecodeUint(ByteOrder);
			if (remainingLength > (uint)NumBytesPerFrame)
			{
				throw new ProtocolException(ProtocolError.ProtocolError);
			}

			// Read raw screen bytes and copy to local CompressedDataBuffer
			CompressedDataBuffer.Clear();
			Stream.ReadBytes(CompressedDataBuffer, (int)remainingLength, 0);

			// See what compression commands we have
			var count = 0;
			UInt16 code = CompressedDataBuffer.DecodeUshort(ByteOrder);
			while (code != 0)
			{
				// Get type & num pixel fields from the data
				int numPixels = (code >> 2);
				count += numPixels;

				CompressionType type = (CompressionType)(code & 0x03);
				switch (type)
				{
					case CompressionType.RawPixels:
						DecodeRawPixels(numPixels);
						break;

					case CompressionType.RepeatLastPixel:
						DecodeRepeatLastPixel(numPixels);
						break;

					case CompressionType.CopyPixelsFromPreviousLine:
						DecodeCopyPixelsFromPreviousLine(numPixels);
						break;

					case CompressionType.CopyPixelsFromPreviousImage:
						DecodeCopyPixelsFromPreviousImage(numPixels);
						break;
				}

				code = CompressedDataBuffer.DecodeUshort(ByteOrder);
			}
		}

		/// <summary>
		/// Raw pixels updates screen pixels with to new data while there is no match with old data
		/// </summary>
		/// <param name="numPixels"></param>
		protected void DecodeRawPixels(int numPixels)
		{
			int numBytes = numPixels * NumBytesPerPixel;
			if (numBytes < 0 || currByteOffset < 0 || currByteOffset > FrameData.Length - numBytes)
			{
				throw new ProtocolException(ProtocolError.ProtocolError);
			}
			CompressedDataBuffer.CopyBytes(numBytes, FrameData, currByteOffset);
			currByteOffset += numBytes;
		}

		/// <summary>
		/// Repeat last pixel repeats the last written pixel N times
		/// </summary>
		/// <param name="numPixels"></param>
		protected void DecodeRepeatLastPixel(int numPixels)
		{
			if (currByteOffset == 0)
			{
				// No previous pixel, assume black
				ZeroPixels(numPixels);
			}
			else
			{
				// Copy the last pixel N times
				int offset = currByteOffset - NumBytesPerPixel;
				CopyPixels(FrameData, currByteOffset, FrameData, offset, numPixels);
			}
		}

		/// <summary>
		/// Copy from previous line copies the pixels from the previous scanline to the current buffer location N times
		/// </summary>
		/// <param name="numPixels"></param>
		protected void DecodeCopyPixelsFromPreviousLine(int numPixels)
		{
			// Check if we are on the first scanline. If yes, set to black
			if (currByteOffset < NumBytesPerScanline)
			{
				int blackPixels = (NumBytesPerScanline - currByteOffset) / NumBytesPerPixel;
				blackPixels = Math.Min(blackPixels, numPixels);

				// Set pixels to zero
				ZeroPixels(blackPixels);

				// Copy remaining pixels, if any
				numPixels -= blackPixels;
				if (numPixels == 0)
				{
					return;
				}
			}

			// Copy the pixel data
			int offset = (currByteOffset - NumBytesPerScanline);
			CopyPixels(FrameData, currByteOffset, FrameData, offset, numPixels);
		}

		/// <summary>
		/// not currently used by server, however this will increment the image by the required number of bytes, 
		/// historically this is the condition where it is required to convert to previous image.
		/// </summary>
		/// <param name="numPixels"></param>
		protected void DecodeCopyPixelsFromPreviousImage(int numPixels)
		{
			currByteOffset += (numPixels * NumBytesPerPixel);
		}

		/// <summary>
		/// helper function for copying the required number of pixels within the frame buffer
		/// </summary>
		/// <param name="destData"></param>
		/// <param name="destOffset"></param>
		/// <param name="srcData"></param>
		/// <param name="srcOffset"></param>
		/// <param name="numPixels"></param>
		protected void CopyPixels(byte[] destData, int destOffset, byte[] srcData, int srcOffset, int numPixels)
		{
			try
			{
				for (int i = 0; i < numPixels * NumBytesPerPixel; ++i)
				{
					destData[destOffset] = srcData[srcOffset];
					destOffset++;
					srcOffset++;
				}

				currByteOffset += (numPixels * NumBytesPerPixel);
			}
			catch (IndexOutOfRangeException)
			{
				Trace.Debug("Array index out of range");
			}
		}

		/// <summary>
		/// helper function to clear the given number of pixels at the current position
		/// </summary>
		/// <param name="numPixels"></param>
		protected void ZeroPixels(int numPixels)
		{
			try
			{
				Array.Clear(FrameData, currByteOffset, numPixels * NumBytesPerPixel);
				currByteOffset += (numPixels * NumBytesPerPixel);
			}
			catch (IndexOutOfRangeException)
			{
				Trace.Debug("ZeroPixels: Array index out of range");
			}
	   }
	}
}
