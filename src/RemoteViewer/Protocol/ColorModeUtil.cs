/*
 * Maps the protocol's color mode values to display text, to a ColorMode from a wire integer, and
 * to a byte size per pixel.
 */
namespace RemoteViewer.Protocol
{
	public class ColorModeUtil
	{
		public static string EnumToString(ColorMode mode)
		{
			switch(mode)
			{
				case ColorMode.GrayScale8Bit:
						return "8-bit: Grayscale";
				case ColorMode.RGB565:
						return "16-bit: RGB (5-6-5)";
				case ColorMode.RGB888:
						return "24-bit: RGB";
                case ColorMode.JPEG:
                        return "JPEG";
				default:
						return "Unknown";
			}
		}

		/// <summary>
		/// Any unrecognized integer, including 0, falls back to GrayScale8Bit instead of failing.
		/// </summary>
		public static ColorMode ColorModeFromInt(int intMode)
		{
            switch(intMode)
            {
                case 0x01:
                    return ColorMode.GrayScale8Bit;
                case 0x02:
                    return ColorMode.RGB565;
                case 0x03:
                    return ColorMode.RGB888;
                case 0x04:
                    return ColorMode.JPEG;
                default:
                    return ColorMode.GrayScale8Bit;
            }
		}

		/// <summary>
		/// JPEG is counted like RGB888, at 3 bytes. Unknown modes throw ProtocolException, unlike
		/// ColorModeFromInt's silent fallback.
		/// </summary>
		public static int BytesPerPixel(ColorMode mode)
		{
			switch (mode)
			{
				case ColorMode.GrayScale8Bit:
					return 1;
				case ColorMode.RGB565:
					return 2;
				case ColorMode.RGB888:
					return 3;
                case ColorMode.JPEG:
					return 3;
			default:
				throw new ProtocolException(ProtocolError.ProtocolError);
			}
		}
	}
}
