using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZenraRo.Petroleum
{
    /// <summary>
    /// How single cells and cell blocks are read from and written to a worksheet.
    /// </summary>
    public static class CellExchange
    {
        public static double? Number( Excel.Range cell )
        {
            // Only the top-left cell of a larger range is read.
            object v = ( (Excel.Range)cell.Cells[ 1, 1 ] ).Value2;
            if ( v is double d )
                return d;
            // Text is tried in the user's culture first, thousands separators allowed where Styles
            // finds them in their places, then in the invariant culture, so "1.5" still reads where
            // the comma is the decimal sign.
            if ( v is string t &&
                 ( double.TryParse( t, Styles( t ), CultureInfo.CurrentCulture, out double n ) ||
                   double.TryParse( t, NumberStyles.Float, CultureInfo.InvariantCulture, out n ) ) )
                return n;
            // Empty cells, booleans, errors and unparsable text all answer null.
            return null;
        }

        /// <summary>
        /// How text is read in the user's culture: with thousands separators only where each
        /// stands before a group of three digits, as in "1,234.5" or "1.234,5". "1.5" is then
        /// not read as 15 where the point separates thousands, and falls to the invariant culture.
        /// </summary>
        internal static NumberStyles Styles( string text )
        {
            NumberFormatInfo format = CultureInfo.CurrentCulture.NumberFormat;
            string grouped = @"^\s*[-+]?\d{1,3}(" + Regex.Escape( format.NumberGroupSeparator ) + @"\d{3})+(" +
                             Regex.Escape( format.NumberDecimalSeparator ) + @"\d*)?([eE][-+]?\d+)?\s*$";
            return Regex.IsMatch( text, grouped ) ? NumberStyles.Float | NumberStyles.AllowThousands : NumberStyles.Float;
        }

        /// <summary>
        /// The numbers a selection reads as, area by area and row by row, at most
        /// <paramref name="most"/> of them.  Only the part of each area inside the
        /// sheet's used range is read, so a selection of whole rows or columns does not
        /// have the whole breadth of the spreadsheet read for the asking.
        /// </summary>
        public static List<double> Numbers( Excel.Range selection, int most )
        {
            List<double> numbers = new List<double>();
            Excel.Worksheet sheet = selection.Worksheet;
            Excel.Range filled = sheet.UsedRange;
            foreach ( Excel.Range area in selection.Areas )
            {
                // Checked before each area too, so no further areas are read once the limit is
                // met; with most at zero or below nothing is read.
                if ( numbers.Count >= most )
                    break;
                // The part of this area that the sheet has something to say for:
                Excel.Range inUse = sheet.Application.Intersect( area, filled );
                if ( inUse == null )
                    continue;
                object v = inUse.Value2;
                // A single-cell range gives Value2 as a scalar, not an array; Excel's arrays are
                // 1-based, hence the bounds are read, not assumed.
                if ( !( v is object[,] block ) )
                    Add( numbers, v );
                else
                    for ( int i = block.GetLowerBound( 0 ); i <= block.GetUpperBound( 0 ) && numbers.Count < most; i++ )
                        for ( int j = block.GetLowerBound( 1 ); j <= block.GetUpperBound( 1 ) && numbers.Count < most; j++ )
                            Add( numbers, block[ i, j ] );
            }

            return numbers;
        }

        static void Add( List<double> numbers, object v )
        {
            if ( v is double d )
                numbers.Add( d );
        }

        /// <summary>
        /// Whether the cells a block would cover hold anything.
        /// Writes nothing and overwrites nothing.
        /// </summary>
        public static bool HoldsSomething( Excel.Range at, int rows, int columns )
        {
            Excel.Range block = Block( at, rows, columns );
            // CountA counts any non-empty cell, text, errors and formulas returning "" included,
            // not just numbers.
            return at.Application.WorksheetFunction.CountA( block ) > 0;
        }

        /// <summary>
        /// Writes a block of cells at the corner, and answers the block it wrote.  A 
        /// block's rows may run unequal, and the sheet is written a whole block at a
        /// time, each row the width of the widest.
        /// </summary>
        public static Excel.Range Write( Excel.Range at, IList<object[]> rows )
        {
            int columns = 0;
            foreach ( object[] row in rows )
                columns = Math.Max( columns, row.Length );
            Excel.Worksheet sheet = at.Worksheet;
            if ( sheet.ProtectContents )
                throw new InvalidOperationException( "This sheet is protected. Unprotect it first." );
            Excel.Range corner = (Excel.Range)at.Cells[ 1, 1 ];
            // Rows.Count and Columns.Count give the sheet's full size, so a block that would run
            // past the last row or column is refused here before anything is written.
            if ( corner.Row + rows.Count - 1 > sheet.Rows.Count ||
                 corner.Column + columns - 1 > sheet.Columns.Count )
                throw new InvalidOperationException( "There is not enough room on the sheet from that cell on." );

            // Cells a short row leaves unset stay null in the array, and writing null through
            // Value2 empties those cells, so short rows clear whatever the widest row's span held
            // before.
            object[,] values = new object[ rows.Count, columns ];
            for ( int row = 0; row < rows.Count; row++ )
                for ( int column = 0; column < rows[ row ].Length; column++ )
                    values[ row, column ] = rows[ row ][ column ];
            Excel.Range covered = Block( corner, rows.Count, columns );
            covered.Value2 = values;
            return covered;
        }

        static Excel.Range Block( Excel.Range at, int rows, int columns ) =>
            ( (Excel.Range)at.Cells[ 1, 1 ] ).Resize[ rows, columns ];
    }
}
