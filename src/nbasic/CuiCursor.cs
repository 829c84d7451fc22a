/*
 * Thin static wrappers over System.Console for cursor placement, visibility and size, plus a
 * display-width estimate for strings.
 */
using System;
using System.Text;

namespace nbasic
{
	public static class CuiCursor
	{
		public static void Move(int x, int y)
		{
			Console.SetCursorPosition(x, y);
		}

		public static void Hide()
		{
			Console.CursorVisible = false;
		}
		public static void Show()
		{
			Console.CursorVisible = true;
		}
		public static int Size
		{
			get { return Console.CursorSize; }
			set { Console.CursorSize = value; }
		}

		/// <summary>
		/// Counts the non-zero bytes of the UTF-16 form: 'A' (0x41, 0x00) counts 1, and a character
		/// with both bytes non-zero counts 2.
		/// </summary>
		public static int GetStringWidth(string str)
		{
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(str);
			int width = 0;

			foreach(byte b in bytes){
				if (b != 0) {
					width++;
				}
			}
			return width;
		}
	}
}
