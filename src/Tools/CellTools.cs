using System;
using System.Collections.Generic;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Tools
{
    /// <summary>
    /// The tools that rewrite cells in place.
    /// </summary>
    static class CellTools
    {
        /// <summary>
        /// Fill writes one value to every visible cell, so a selection of whole columns is refused
        /// above this count rather than filling up to the sheet's limit.
        /// </summary>
        public const long MostCellsToFill = 1000000;

        /// <summary>
        /// Adds text before or after every visible text cell in the selection.
        /// </summary>
        public static Outcome AddText(Excel.Range selection, string text, bool before)
        {
            Outcome done = new Outcome();
            if (string.IsNullOrEmpty(text)) return done;

            // The false passed to Each is the same for every text tool; only AddDays and Round pass true.
            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                // An empty cell and a cell showing no text are both passed over, so the added text
                // never stands alone.
                if (visit.Value == null) continue;
                if (visit.Text.Length == 0) continue;

                if (visit.HasFormula) { done.Formulas += 1; continue; }
                if (visit.IsError)    { done.Skipped  += 1; continue; }

                // The text is joined to what the cell shows, not to its raw value.
                string shown = Convert.ToString(visit.Cell.Text);
                visit.Cell.Value2 = before ? text + shown : shown + text;
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>
        /// Fills the visible cells of the selection with one value.
        /// </summary>
        public static Outcome Fill(Excel.Range selection, object value)
        {
            Outcome done = new Outcome();

            Excel.Range visible = Sel.Visible(selection);
            if (visible == null) return done;

            long count = Sel.Count(visible);
            if (count > MostCellsToFill)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    "The selection has {0:N0} visible cells. Select fewer than {1:N0} to fill them.",
                    count, MostCellsToFill));
            }

            // Writing an area at a time keeps the work proportional to the cells.
            foreach (Excel.Range area in visible.Areas)
                area.Value2 = value;
            // The count is taken before writing, so Changed reports the visible cells even where
            // the value was already there.
            done.Changed = (int)count;

            return done;
        }

        /// <summary>
        /// Writes a flag in the cell a given number of columns from each cell
        /// of the selection that holds the text.
        /// </summary>
        public static Outcome FlagText(Excel.Range selection, string text, int columnOffset, object flag, bool matchCase)
        {
            Outcome done = new Outcome();
            // An offset of zero would flag the matching cell itself, so it does nothing instead.
            if (string.IsNullOrEmpty(text) || columnOffset == 0) return done;

            StringComparison comparison = matchCase
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                if (visit.Value == null || visit.IsError) continue;
                if (visit.Text.IndexOf(text, comparison) < 0) continue;

                // Beside gives null where the offset leaves the sheet; that cell counts as
                // skipped.
                Excel.Range flagged = Sel.Beside(visit.Cell, columnOffset);
                if (flagged == null) { done.Skipped += 1; continue; }

                flagged.Value2 = flag;
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>
        /// Writes the sentences of each cell that mention a word into the cell a
        /// given number of columns away, replacing what it held. Where no
        /// sentence mentions the word, that cell is cleared.
        /// </summary>
        public static Outcome ExtractSentences(Excel.Range selection, string delimiter, string word, int columnOffset)
        {
            Outcome done = new Outcome();
            if (string.IsNullOrEmpty(delimiter) || string.IsNullOrEmpty(word)) return done;
            // A zero offset would overwrite the cell being read, so nothing is done.
            if (columnOffset == 0) return done;

            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                if (visit.Value == null || visit.IsError) continue;
                if (visit.Text.Length == 0) continue;

                Excel.Range target = Sel.Beside(visit.Cell, columnOffset);
                if (target == null) { done.Skipped += 1; continue; }

                List<string> kept = new List<string>();
                // None keeps empty pieces; they are dropped below only because they cannot hold
                // the word.
                foreach (string sentence in visit.Text.Split(new string[] { delimiter }, StringSplitOptions.None))
                {
                    if (sentence.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                        kept.Add(sentence.Trim());
                }

                // A cell with no matching sentence is cleared but not counted as changed, so
                // Changed counts only written cells.
                if (kept.Count == 0) target.ClearContents();
                else
                {
                    // Each kept sentence was trimmed, so a space follows the delimiter. With
                    // delimiter "." and sentences "a cat" and "the cat", the result is "a cat. the
                    // cat".
                    target.Value2 = string.Join(delimiter + " ", kept.ToArray());
                    done.Changed += 1;
                }
            }
            return done;
        }

        /// <summary>
        /// Paints every occurrence of a piece of text inside a cell in one colour.
        /// </summary>
        public static Outcome ColorText(Excel.Range selection, string text, int color, bool matchCase)
        {
            Outcome done = new Outcome();
            if (string.IsNullOrEmpty(text)) return done;

            StringComparison comparison = matchCase
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                // Only text has characters to paint; a number or a date has none.
                string content = visit.Value as string;
                if (content == null) continue;

                // The match is sought on the value, not the shown text, so the character positions
                // line up with the cell's characters.
                int at = content.IndexOf(text, comparison);
                if (at < 0) continue;

                if (visit.HasFormula) { done.Formulas += 1; continue; }

                Excel.Range cell = visit.Cell;
                try
                {
                    // Characters is counted from 1, and paints a run of the text.
                    while (at >= 0)
                    {
                        cell.Characters[at + 1, text.Length].Font.Color = color;
                        // The search resumes after the whole match, so matches never overlap.
                        // "aaa" with "aa" paints one run.
                        at = content.IndexOf(text, at + text.Length, comparison);
                    }
                    done.Changed += 1;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    done.Skipped += 1;
                }
            }
            return done;
        }

        /// <summary>
        /// Clears the cells that hold empty text.
        /// A formula is only touched when told to, since it may be empty for a reason.
        /// </summary>
        public static Outcome ClearEmptyText(Excel.Range selection, bool alsoFormulas)
        {
            Outcome done = new Outcome();

            foreach (Visited visit in Sel.Each(Sel.InUse(selection), false))
            {
                string content = visit.Value as string;
                // Only a string of length zero is cleared; a string of spaces is left for
                // DropSpaces.
                if (content == null || content.Length != 0) continue;

                if (visit.HasFormula && !alsoFormulas) { done.Formulas += 1; continue; }

                visit.Cell.ClearContents();
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>True where the character separates words, as a space does.</summary>
        static bool IsSpace(char ch)
        {
            // Only the space-separator category counts, so tabs and line breaks are kept as they
            // are.
            return char.GetUnicodeCategory(ch) == UnicodeCategory.SpaceSeparator;
        }

        /// <summary>
        /// The text without the spaces the choice names. Spaces at the ends
        /// always go; in the middle, doubled spaces or all spaces go as the
        /// choice says.
        /// </summary>
        public static string WithoutSpaces(string text, Spaces which)
        {
            int start = 0;
            while (start <= text.Length - 1 && IsSpace(text[start])) start += 1;

            int end = text.Length - 1;
            while (end > start && IsSpace(text[end])) end -= 1;

            System.Text.StringBuilder kept = new System.Text.StringBuilder(text.Length);
            for (int at = start; at <= end; at += 1)
            {
                char ch = text[at];
                bool space = IsSpace(ch);

                // The space before the current one decides, so of two spaces the first is kept. "a
                // b" becomes "a b".
                bool doubled = space && at > start && which == Spaces.AtEndsAndDoubled && IsSpace(text[at - 1]);
                bool everywhere = space && which == Spaces.All;

                // With AtEnds, no middle space is taken, so only the trimmed ends differ.
                if (!space || (!doubled && !everywhere)) kept.Append(ch);
            }
            return kept.ToString();
        }

        /// <summary>
        /// Writes text so Excel keeps it as text. A text that begins with a
        /// character Excel gives a meaning to is written after an apostrophe;
        /// where Excel turns the text into something else, the cell is given
        /// the text format and written again.
        /// </summary>
        static void WriteText(Excel.Range cell, string text)
        {
            // The caller never passes an empty text, so text[0] exists. The apostrophe makes Excel
            // store the rest as text.
            if ("=+-@'".IndexOf(text[0]) >= 0)
            {
                cell.Value2 = "'" + text;
                return;
            }

            cell.Value2 = text;
            // Where Excel kept the string as written, nothing more is done; otherwise it changed
            // the text into a number or a date.
            if ((cell.Value2 as string) == text) return;

            cell.NumberFormat = "@";
            cell.Value2 = text;
        }

        /// <summary>
        /// Takes away the spaces the choice names. A cell left with nothing is
        /// made empty, so a test for empty text still sees an empty cell.
        /// </summary>
        public static Outcome DropSpaces(Excel.Range selection, Spaces which)
        {
            Outcome done = new Outcome();

            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), false))
            {
                string content = visit.Value as string;
                if (content == null) continue;

                string changed = WithoutSpaces(content, which);
                // The length is compared, since removing spaces can only shorten the text; equal
                // lengths mean nothing was removed.
                if (changed.Length == content.Length) continue;

                if (visit.HasFormula) { done.Formulas += 1; continue; }

                Excel.Range cell = visit.Cell;
                // Null empties the cell, so ISBLANK and similar tests see it as empty.
                if (changed.Length == 0) cell.Value2 = null; else WriteText(cell, changed);
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>
        /// Rounds the numbers in the selection to a number of digits with the
        /// worksheet's ROUND. A formula is only touched when told to, and is
        /// then replaced by its rounded value; other cells are only written
        /// where the value changes.
        /// </summary>
        public static Outcome Round(Excel.Range selection, int digits, bool alsoFormulas)
        {
            Outcome done = new Outcome();

            Excel.Range target = Sel.VisibleInUse(selection);
            if (target == null) return done;

            Excel.WorksheetFunction functions = target.Application.WorksheetFunction;

            foreach (Visited visit in Sel.Each(target, true))
            {
                // Only numbers are rounded (a currency cell's as Decimal); dates reach here as DateTime
                // through Each, so they are not touched.
                if (!(visit.Value is double) && !(visit.Value is decimal)) continue;

                if (visit.HasFormula && !alsoFormulas) { done.Formulas += 1; continue; }

                double was = Convert.ToDouble(visit.Value);
                // The worksheet's ROUND rounds halves away from zero, which .NET's Math.Round does
                // not do by default.
                double rounded = functions.Round(was, digits);

                // A formula is written over even when its value stays the same,
                // so that it becomes the number.
                if (rounded != was || visit.HasFormula)
                {
                    visit.Cell.Value2 = rounded;
                    done.Changed += 1;
                }
            }
            return done;
        }

        /// <summary>
        /// A group of digits from a text. Any other character, a space, a comma
        /// or a full stop as well, ends a group. The middle is the groups
        /// between the first and the last, joined by spaces.
        /// </summary>
        public static string NumberGroup(string text, Which which)
        {
            List<string> groups = new List<string>();
            System.Text.StringBuilder held = new System.Text.StringBuilder();

            string looked = text ?? string.Empty;
            for (int at = 0; at < looked.Length; at += 1)
            {
                char ch = looked[at];
                // Only ASCII digits count, so other scripts' digits end a group too.
                if (ch >= '0' && ch <= '9') held.Append(ch);
                else if (held.Length > 0) { groups.Add(held.ToString()); held.Length = 0; }
            }
            if (held.Length > 0) groups.Add(held.ToString());

            if (groups.Count == 0) return string.Empty;
            if (which == Which.First) return groups[0];
            if (which == Which.Last) return groups[groups.Count - 1];

            // The middle: what is between the two ends. A text with one group
            // gives that group; a text with two has an empty middle.
            if (groups.Count == 1) return groups[0];
            if (groups.Count == 2) return string.Empty;
            // Example: "a1b22c333d4" gives the groups 1, 22, 333 and 4, so the middle is "22 333".
            return string.Join(" ", groups.GetRange(1, groups.Count - 2).ToArray());
        }

        /// <summary>
        /// Writes a group of digits from each cell of the selection whose text
        /// begins and ends as asked, into the cell to its right or into the
        /// cell itself, as text or as a number.
        /// </summary>
        public static Outcome ExtractNumbers(Excel.Range selection, Ends start, Ends end, Which which, bool toRight, bool asText)
        {
            Outcome done = new Outcome();

            foreach (Visited visit in Sel.Each(Sel.InUse(selection), false))
            {
                if (visit.Value == null) continue;
                if (visit.IsError) continue;

                string content = visit.Text;
                if (content.Length == 0) continue;
                // The ends are tested on the shown text, so a formatted number is judged as it
                // appears.
                if (!Fits(content[0], start) || !Fits(content[content.Length - 1], end)) continue;

                // A formula is only written over when the number is written beside it.
                if (!toRight && visit.HasFormula) { done.Formulas += 1; continue; }

                Excel.Range target = toRight ? Sel.Beside(visit.Cell, 1) : visit.Cell;
                if (target == null) { done.Skipped += 1; continue; }

                string number = NumberGroup(content, which);
                if (number.Length == 0)
                {
                    // When writing beside the cell, a text without digits clears the old result
                    // there; in place, the cell is kept.
                    if (toRight) target.ClearContents();
                    continue;
                }

                if (asText)
                {
                    // The text format keeps leading zeros such as "007".
                    target.NumberFormat = "@";
                    target.Value2 = number;
                }
                else
                {
                    // Middle groups are joined by spaces, so they are removed before parsing. "12
                    // 34" becomes 1234.
                    target.Value2 = double.Parse(number.Replace(" ", string.Empty),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>True where a character may begin or end a group the end names.</summary>
        static bool Fits(char ch, Ends ends)
        {
            bool digit = ch >= '0' && ch <= '9';
            // With NotDigit, the comparison with false makes only non-digits fit.
            return ends == Ends.Anything || (ends == Ends.Digit) == digit;
        }

        /// <summary>
        /// Moves every date in the selection a number of days along, which
        /// may be negative.
        /// </summary>
        public static Outcome AddDays(Excel.Range selection, int days)
        {
            Outcome done = new Outcome();
            if (days == 0) return done;

            // True makes Each give dates as DateTime, which the test below needs.
            foreach (Visited visit in Sel.Each(Sel.VisibleInUse(selection), true))
            {
                if (!(visit.Value is DateTime)) continue;

                if (visit.HasFormula) { done.Formulas += 1; continue; }

                Excel.Range cell = visit.Cell;
                DateTime was = (DateTime)visit.Value;

                DateTime moved = was.AddDays(days);
                // The date is stored as its serial number, so the cell's format stays as it was.
                cell.Value2 = moved.ToOADate();
                done.Changed += 1;
            }
            return done;
        }

        /// <summary>What the first or last character of a text must be.</summary>
        public enum Ends
        {
            Anything = 0,
            Digit = 1,
            NotDigit = 2,
        }

        /// <summary>Which spaces are taken away.</summary>
        public enum Spaces
        {
            AtEnds = 0,
            AtEndsAndDoubled = 1,
            All = 2,
        }

        /// <summary>Which group of digits is taken.</summary>
        public enum Which
        {
            First = 0,
            Middle = 1,
            Last = 2,
        }
    }
}
