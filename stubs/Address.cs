// A stand-in of Excel, so that the add-in runs off Windows: blocks of cells and their A1 addresses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A block of cells, 1-based, both ends included.</summary>
    internal struct Rect
    {
        public int Top, Left, Bottom, Right;

        public Rect(int top, int left, int bottom, int right)
        {
            Top = Math.Min(top, bottom);
            Bottom = Math.Max(top, bottom);
            Left = Math.Min(left, right);
            Right = Math.Max(left, right);
        }

        public int Rows => Bottom - Top + 1;
        public int Columns => Right - Left + 1;
        public long Cells => (long)Rows * Columns;
        public bool WholeRows => Left == 1 && Right == Refs.MaxColumns;
        public bool WholeColumns => Top == 1 && Bottom == Refs.MaxRows;
        public bool Contains(int row, int column) => row >= Top && row <= Bottom && column >= Left && column <= Right;

        public Rect? Meet(Rect other)
        {
            Rect r = new Rect { Top = Math.Max(Top, other.Top), Left = Math.Max(Left, other.Left),
                Bottom = Math.Min(Bottom, other.Bottom), Right = Math.Min(Right, other.Right) };
            return r.Top <= r.Bottom && r.Left <= r.Right ? r : (Rect?)null;
        }

        public static Rect Bound(Rect a, Rect b) => new Rect(Math.Min(a.Top, b.Top), Math.Min(a.Left, b.Left),
            Math.Max(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right));

        public bool OnSheet => Top >= 1 && Left >= 1 && Bottom <= Refs.MaxRows && Right <= Refs.MaxColumns;
    }

    /// <summary>Reading and writing A1 addresses, and Excel's errors.</summary>
    internal static class Refs
    {
        public const int MaxRows = 1048576, MaxColumns = 16384;

        /// <summary>The error Excel raises for a call it refuses (0x800A03EC).</summary>
        public static COMException Fail(string message) => new COMException(message, unchecked((int)0x800A03EC));

        /// <summary>True for an optional argument that was passed (not null, not Type.Missing).</summary>
        public static bool Given(object argument) => argument != null && !(argument is System.Reflection.Missing);

        public static string Letters(int column)
        {
            string text = "";
            for (; column > 0; column = (column - 1) / 26)
                text = (char)('A' + (column - 1) % 26) + text;
            return text;
        }

        public static string Format(Rect r, bool rowAbsolute, bool columnAbsolute)
        {
            string R = rowAbsolute ? "$" : "", C = columnAbsolute ? "$" : "";
            if (r.WholeRows)
                return R + r.Top + ":" + R + r.Bottom;
            if (r.WholeColumns)
                return C + Letters(r.Left) + ":" + C + Letters(r.Right);
            string first = C + Letters(r.Left) + R + r.Top;
            return r.Cells == 1 ? first : first + ":" + C + Letters(r.Right) + R + r.Bottom;
        }

        public static string Format(IEnumerable<Rect> rects, bool rowAbsolute, bool columnAbsolute)
        {
            StringBuilder text = new StringBuilder();
            foreach (Rect r in rects)
                text.Append(text.Length > 0 ? "," : "").Append(Format(r, rowAbsolute, columnAbsolute));
            return text.ToString();
        }

        /// <summary>Splits "Sheet2!B3" or "'My sheet'!B3" into the sheet's name and the rest; null name when none.</summary>
        public static string SplitSheet(string text, out string rest)
        {
            int bang = text.LastIndexOf('!');
            rest = bang < 0 ? text : text.Substring(bang + 1);
            if (bang < 0)
                return null;
            string sheet = text.Substring(0, bang);
            if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            return sheet;
        }

        /// <summary>The blocks of "A1", "A1:B2", "3:4", "A:B" or a list of them joined by commas; null when not an address.</summary>
        public static List<Rect> Parse(string text)
        {
            List<Rect> rects = new List<Rect>();
            foreach (string part in (text ?? "").Split(','))
            {
                string[] ends = part.Trim().Split(':');
                if (ends.Length > 2 || !Part(ends[0], out int r1, out int c1))
                    return null;
                int r2 = r1, c2 = c1;
                if (ends.Length == 2 && !Part(ends[1], out r2, out c2))
                    return null;
                if (ends.Length == 1 && (r1 == 0 || c1 == 0))
                    return null;                              // "A" or "3" alone is no address
                if ((r1 == 0) != (r2 == 0) || (c1 == 0) != (c2 == 0))
                    return null;                              // "A1:B" mixes a cell with a column
                rects.Add(r1 == 0 ? new Rect(1, c1, MaxRows, c2)
                        : c1 == 0 ? new Rect(r1, 1, r2, MaxColumns)
                        : new Rect(r1, c1, r2, c2));
            }
            return rects;
        }

        /// <summary>One end of a block: "$A$1", "A", "12"; 0 stands for the part that is left out.</summary>
        static bool Part(string text, out int row, out int column)
        {
            row = column = 0;
            int at = 0;
            if (at < text.Length && text[at] == '$') at++;
            int start = at;
            while (at < text.Length && char.IsLetter(text[at]) && text[at] < 128)
                column = column * 26 + char.ToUpperInvariant(text[at++]) - 'A' + 1;
            if (at - start > 3 || column > MaxColumns)
                return false;
            if (at < text.Length && text[at] == '$' && at > start) at++;
            int digits = at;
            while (at < text.Length && char.IsDigit(text[at]) && row <= MaxRows)
                row = row * 10 + text[at++] - '0';
            return at == text.Length && (column > 0 || at > digits) && row <= MaxRows
                && (at == digits || row >= 1) && (at > digits || column > 0);
        }
    }
}
