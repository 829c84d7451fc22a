/*
 * Wraps an Excel Interop session on one workbook. The constructor starts Excel, opens the file and
 * selects its first worksheet. Cell reads and writes then go through that sheet until Close saves
 * the workbook over its file and quits Excel. Cell coordinates are a zero-based column and row,
 * shifted to Excel's one-based Cells index.
 */
using System;
using System.Reflection;

namespace nbasic
{
	public class ExcelClass
	{
		Microsoft.Office.Interop.Excel.Application excel;
		dynamic sheet; // late-bound: the interop types Worksheets[i] and Cells[r, c] as object

		public ExcelClass(object filename, object visible)
		{
			//エクセルのインスタンスを取得
			excel = new Microsoft.Office.Interop.Excel.Application();

			// visible must be a boxed bool; any other type makes the cast throw.
			if ((bool)visible) {
				// エクセルを表示
				excel.Visible = true;	
			}
			
			// ブックを開く
			excel.Workbooks.Open(filename.ToString(),
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
				Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value,
              	Missing.Value);

			// 先頭のシートを取得
			sheet = excel.Workbooks[1].Worksheets[1];
		}

		public void Close()
		{
			// excel is null after the first Close, so later calls do nothing.
			if (excel != null) {
				excel.Visible = false;

				// ブックを上書保存
				excel.Workbooks[1].Save();

				// ブックを閉じる
				excel.Workbooks[1].Close();

				// エクセルを終了
				excel.Quit();

				excel = null;
			}
		}
		
		public object GetValue(int col, int row)
		{
			// Column 0, row 0 reads cell A1 through Cells[1, 1]; an empty cell yields "" instead
			// of null.
			object obj = sheet.Cells[row+1, col+1].Value;
			if (obj == null) {
				obj = "";
			}

			return obj;
		}

		public object GetValue(string range)
		{
			// Missing.Value fills the optional arguments of the interop Range and get_Value calls.
			object obj = sheet.Range[range, Missing.Value].get_Value(Missing.Value);
			if (obj == null) {
				obj = "";
			}

			return obj;
		}

		public void SetValue(int col, int row, object value)
		{
			sheet.Cells[row+1, col+1].Value = value;
		}

		public void SetValue(string range, object value)
		{
			sheet.Range[range, Missing.Value].set_Value(Missing.Value, value);
		}
		
		/// <summary>
		/// Zero-based: Sheet = 0 selects the first sheet, shifted to Worksheets' one-based index.
		/// </summary>
		public int Sheet {
			get {
				return sheet.Index - 1;
			}
			set {
                // シートを取得
                sheet = excel.Workbooks[1].Worksheets[value + 1];
			}
		}

		public object GetExpr(int col, int row)
		{
			// Returns the cell's formula rather than its computed value, with the same zero-based
			// shift and the same "" for null.
			object obj = sheet.Cells[row+1, col+1].Formula;
			if (obj == null) {
				obj = "";
			}

			return obj;
		}
	}
}
