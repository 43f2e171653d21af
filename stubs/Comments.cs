// A stand-in of Excel, so that the add-in runs off Windows: cell comments.
using System;
using System.Collections;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The comments of a sheet, by position: row by row.</summary>
    public sealed class Comments : IEnumerable
    {
        readonly Worksheet sheet;

        internal Comments(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public int Count => sheet.cells.Values.Count(cell => cell.Note != null);

        public IEnumerator GetEnumerator() => sheet.cells.Values.Where(cell => cell.Note != null)
            .OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).Select(cell => cell.Note).ToList().GetEnumerator();
    }

    /// <summary>A comment on a cell: its text, and the box that shows it.</summary>
    public sealed class Comment
    {
        internal Worksheet Sheet;
        readonly Cell home;
        readonly string text;
        internal double size = 9;
        internal bool autoSize;

        internal Comment(Worksheet sheet, Cell home, string text)
        {
            Sheet = sheet;
            this.home = home;
            this.text = text;
        }

        /// <summary>The cell the comment is on.</summary>
        public dynamic Parent => new Range(Sheet, new Rect(home.Row, home.Column, home.Row, home.Column));

        public string Text() => text;

        public Shape Shape => new Shape(new TextFrame(this));

        internal Comment Clone(Cell into) => new Comment(Sheet, into, text) { size = size, autoSize = autoSize };
    }

    /// <summary>The box a comment is shown in.</summary>
    public sealed class Shape
    {
        internal Shape(TextFrame frame)
        {
            TextFrame = frame;
        }

        public TextFrame TextFrame { get; }
    }

    /// <summary>The text of a comment's box: its font size, and whether the box fits the text.</summary>
    public sealed class TextFrame
    {
        readonly Comment comment;

        internal TextFrame(Comment comment)
        {
            this.comment = comment;
        }

        /// <summary>The comment's text, whose Font.Size is the size of all of it.</summary>
        public Characters Characters(object Start = null, object Length = null) => new Characters(new Font(
            property => property == "Size" ? comment.size : (object)null,
            (property, value) =>
            {
                if (property != "Size")
                    throw new NotSupportedException("The stand-in keeps only the size of a comment's text.");
                comment.Sheet.Edit();
                comment.size = Convert.ToDouble(value);
            }));

        public bool AutoSize
        {
            get => comment.autoSize;
            set
            {
                comment.Sheet.Edit();
                comment.autoSize = value;
            }
        }
    }
}
