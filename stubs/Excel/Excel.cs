// Stand-in for Microsoft Excel, the host program that ExcelClass.cs drives through the interop
// interfaces in src/Microsoft/Office/Interop/Excel and that CreateObject("Excel.Application")
// starts. A workbook is a plain text file: each sheet is a line "[name]" followed by one line per
// row, the cells of a row separated by tabs; a cell that starts with "=" holds a formula.
// Formulas know + - * /, brackets, numbers and cell addresses such as B2.
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [ProgId("Excel.Application")]
    public class ApplicationClass : Application
    {
        WorkbooksClass workbooks = new WorkbooksClass();

        public bool Visible { get; set; }

        public Workbooks Workbooks { get { return workbooks; } }

        /// <summary>
        /// Ends the instance; workbooks still open are dropped unsaved.
        /// </summary>
        public void Quit()
        {
            workbooks.list.Clear();
        }
    }

    public class WorkbooksClass : Workbooks
    {
        internal List<Workbook> list = new List<Workbook>();

        public Workbook this[object Index] { get { return list[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// Reads the named file; only Filename is used.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            WorkbookClass book = new WorkbookClass(this, Path.GetFullPath(Filename));
            list.Add(book);
            return book;
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class WorkbookClass : Workbook
    {
        WorkbooksClass owner;
        string path;
        SheetsClass sheets = new SheetsClass();

        public WorkbookClass(WorkbooksClass owner, string path)
        {
            this.owner = owner;
            this.path = path;
            WorksheetClass sheet = null;
            int row = 0;
            foreach (string line in File.ReadAllLines(path)) {
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    sheet = sheets.Add(line.Substring(1, line.Length - 2));
                    row = 0;
                    continue;
                }
                if (sheet == null) {
                    sheet = sheets.Add("Sheet1");
                }
                row++;
                string[] cells = line.Split('\t');
                for (int col = 1; col <= cells.Length; col++) {
                    sheet.Store(row, col, RangeClass.Parse(cells[col - 1]));
                }
            }
            if (sheet == null) {
                sheets.Add("Sheet1");
            }
        }

        public Sheets Worksheets { get { return sheets; } }

        /// <summary>
        /// Closes without saving.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            owner.list.Remove(this);
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (WorksheetClass sheet in sheets.list) {
                lines.Add("[" + sheet.Name + "]");
                int rows = 0, cols = 0;
                foreach (KeyValuePair<int, int> key in sheet.cells.Keys) {
                    rows = Math.Max(rows, key.Key);
                    cols = Math.Max(cols, key.Value);
                }
                for (int row = 1; row <= rows; row++) {
                    string[] cells = new string[cols];
                    for (int col = 1; col <= cols; col++) {
                        cells[col - 1] = Convert.ToString(sheet.Load(row, col), CultureInfo.InvariantCulture);
                    }
                    lines.Add(string.Join("\t", cells).TrimEnd('\t'));
                }
            }
            File.WriteAllLines(path, lines);
        }
    }

    public class SheetsClass : Sheets
    {
        internal List<WorksheetClass> list = new List<WorksheetClass>();

        internal WorksheetClass Add(string name)
        {
            WorksheetClass sheet = new WorksheetClass(this, name);
            list.Add(sheet);
            return sheet;
        }

        public object this[object Index] { get { return list[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class WorksheetClass : Worksheet
    {
        SheetsClass sheets;
        internal string Name;
        // Keyed by row and column, both one-based; a value is a double, a text, or a formula text
        // starting with "=".
        internal Dictionary<KeyValuePair<int, int>, object> cells = new Dictionary<KeyValuePair<int, int>, object>();

        public WorksheetClass(SheetsClass sheets, string name)
        {
            this.sheets = sheets;
            Name = name;
        }

        internal object Load(int row, int col)
        {
            object value;
            cells.TryGetValue(new KeyValuePair<int, int>(row, col), out value);
            return value;
        }

        internal void Store(int row, int col, object value)
        {
            if (value == null) {
                cells.Remove(new KeyValuePair<int, int>(row, col));
            } else {
                cells[new KeyValuePair<int, int>(row, col)] = value;
            }
        }

        public int Index { get { return sheets.list.IndexOf(this) + 1; } }

        public Range Cells { get { return new RangeClass(this, 1, 1); } }

        /// <summary>
        /// One cell by its address, such as "B2"; Cell2 is not used.
        /// </summary>
        public Range this[object Cell1, object Cell2]
        {
            get {
                string address = Cell1.ToString().ToUpperInvariant();
                int i = 0, col = 0;
                while (i < address.Length && address[i] >= 'A' && address[i] <= 'Z') {
                    col = col * 26 + address[i++] - 'A' + 1;
                }
                return new RangeClass(this, int.Parse(address.Substring(i), NumberStyles.None), col);
            }
        }

        /// <summary>
        /// ExcelClass binds sheet.Range[...] late, by name; it reaches the indexer above.
        /// </summary>
        public WorksheetClass Range { get { return this; } }
    }

    public class RangeClass : Range
    {
        WorksheetClass sheet;
        int row, col;

        public RangeClass(WorksheetClass sheet, int row, int col)
        {
            this.sheet = sheet;
            this.row = row;
            this.col = col;
        }

        /// <summary>
        /// Text as it is read from a file or set: empty is no value, "=" starts a formula, a
        /// number becomes a double.
        /// </summary>
        internal static object Parse(string text)
        {
            double number;
            if (text == "") {
                return null;
            }
            if (!text.StartsWith("=") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
                return number;
            }
            return text;
        }

        /// <summary>
        /// Cells[r, c]: the cell r-1 rows below and c-1 columns right of this one.
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get { return new RangeClass(sheet, row + Convert.ToInt32(RowIndex) - 1, col + Convert.ToInt32(ColumnIndex) - 1); }
            set { ((RangeClass)this[RowIndex, ColumnIndex]).Value = value; }
        }

        public object get_Value(object RangeValueDataType)
        {
            return Value;
        }

        public void set_Value(object RangeValueDataType, object value)
        {
            Value = value;
        }

        /// <summary>
        /// A formula cell gives its result, or "#VALUE!" when it cannot be worked out.
        /// </summary>
        public object Value
        {
            get {
                object value = sheet.Load(row, col);
                string text = value as string;
                if (text == null || !text.StartsWith("=")) {
                    return value;
                }
                try {
                    string formula = text.Substring(1).Replace(" ", "");
                    int pos = 0;
                    double result = Sum(formula, ref pos);
                    return pos == formula.Length ? (object)result : "#VALUE!";
                } catch (Exception) {
                    return "#VALUE!";
                }
            }
            set {
                if (value is string) {
                    value = Parse((string)value);
                } else if (value != null && !(value is bool)) {
                    value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                sheet.Store(row, col, value);
            }
        }

        /// <summary>
        /// The formula text of a formula cell, else the value as text ("" when empty).
        /// </summary>
        public object Formula
        {
            get { return Convert.ToString(sheet.Load(row, col), CultureInfo.InvariantCulture); }
        }

        double Sum(string f, ref int pos)
        {
            double value = Product(f, ref pos);
            while (pos < f.Length && (f[pos] == '+' || f[pos] == '-')) {
                value = f[pos++] == '+' ? value + Product(f, ref pos) : value - Product(f, ref pos);
            }
            return value;
        }

        double Product(string f, ref int pos)
        {
            double value = Operand(f, ref pos);
            while (pos < f.Length && (f[pos] == '*' || f[pos] == '/')) {
                value = f[pos++] == '*' ? value * Operand(f, ref pos) : value / Operand(f, ref pos);
            }
            return value;
        }

        double Operand(string f, ref int pos)
        {
            if (f[pos] == '-') {
                pos++;
                return -Operand(f, ref pos);
            }
            if (f[pos] == '(') {
                pos++;
                double value = Sum(f, ref pos);
                if (f[pos++] != ')') {
                    throw new FormatException();
                }
                return value;
            }
            int start = pos;
            while (pos < f.Length && (char.IsLetterOrDigit(f[pos]) || f[pos] == '.')) {
                pos++;
            }
            string word = f.Substring(start, pos - start);
            if (char.IsDigit(word[0]) || word[0] == '.') {
                return double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(sheet[word, Missing.Value].get_Value(Missing.Value) ?? 0.0);
        }
    }
}
