using System.Diagnostics;
using System.Globalization;

namespace FirstInfoView;

/// <summary>
/// Newer .NET members the code calls that .NET Framework 4.8 and the Polyfill package lack.
/// </summary>
internal static class Compat
{
	extension(Environment)
	{
		/// <summary>Milliseconds since the system started, as a 64-bit count that does not wrap.</summary>
		public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
	}

	extension(StringInfo)
	{
		/// <summary>Length of the first text element (grapheme cluster) of the string.</summary>
		public static int GetNextTextElementLength(string str) => StringInfo.GetNextTextElement(str).Length;
	}

	extension(int)
	{
		public static int Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider provider) => int.Parse(s.ToString(), style, provider);
	}
}
