using System;

namespace ZenraRo.Tools
{
    /// <summary>
    /// What a tool did: the cells (or rows, names, sheets) it changed, the
    /// cells with a formula it left alone, and those it had to skip.
    /// </summary>
    struct Outcome
    {
        public int Changed;
        public int Formulas;
        public int Skipped;
    }

    /// <summary>
    /// The facts Selection Info shows: sizes counted over the union of the
    /// areas, and what the filled cells hold.
    /// </summary>
    sealed class SelectionFacts
    {
        public long Cells;
        public long Rows;
        public long Columns;
        public int Areas;
        public int Sheets;
        public int Filled;
        public int Numbers;
        public int Unique;
        public double Sum;
    }
}
