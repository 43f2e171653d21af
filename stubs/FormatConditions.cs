// A stand-in of Excel, so that the add-in runs off Windows: conditional-format rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The rules of a sheet that apply to a range, in priority order; the whole list for Cells.</summary>
    public sealed class FormatConditions : IEnumerable
    {
        readonly Range range;

        internal FormatConditions(Range range)
        {
            this.range = range;
        }

        List<FormatCondition> Applying => range.Sheet.rules
            .Where(rule => rule.appliesTo.Any(a => range.Rects.Any(r => r.Meet(a) != null))).ToList();

        public int Count => Applying.Count;

        /// <summary>The rule at a place in the list, counted from 1.</summary>
        public dynamic Item(object Index)
        {
            List<FormatCondition> rules = Applying;
            int at = Convert.ToInt32(Index);
            return at >= 1 && at <= rules.Count ? rules[at - 1] : throw Refs.Fail("The index is out of range.");
        }

        /// <summary>Adds an expression rule that applies to the range, first in priority.</summary>
        public FormatCondition Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null,
            object String = null, object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            string formula = Formula1 as string;
            if (Type != XlFormatConditionType.xlExpression || string.IsNullOrEmpty(formula))
                throw Refs.Fail("Add method of FormatConditions class failed");
            range.Sheet.Edit();
            FormatCondition rule = new FormatCondition(range.Sheet, (int)Type, formula.StartsWith("=") ? formula : "=" + formula, range.Rects);
            range.Sheet.rules.Insert(0, rule);
            return rule;
        }

        public IEnumerator GetEnumerator() => Applying.GetEnumerator();
    }

    /// <summary>One conditional-format rule: its formula, the cells it applies to and the look it gives.</summary>
    public sealed class FormatCondition
    {
        internal readonly Worksheet Sheet;
        internal List<Rect> appliesTo;
        readonly int type;
        readonly string formula;
        internal bool stopIfTrue;
        internal int fill = Values.NoFill;
        internal Dictionary<string, object> font = new Dictionary<string, object>();

        internal FormatCondition(Worksheet sheet, int type, string formula, IEnumerable<Rect> appliesTo)
        {
            Sheet = sheet;
            this.type = type;
            this.formula = formula;
            this.appliesTo = appliesTo.ToList();
        }

        /// <summary>Checks that the rule is still on its sheet and may be changed there; gives the value back.</summary>
        T Change<T>(T value)
        {
            Live();
            Sheet.Edit();
            return value;
        }

        void Change() => Change(0);

        /// <summary>What the rule has, once it is checked that the rule was not deleted.</summary>
        T Live<T>(T value) => Sheet.rules.Contains(this) ? value : throw Refs.Fail("The rule has been deleted.");

        void Live() => Live(0);

        public int Type => Live(type);
        public string Formula1 => Live(formula);
        public Range AppliesTo => Live(new Range(Sheet, appliesTo));

        public bool StopIfTrue
        {
            get => Live(stopIfTrue);
            set => stopIfTrue = Change(value);
        }

        public Interior Interior => new Interior(() => fill, value => fill = Change(value));

        public Font Font => new Font(property => font.TryGetValue(property, out object value) ? value : null,
            (property, value) => font[property] = Change(value));

        public void ModifyAppliesToRange(Range Range)
        {
            if (Range == null || Range.Sheet != Sheet)
                throw Refs.Fail("ModifyAppliesToRange method of FormatCondition class failed");
            Change();
            appliesTo = Range.Rects.ToList();
        }

        public void SetFirstPriority()
        {
            Change();
            Sheet.rules.Remove(this);
            Sheet.rules.Insert(0, this);
        }

        public void SetLastPriority()
        {
            Change();
            Sheet.rules.Remove(this);
            Sheet.rules.Add(this);
        }

        public void Delete()
        {
            Change();
            Sheet.rules.Remove(this);
        }

        internal FormatCondition Clone(Worksheet sheet) => new FormatCondition(sheet, type, formula, appliesTo)
            { stopIfTrue = stopIfTrue, fill = fill, font = new Dictionary<string, object>(font) };
    }
}
