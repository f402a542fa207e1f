/*
 * Tests the static helpers of Util: server URL building, number-array parsing, number formatting,
 * host and port checks, angle conversion, line indenting and XML node naming. The constructor
 * makes sure a device exists before Util is first touched and switches the thread to the invariant
 * culture. Dispose puts the saved culture back. Tests that need a comma-decimal culture set de-DE
 * themselves, to show which helpers ignore it.
 */
using System;
using System.Globalization;
using System.Xml;
using HMI;
using HMI.Utils;
using Xunit;

namespace RemoteViewer.Tests
{
    public class UtilTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the culture, so Dispose restores whatever the
        /// runner had set.
        /// </summary>
        private readonly CultureInfo savedCulture = CultureInfo.CurrentCulture;

        public UtilTests()
        {
            // Util reads the device's cache folder when first used.
            TestSetup.EnsureDevice();
            // Culture-dependent expectations, such as the grouped "12,345.68", are written for
            // invariant separators.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = savedCulture;
        }

        [Fact]
        public void ThumbnailUrlOfAFavouriteIsBuiltFromItsHost()
        {
            var panel = new AirApplication("Line 1", "panel.local", 6002);
            // The favourite's own port, 6002, does not appear: the expected URL uses port 80 and
            // the /tablet/ path.
            Assert.Equal("http://panel.local:80/tablet/thumbnail_air.png", Util.GetServerUrl(panel, panel.ThumbnailFilename));
            Assert.Equal("http://127.0.0.1:8080/tablet/a.png", Util.GetServerUrl("127.0.0.1", 8080, "a.png"));
        }

        [Fact]
        public void NumberArrayParsersTurnBadPiecesIntoZero()
        {
            // The floating parsers read the invariant format whatever the device's culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Under de-DE "1.5" would read as fifteen or fail; the expected 1.5 shows the
            // invariant format is used. Empty and non-numeric pieces become 0.
            Assert.Equal(new[] { 1.5, 0, 0, -2e3 }, Util.ParseDoubleArray("1.5,,x,-2e3"));
            Assert.Equal(new[] { 1.5f, 0, 0, -2f }, Util.ParseFloatArray("1.5,,x,-2"));
            // 99999999999 exceeds int's range, so that piece is expected as 0 rather than an
            // exception.
            Assert.Equal(new[] { 1, 0, 0, 0, -3 }, Util.ParseIntArray("1,,x,99999999999,-3"));
            // The same value fits a long, but the 20-digit piece overflows long and becomes 0.
            Assert.Equal(new[] { 1L, 0, 99999999999L, 0 }, Util.ParseLongArray("1,x,99999999999,99999999999999999999"));
        }

        [Fact]
        public void BoolAndHexArrayParsersThrowOnABadPiece()
        {
            Assert.Equal(new[] { true, false, true }, Util.ParseBoolArray("true,0,2.5"));
            // "yes" is neither a recognised word nor a number, so the bool parser throws where the
            // numeric parsers would write 0.
            Assert.Throws<FormatException>(() => Util.ParseBoolArray("true,yes"));
            // "FFFFFFFF" comes back as -1, the 32-bit pattern read as signed; a "0x" prefix is
            // accepted.
            Assert.Equal(new[] { 255, 26, -1 }, Util.ParseHexIntArray("ff,0x1A,FFFFFFFF"));
            Assert.Throws<FormatException>(() => Util.ParseHexIntArray("ff,zz"));
            Assert.Equal(127, Util.ParseHexInt("7F"));
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("0", false)]
        [InlineData("0.25", true)]
        public void ParseBoolReadsWordsThenNumbers(string text, bool expected)
        {
            Assert.Equal(expected, Util.ParseBool(text));
        }

        [Theory]
        [InlineData(3.14159, 2, false, "3.14")]
        [InlineData(12345.678, 2, true, "12,345.68")]
        public void FormatNumberRoundsAndGroups(double value, int digits, bool group, string expected)
        {
            Assert.Equal(expected, Util.FormatNumber(value, digits, group));
        }

        [Theory]
        [InlineData(12345.678, 2, false, "12345.68")]
        [InlineData(12345.678, 2, true, "12,345.68")]
        public void FormatNumberInvariantIgnoresTheDeviceCulture(double value, int digits, bool group, string expected)
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(expected, Util.FormatNumberInvariant(value, digits, group));
        }

        [Theory]
        [InlineData("panel.local", true)]
        [InlineData("127.0.0.1", true)]
        [InlineData("::1", false)]
        [InlineData("bad host", false)]
        public void IsValidHostStringTakesDnsNamesAndIPv4(string host, bool expected)
        {
            Assert.Equal(expected, Util.IsValidHostString(host));
        }

        [Theory]
        [InlineData("65535", (ushort)65535)]
        [InlineData("0", null)]
        [InlineData("65536", null)]
        public void ParsePortNumberTakesOneTo65535(string text, ushort? expected)
        {
            Assert.Equal(expected, Util.ParsePortNumber(text));
        }

        /// <summary>
        /// 450 maps to 270 like 90 does, so the counter-clockwise angle wraps modulo 360, while
        /// radians use the unwrapped input: 450 degrees is 5π/2, about 7.85398.
        /// </summary>
        [Theory]
        [InlineData(90f, 270f, 1.5707963)]
        [InlineData(360f, 0f, 6.2831853)]
        [InlineData(450f, 270f, 7.8539816)]
        public void AnglesTurnCounterClockwiseAndIntoRadians(float clockwise, float counterClockwise, double radians)
        {
            Assert.Equal(counterClockwise, Util.AngleClockwiseToCounterClockwise(clockwise));
            Assert.Equal(radians, Util.DegreesToRadians(clockwise), 5);
        }

        [Fact]
        public void IndentLinesIndentsEveryLine()
        {
            // The trailing newline leaves an empty last line that still gets its two spaces.
            Assert.Equal("  a\n  b\n  ", Util.IndentLines("a\nb\n", 2));
            Assert.Equal("x", Util.IndentLines("x", 0));
        }

        [Fact]
        public void NameForNodePrefersTheNameAttribute()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<root><item name=\"Pump\"/><other/>text</root>");
            XmlNode root = doc.DocumentElement;
            Assert.Equal("Pump", Util.NameForNode(root.ChildNodes[0]));
            Assert.Equal("other", Util.NameForNode(root.ChildNodes[1]));
            // A text node has no name attribute, so its node name "#text" is the fallback.
            Assert.Equal("#text", Util.NameForNode(root.ChildNodes[2]));
            Assert.Null(Util.NameForNode(null));
        }
    }
}
