// A stand-in of Excel, so that the add-in runs off Windows: what a cell holds, how typing reads
// text, and how a value is shown through its number format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelNumberFormat;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>One cell of a sheet: its value, formula and look. Kept only while it holds something.</summary>
    internal sealed class Cell
    {
        public int Row, Column;
        /// <summary>A double, string, bool, an Int32 error code, or null; for a formula, the value it shows.</summary>
        public object Value;
        public string Formula;
        public bool Array, Prefix;
        /// <summary>Number format, fill (a BGR colour, or Values.NoFill) and wrapping; null where not set.</summary>
        public string Format;
        public int? Fill;
        public bool? Wrap;
        /// <summary>Coloured runs of the text: start (from 1), length, colour.</summary>
        public List<int[]> Runs;
        public Comment Note;

        public bool HasContent => Value != null || Formula != null;
        public bool IsEmpty => !HasContent && Format == null && (Fill ?? Values.NoFill) == Values.NoFill && Wrap == null && Runs == null && Note == null;

        public Cell Clone()
        {
            Cell copy = (Cell)MemberwiseClone();
            copy.Runs = Runs?.ToList();
            copy.Note = Note?.Clone(copy);
            return copy;
        }
    }

    /// <summary>Typing, showing and the error values of Excel.</summary>
    internal static class Values
    {
        public const int NoFill = -4142;
        public const string General = "General";
        static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
        static readonly string[] ErrorNames = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };
        static readonly int[] ErrorNumbers = { 2000, 2007, 2015, 2023, 2029, 2036, 2042 };

        public static bool IsGeneral(string format) => format == null || format == General;

        /// <summary>The Int32 that Value2 gives for an error (-2146826259 for #NAME?); 0 for a name that is no error.</summary>
        public static int Error(string name)
        {
            int at = System.Array.IndexOf(ErrorNames, name.Trim().ToUpperInvariant());
            return at < 0 ? 0 : unchecked((int)0x800A0000) + ErrorNumbers[at];
        }

        public static string ErrorName(int code) => ErrorNames[Math.Max(0, System.Array.IndexOf(ErrorNumbers, code - unchecked((int)0x800A0000)))];

        /// <summary>
        /// A .NET value as a cell keeps it: numbers as double, booleans, DateTime as its serial
        /// (with a date format where the cell has none), text read as typing reads it.
        /// </summary>
        public static void Put(Cell cell, object value)
        {
            cell.Formula = null;
            cell.Array = cell.Prefix = false;
            cell.Runs = null;
            cell.Value = value is bool || value == null ? value : null;
            string format = null;
            if (value is DateTime date)
            {
                cell.Value = date.ToOADate();
                format = date.TimeOfDay == TimeSpan.Zero ? "m/d/yyyy" : "m/d/yyyy h:mm";
            }
            else if (value is IConvertible number && number.GetTypeCode() >= TypeCode.SByte && number.GetTypeCode() <= TypeCode.Decimal)
                cell.Value = number.ToDouble(Us);
            else if (!(value is bool) && value != null)
            {
                string text = value as string ?? Convert.ToString(value, Us);
                if (text.StartsWith("'"))
                {
                    cell.Value = text.Substring(1);
                    cell.Prefix = true;
                }
                else if (cell.Format == "@")
                    cell.Value = text;
                else if (text.Length > 1 && text[0] == '=')
                    cell.Formula = text;
                else if (text.Length > 0)
                    cell.Value = Typed(text, out format);
            }
            if (format != null && IsGeneral(cell.Format))
                cell.Format = format;
        }

        static readonly string[] Dates = { "yyyy-M-d", "M/d/yyyy", "M/d/yy", "d-MMM-yyyy", "d-MMM-yy" };

        /// <summary>What typed text reads as in en-US (a number, date, boolean, error or the text), and the format typing gives it.</summary>
        static object Typed(string text, out string format)
        {
            format = null;
            string trimmed = text.Trim(), digits = trimmed.TrimEnd('%');
            bool percent = digits.Length == trimmed.Length - 1, grouped = digits.Contains(",");
            if (Regex.IsMatch(digits, grouped ? @"^[+-]?\d{1,3}(,\d{3})+(\.\d*)?$" : @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?$")
                && double.TryParse(digits, NumberStyles.Float | NumberStyles.AllowThousands, Us, out double number) && !double.IsInfinity(number))
            {
                bool decimals = digits.Contains(".");
                format = percent ? (decimals ? "0.00%" : "0%") : grouped ? (decimals ? "#,##0.00" : "#,##0")
                    : digits.IndexOfAny(new[] { 'e', 'E' }) >= 0 ? "0.00E+00" : null;
                return percent ? number / 100 : number;
            }
            if (percent)
                return text;
            if (trimmed.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return trimmed.Length == 4;
            if (Error(trimmed) != 0)
                return Error(trimmed);
            foreach (string time in new[] { "", " H:mm", " H:mm:ss", " h:mm tt" })
                if (DateTime.TryParseExact(trimmed, Dates.Select(d => d + time).ToArray(), Us, DateTimeStyles.None, out DateTime when))
                {
                    format = time.Length == 0 ? "m/d/yyyy" : "m/d/yyyy h:mm";
                    return when.ToOADate();
                }
            return text;
        }

        static readonly Dictionary<string, NumberFormat> Formats = new Dictionary<string, NumberFormat>();

        static NumberFormat Parsed(string format)
        {
            format = format ?? General;
            if (!Formats.TryGetValue(format, out NumberFormat parsed))
                Formats[format] = parsed = new NumberFormat(format);
            return parsed;
        }

        public static bool IsDate(string format) => format != null && Parsed(format).IsDateTimeFormat;

        /// <summary>What a cell shows for a value under a number format.</summary>
        public static string Shown(object value, string format)
        {
            if (value == null || value is string || value is bool || value is int)
                return value is bool b ? (b ? "TRUE" : "FALSE") : value is int error ? ErrorName(error) : (string)value ?? "";
            try
            {
                return Parsed(format).IsValid ? Parsed(format).Format(value, CultureInfo.CurrentCulture, false) : Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            catch (ArgumentException)
            {
                return "########";                           // a date out of range shows hashes, as in Excel
            }
        }

        /// <summary>A constant as the formula bar shows it (what Range.Formula gives for a cell without formula).</summary>
        public static string FormulaText(object value, string format)
        {
            if (!(value is double d))
                return Shown(value, General);
            if (!IsDate(format) || d < 0 || d >= 2958466)
                return d.ToString("G15", Us);
            DateTime when = DateTime.FromOADate(d);
            return when.ToString(when.TimeOfDay == TimeSpan.Zero ? "M/d/yyyy" : d < 1 ? "h:mm:ss tt" : "M/d/yyyy h:mm:ss tt", Us);
        }

        /// <summary>Excel's number formats by the id a file may name them by alone.</summary>
        static readonly Dictionary<int, string> Ids = ("1:0|2:0.00|3:#,##0|4:#,##0.00|9:0%|10:0.00%|11:0.00E+00|12:# ?/?|13:# ??/??|14:m/d/yyyy"
            + "|15:d-mmm-yy|16:d-mmm|17:mmm-yy|18:h:mm AM/PM|19:h:mm:ss AM/PM|20:h:mm|21:h:mm:ss|22:m/d/yyyy h:mm|45:mm:ss|46:[h]:mm:ss|49:@")
            .Split('|').ToDictionary(e => int.Parse(e.Substring(0, e.IndexOf(':'))), e => e.Substring(e.IndexOf(':') + 1));

        public static string BuiltIn(int id) => Ids.TryGetValue(id, out string format) ? format : null;

        /// <summary>Excel's own functions that the stand-in knows by name; others need an add-in.</summary>
        static readonly HashSet<string> Functions = new HashSet<string>((
            "SUM AVERAGE COUNT COUNTA IF ROUND MIN MAX TODAY NOW CONCATENATE LEN LEFT RIGHT MID VLOOKUP HLOOKUP INDEX MATCH "
            + "SUMIF COUNTIF SUMIFS COUNTIFS IFERROR AND OR NOT ABS INT TEXT VALUE DATE YEAR MONTH DAY SUBTOTAL SUMPRODUCT TRIM "
            + "UPPER LOWER ISBLANK ISNUMBER ISERROR NA ROUNDUP ROUNDDOWN MOD SQRT POWER LN LOG EXP PI ROW COLUMN OFFSET INDIRECT "
            + "SUBSTITUTE FIND SEARCH").Split(' '), StringComparer.OrdinalIgnoreCase);

        static readonly Regex Strings = new Regex("\"(?:[^\"]|\"\")*\""), Calls = new Regex(@"(?<![\w.])(?:_xl(?:fn|ws)\.)?([A-Za-z_][\w.]*)\s*\(");

        /// <summary>True when the formula calls a function that is not Excel's own and no add-in provides.</summary>
        public static bool CallsUnknown(string formula, bool addInFunctions) => !addInFunctions
            && Calls.Matches(Strings.Replace(formula, "\"\"")).Cast<Match>().Any(call => !Functions.Contains(call.Groups[1].Value));
    }
}
