/*
 * Represents a rectangular console region whose Move, Fill and Draw calls are offset by X and Y.
 * It holds child CuiControl objects, which Redraw repaints after the window's own border and fill.
 * Padded lines are measured with CuiCursor.GetStringWidth. A static KeyMonitor thread passes each
 * key press to the shared KeyInputCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace nbasic
{
	public class CuiWindow
	{
		public const int ALIGN_LEFT = 0;
		public const int ALIGN_CENTER = 1;
		public const int ALIGN_RIGHT = 2;
		
		public List<CuiControl>	controls;

		public int X, Y, W, H;
		/// <summary>
		/// bFrame becomes true only inside DrawBorder, so Redraw draws a border only after
		/// DrawBorder has got past its size check once.
		/// </summary>
		private bool bFrame;
		private char fillChar;

		/// <summary>
		/// Shared by all windows; KeyMonitor reads it on every key, so it may be set or replaced
		/// after the thread starts.
		/// </summary>
		public static KeyInput KeyInputCallback;
		
		/// <summary>
		/// Covers the whole console window at the size it has at construction time.
		/// </summary>
		public CuiWindow() {
			X = 0;
			Y = 0;
			W = Console.WindowWidth;
			H = Console.WindowHeight;
			controls = new List<CuiControl>();
		}

		public CuiWindow(int x, int y, int w, int h) {
			X = x;
			Y = y;
			W = w;
			H = h;

			controls = new List<CuiControl>();
		}

		public virtual void Redraw() {
			if (bFrame) {
				DrawBorder();
			}

			if (fillChar > 0) {
				Fill(fillChar);
			}

			// ControlをRedrawする
			foreach (var c in controls) {
				c.Redraw();
			}
		}
		
		public void Focus(string name)
		{
			try {
				// First throws when no control has that name, and the catch then leaves the cursor
				// where it was. The move uses the control's X and Y as absolute console
				// coordinates, not offset by this window's position.
				CuiControl control = controls.Where(o => o.name==name).First();
				CuiCursor.Move(control.X, control.Y);
			} catch (Exception) {
				
			}
		}

		/// <summary>
		/// Overwrites every row of the window with W copies of c, starting each row at the window's
		/// left edge.
		/// </summary>
		public void Fill(char c=' ')
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(c, W);

			for (int y=0; y<H; y++) {
				Move(0, y);
				Console.Write(sb.ToString());
			}
		}

		public virtual void Fill(int x, int y, int w, int h, char c=' ')
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(c, w);

			for (int i=y; i<y+h; i++) {
				Move(x, i);
				Console.Write(sb.ToString());
			}
		}
		
		public virtual void DrawString(string str)
		{
			Console.Write(str);
		}
		public virtual void DrawString(int x, int y, string str)
		{
			Move(x, y);
			Console.Write(str);
		}
		
		/// <summary>
		/// Pads str to W columns so the line overwrites any older text; a str wider than W is
		/// written whole, without padding.
		/// </summary>
		public virtual void DrawLine(int y, string str, int align)
		{
			StringBuilder sb = new StringBuilder();
			int length = CuiCursor.GetStringWidth(str);
			
			// Row y and column 0 are relative to the window origin.
			Move(0, y);
			int leftPad;
			switch (align) {
				case ALIGN_CENTER:
					leftPad = Math.Max(0, (W - length) / 2);
					sb.Append(' ', leftPad);
					sb.Append(str);
					int n = leftPad;
					// Parity of W less the width of str decides the extra pad; with W=10 and a
					// 3-column string, 3 leading and 4 trailing spaces give 10.
					if ((W - length) %2 == 1) {
						n++;
					}
					sb.Append(' ', n);
					break;

				case ALIGN_RIGHT:
					leftPad = Math.Max(0, W - length);
					sb.Append(' ', leftPad);
					sb.Append(str);
				break;

				case ALIGN_LEFT:
				default:
					sb.Append(str);
					sb.Append(' ', Math.Max(0, W - length));
					leftPad = 0;
					break;
			}
			Console.Write(sb.ToString());
		}
		public virtual void DrawBorder()
		{
			if (W <= 2 || H <= 2) {
				return;
			}
			
			bFrame = true;

			// The layout treats each box-drawing character as two columns wide: W/2 of them span
			// the top and bottom, and the right edge starts at column W-2.
			StringBuilder sb = new StringBuilder();
			// Top and Bottom
			sb.Append('━', W/2);
			DrawString(0, 0, sb.ToString());
			DrawString(0, H-1, sb.ToString());

			// Left and Right
			for (int y=1; y<H-1; y++) {
				DrawString(0, y, "┃");
				DrawString(W-2, y, "┃");
			}

			// 4 Corner
			DrawString(0, 0, "┏");
			DrawString(W-2, 0, "┓");
			DrawString(0, H-1, "┗");
			DrawString(W-2, H-1, "┛");
		}

		public void Move(int x, int y)
		{
			CuiCursor.Move(X+x, Y+y);
		}

		public virtual string GetString()
		{
			return Console.ReadLine();
		}
		public virtual string GetString(int x, int y)
		{
			Move(x, y);
			return Console.ReadLine();
		}
		public virtual string GetKey()
		{
			// Returns the ConsoleKey name, such as "Enter"; ReadKey also echoes the key.
			return Console.ReadKey().Key.ToString();
		}

		public static void KeyMonitor()
		{
			// A new Thread is a foreground thread by default, so this loop keeps the process alive
			// until Pause is pressed. The callback runs on this thread, not on the caller's.
			Thread th = new Thread(delegate (){

					ConsoleKeyInfo cki;

					do {
						cki = Console.ReadKey();
						if (KeyInputCallback != null) {
							KeyInputCallback(cki);
						}
					} while(cki.Key != ConsoleKey.Pause);
			});

			th.Start();
		}
	}
}
