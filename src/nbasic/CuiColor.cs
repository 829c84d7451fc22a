using System;

namespace nbasic
{
	/// <summary>
	/// Colour codes 0-15 of the console windows, the same codes as SystemCore.TextColor.
	/// </summary>
	public static class CuiColor
	{
		public static void SetColorPair(int fg, int bg)
		{
			SystemCore.TextColor(fg, bg);
		}

		public static ConsoleColor ConvertConsoleColor(int c)
		{
			return SystemCore.IntToConsoleColor(c);
		}
	}
}
