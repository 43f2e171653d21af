using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    /// <summary>
    /// Finds the formulas that call Selnoren functions and turns them into
    /// the values they show.
    /// </summary>
    static class FormulaTools
    {
        /// <summary>
        /// A pattern that finds a call of any of the functions, under its own
        /// name or after the former prefix, without case. A name that is only
        /// the tail of a longer name, such as MyGetWell(, is not a call, nor is
        /// a name inside quoted text, which an odd number of quotes comes before.
        /// </summary>
        public static Regex Calls(IEnumerable<string> names, string formerPrefix)
        {
            List<string> alternatives = new List<string>();
            foreach (string name in names)
                if (!string.IsNullOrEmpty(name)) alternatives.Add(Regex.Escape(name));
            // With no names the pattern can never match.
            if (alternatives.Count == 0) return new Regex("(?!)");
            return new Regex(@"(?<=^(?:[^""]*""[^""]*"")*[^""]*)(?<![\w.])(?:" + Regex.Escape(formerPrefix) + ")?(?:"
                + string.Join("|", alternatives.ToArray()) + @")\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>The formula cells of the range that call the functions and show a result.</summary>
        public static int Count(Excel.Range range, Regex calls)
        {
            int count = 0;
            foreach (Visited visit in Sel.Each(range, false))
                if (visit.HasFormula && !visit.IsError && calls.IsMatch(visit.Formula)) count++;
            return count;
        }

        /// <summary>
        /// Replaces each such formula by the value it shows. Errors and array
        /// formulas are left as they are and counted as skipped.
        /// </summary>
        public static Outcome ToValues(Excel.Range range, Regex calls)
        {
            Outcome done = new Outcome();
            foreach (Visited visit in Sel.Each(range, false))
            {
                if (!visit.HasFormula || !calls.IsMatch(visit.Formula)) continue;
                Excel.Range cell = visit.Cell;
                if (visit.IsError || Convert.ToBoolean(cell.HasArray)) { done.Skipped += 1; continue; }
                // Text goes in after an apostrophe, so that "007" is not typed in as 7; anything else
                // is written through Value, so a date stays a date.
                object shown = cell.get_Value(Excel.XlRangeValueDataType.xlRangeValueDefault);
                if (shown is string) cell.Value2 = "'" + shown;
                else Sel.WriteTyped(cell, shown);
                done.Changed += 1;
            }
            return done;
        }
    }
}
