/*
 * Static helpers used across the HMI code. They parse comma-separated text into arrays, name XML
 * nodes, indent text, size data types, format numbers and build server URLs. Others convert
 * angles, check host and port input, and give Android cache and file folder paths.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Linq;

namespace HMI.Utils
{
	using Android.OS;
	using Android.Content;
	using Android.App;

	using HMI.DataHandling;

	public class Util
	{
		public static double[] ParseDoubleArray(string arrayStr)
		{
			// Each piece is parsed with invariant culture, and a piece that fails becomes 0.0, so
			// "1.5,x,2" gives {1.5, 0, 2}.
			string[] pieces = arrayStr.Split(',');
			double[] array = new double[pieces.Length];

			for (int i = 0; i < pieces.Length; i ++) 
			{
				try
				{
					array[i] = double.Parse(pieces[i], NumberFormatInfo.InvariantInfo);
				}
				catch(Exception ) 
				{
					array[i] = 0.0; 
				}
			}
			return array;
		}

		public static float[] ParseFloatArray(string arrayStr)
		{
			string[] pieces = arrayStr.Split(',');
			float[] array = new float[pieces.Length];
			
			for (int i = 0; i < pieces.Length; i++) 
			{
				try                
				{
					array[i] = float.Parse(pieces[i], NumberFormatInfo.InvariantInfo);
				} 
				catch (Exception)
				{
					array[i] = 0.0f;
				}
			}
			return array;
		}

		public static int[] ParseIntArray(string arrayStr)
		{
			string[] pieces = arrayStr.Split(',');
			int[] array = new int[pieces.Length];
			for (int i = 0; i < pieces.Length; i++) 
			{
				try
				{
					// Unlike the double and float parsers, int pieces are parsed with the current
					// culture; a bad piece becomes 0.
					array[i] = int.Parse(pieces[i]);
				}
				catch (Exception)
				{
					array[i] = 0;
				}	
			}
			return array;
		}

		public static long[] ParseLongArray(string arrayStr)
		{
			string[] pieces = arrayStr.Split(',');
			long[] array = new long[pieces.Length];
			
			for (int i = 0; i < pieces.Length; i ++) 
			{
				try
				{
					array[i] = long.Parse(pieces[i]);
				}
				catch (Exception) 
				{
					array[i] = 0L; 
				}
			}
			return array;
		}

		public static bool ParseBool(string boolStr) 
		{
			bool boolValue;
			// Tries "true"/"false", then an integer where nonzero is true, then a double: "2"
			// gives true, "0.0" gives false, and text fitting none throws from double.Parse.
			if (bool.TryParse(boolStr, out boolValue))
				return boolValue;
			long longValue;
			if (long.TryParse(boolStr, out longValue)) 
				return longValue != 0L;
			return double.Parse(boolStr) != 0.0;
		}

		public static bool[] ParseBoolArray(string arrayStr)
		{
			string[] pieces = arrayStr.Split(',');
			bool[] array = new bool[pieces.Length];
			for(int i = 0; i < pieces.Length; i++)
			{
				// Each piece goes through ParseBool, so one bad piece throws instead of defaulting
				// as in the numeric parsers.
				array[i] = ParseBool(pieces[i]);
			}
			return array;
		}

		public static int[] ParseHexIntArray(string arrayStr)
		{
			string[] pieces = arrayStr.Split(',');
			int[] array = new int[pieces.Length];
			for (int i = 0; i < pieces.Length; i ++) 
			{
				// Base-16 conversion with an optional 0x prefix: "ff" gives 255.
				array[i] = Convert.ToInt32(pieces[i], 16);
			}
			return array;
		}

		public static int ParseHexInt(string str)
		{
			return Convert.ToInt32(str, 16);
		}


		public static string NameForNode(XmlNode node)
		{
			if (null != node)
			{
				if(null != node.Attributes)
				{
					// A name attribute takes priority, and a node with no such attribute falls
					// back to node.Name.
					XmlNode nameNode = node.Attributes.GetNamedItem("name");
					if (null != nameNode) 
					{
						return nameNode.Value;
					}
				}
				return node.Name;
			}
			return null;
		}

		public static string Spaces(int numSpaces)
		{
			return new String(' ', numSpaces);
		}

		public static string IndentLines(string str, int numSpaces) 
		{
			string spaces = Spaces(numSpaces);
			string indent = "\n" + spaces;
			// Each newline gains the indent and the first line gets it separately, so "a\nb" with
			// 2 gives "  a\n  b".
			str = str.Replace("\n", indent);
			return spaces + str;
		}

		public static int ByteLengthForDataType(DataType type) 
		{
			switch (type)
			{
				case DataType.INT: return 2;
				case DataType.UINT: return 2;
				case DataType.DINT: return 4;
				case DataType.UDINT: return 4;
				case DataType.REAL: return 4;
				// Unlisted types give 0 bytes, and therefore 0 bits from BitLengthForDataType.
				default: return 0;
			}
		}

		public static int BitLengthForDataType(DataType type) 
		{
			return ByteLengthForDataType(type) * 8;
		}

		public static bool InvariantTryParseFloat(string s, out float f)
		{
			if (float.TryParse (s, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out f))
				return true;
			return false;
		}

		public static string GetServerUrl(string ip, int port, string filename)
		{
			return string.Format ("http://{0}:{1}/tablet/{2}", ip, port, filename);
		}

		public static string FormatNumber(double value, int decimalDigits = 0, bool groupDigits = false) {
			if (groupDigits) {
				return value.ToString("N" + decimalDigits);
			}
			else {
				// For 2 digits the format becomes {0:0.00}, so 3.14159 prints as 3.14 in the
				// current culture with no group separators.
				string format = "{0:0." + string.Empty.PadLeft(decimalDigits, '0') + "}";
				return string.Format(format, value);
			}

		}

		public static string FormatNumberInvariant(double value, int decimalDigits = 0, bool groupDigits = false) {
			if (groupDigits) {
				return value.ToString("N" + decimalDigits, NumberFormatInfo.InvariantInfo);
			}
			else {
				// InvariantInfo is read-only, so a clone is changed; an empty group separator
				// makes 1234.5 with 2 digits print as 1234.50, not 1,234.50.
				NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo.Clone() as NumberFormatInfo;
				nfi.NumberGroupSeparator = "";
				return value.ToString("N" + decimalDigits, nfi);
			}
			
		}

		public static string GetServerUrl(RemoteApplication ra, string filename)
		{
			return string.Format("http://{0}:{1}/tablet/{2}", ra.HostString, ra.HttpPort, filename);
		}

		public static float DegreesToRadians(float degrees)
		{
			return (float)Math.PI * degrees / 180.0f;
		}

		public static float AngleClockwiseToCounterClockwise(float angle)
		{
			// Mirrors an angle into 0 to 360: 90 gives 270, -90 gives 90, and the outer modulo
			// turns 0 into 0 rather than 360.
			return (360.0f - angle % 360.0f) % 360.0f;
		}

		public static bool StartsWithChars(string lookup, string text)
		{
			// Compares characters exactly; an empty lookup returns true.
			if (text.Length >= lookup.Length) {
				for(int i = 0; i < lookup.Length; i++)
				{
					if (text[i] != lookup[i]) 
						return false;
				}
				return true;
			}
			return false;
		}

		public static bool IsValidHostString(string hostString)
		{
			// Only DNS names and IPv4 addresses pass; IPv6 and unknown forms return false.
			switch (Uri.CheckHostName(hostString)) {
				case UriHostNameType.Dns: return true;
				case UriHostNameType.IPv4: return true;
				default: return false;
			}
		}

		public static ushort? ParsePortNumber(string portNumber)
		{
			ushort port;
			// Zero, out-of-range and non-numeric text all give null.
			if (ushort.TryParse(portNumber, out port) && port != 0)
				return port;
			else 
				return null;
		}

		static private string cacheDir = InitCacheDir();

		static private string InitCacheDir()
		{
			// Runs once when Util is first used; it prefers the external cache when storage is
			// mounted and falls back to the internal cache if ExternalCacheDir is null.
			if (Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted)
				// Use Externally-stored cache
				return (Android.App.Application.Context.ExternalCacheDir ?? Android.App.Application.Context.CacheDir).AbsolutePath;
			else
				// Use Internally-stored cache
				return Android.App.Application.Context.CacheDir.AbsolutePath;
		}

		static public string GetThumbnailFolder() 
		{
			return cacheDir + "/thumb/";
		}

		static public string GetPrivateApplicationFolder()
		{
			return Android.App.Application.Context.FilesDir.AbsolutePath;
		}
	}
} 
