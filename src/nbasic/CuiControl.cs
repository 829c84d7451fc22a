/*
 * Draws a single text field in the console. A CuiControl is a CuiWindow whose cursor moves are
 * relative to its own X and Y. It remembers its text, alignment and colors so Redraw can repaint
 * it the same way. The aligned SetText overloads pad the text to W columns, and SetCursor places
 * the cursor by the text's start column (posText) and display width.
 */
using System;
using System.Text;

namespace nbasic
{
	public class CuiControl : CuiWindow
	{
		/// <summary>
		/// Cursor targets for SetCursor; any other value, BEGIN included, moves to the control's
		/// top-left cell.
		/// </summary>
		public const int BEGIN = 0;
		public const int FIRST = 1;
		public const int LAST = 2;
		public const int END = 3;

		public string name { get; set; }
		public object tag { get; set; }

		public bool tabSkip { get; set; }
		
		private string text = "";
		private int posText;
		private int textAlign;

		private ConsoleColor fgColor = ConsoleColor.White;
		private ConsoleColor bgColor;
		
		public CuiControl(string name, int x, int y, int w, int h=1) : base(x, y, w, h)
		{
			this.name = name;
			this.tag = null;
			tabSkip = false;
		}

		public override void Redraw()
		{
			SetCursor(BEGIN);
			Console.ForegroundColor = fgColor;
			Console.BackgroundColor = bgColor;
			SetText(this.text, textAlign, fgColor, bgColor);
		}

		/// <summary>
		/// Writes str at the control's origin without padding, so a shorter text leaves the tail of
		/// an older, longer one on screen; it takes on whatever console colors are current.
		/// </summary>
		public void SetText(string str)
		{
			SetCursor(BEGIN);
			fgColor = Console.ForegroundColor;
			bgColor = Console.BackgroundColor;
			this.text = str;
			
			DrawString(str);
		}

		public void SetText(string str, int align, int fg, int bg)
		{
			SetCursor(BEGIN);
			CuiColor.SetColorPair(fg, bg);
			fgColor = CuiColor.ConvertConsoleColor(fg);
			bgColor = CuiColor.ConvertConsoleColor(bg);

			SetText(str, align, fgColor, bgColor);
		}
		/// <summary>
		/// Unlike the int overload, this one does not move the cursor first and writes at the
		/// current position; Redraw calls SetCursor(BEGIN) before calling it.
		/// </summary>
		public void SetText(string str, int align, ConsoleColor fg, ConsoleColor bg)
		{
			fgColor = fg;
			bgColor = bg;
			this.text = str;
			this.textAlign = align;
			int length = CuiCursor.GetStringWidth(str);
			
			StringBuilder sb = new StringBuilder();
			switch (align) {
				case ALIGN_CENTER:
					// With W=10 and a 4-column str, posText is 3 and 3 trailing spaces follow;
					// with a 3-column str the odd remainder adds one, giving 3+3+4.
					posText = Math.Max(0, (W - length) / 2);
					sb.Append(' ', posText);
					sb.Append(str);
					int n = posText;
					if ((W - length) %2 == 1) {
						n++;
					}
					sb.Append(' ', n);
					break;

				case ALIGN_RIGHT:
					posText = Math.Max(0, W - length);
					sb.Append(' ', posText);
					sb.Append(str);
					break;

				case ALIGN_LEFT:
				default:
					posText = 0;
					sb.Append(str);
					sb.Append(' ', Math.Max(0, W - length));
					break;
			}
			Console.Write(sb.ToString());
		}

		public void SetCursor(int pos)
		{
			int w = CuiCursor.GetStringWidth(text);
			switch (pos) {
				case FIRST: Move(posText, 0); break;
				// LAST lands just past the text: posText 3 plus a 4-column text gives column 7.
				case LAST: Move(posText + w, 0); break;
				case END: Move(W-1, H-1); break;
				default: Move(0, 0); break;
			}
		}

		public override string GetString()
		{
			// After the read the cursor returns to the control's origin.
			string retStr = base.GetString();
			Move(0, 0);
			return retStr;
		}
	}
}
