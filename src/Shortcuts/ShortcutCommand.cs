using System.Collections.Generic;
using System.Xml.Linq;

namespace ZenraRo.Shortcuts
{
    /// <summary>
    /// A tool that can have a shortcut, as the ribbon shows it: its id, its
    /// label, where it is and its tip.
    /// </summary>
    public sealed class ShortcutCommand
    {
        private static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2009/07/customui";

        public ShortcutCommand(string id, string label, string place, string tip)
        {
            Id = id;
            Label = label ?? string.Empty;
            Place = place ?? string.Empty;
            Tip = tip ?? string.Empty;
        }

        /// <summary>The tool's id, the id of its ribbon button.</summary>
        public string Id { get; }

        /// <summary>The label on the tool's button.</summary>
        public string Label { get; }

        /// <summary>The tab and group the button is in, as "Selnoren Edit, Cells".</summary>
        public string Place { get; }

        /// <summary>What the tool does, without a final period; empty when the button has no tip.</summary>
        public string Tip { get; }

        /// <summary>
        /// One command for each id that has a button in the ribbon XML, in the
        /// order of the ids; an id with no button is left out.
        /// </summary>
        public static List<ShortcutCommand> FromRibbon(string ribbonXml, IEnumerable<string> ids)
        {
            // Only buttons on the ribbon count, not those of the backstage or of context menus;
            // when an id is there twice the first button is taken.
            Dictionary<string, XElement> buttons = new Dictionary<string, XElement>();
            foreach (XElement ribbon in XDocument.Parse(ribbonXml).Descendants(Ui + "ribbon"))
            {
                foreach (XElement button in ribbon.Descendants(Ui + "button"))
                {
                    string id = (string)button.Attribute("id");
                    if (id != null && !buttons.ContainsKey(id))
                    {
                        buttons.Add(id, button);
                    }
                }
            }

            List<ShortcutCommand> commands = new List<ShortcutCommand>();
            foreach (string id in ids)
            {
                XElement button;
                if (id != null && buttons.TryGetValue(id, out button))
                {
                    commands.Add(new ShortcutCommand(id, (string)button.Attribute("label") ?? id,
                        PlaceOf(button), TipOf(button)));
                }
            }
            return commands;
        }

        /// <summary>
        /// "Tab, Group" for the nearest group and tab round the button; a
        /// button in a menu or a split button is placed by its group.
        /// </summary>
        private static string PlaceOf(XElement button)
        {
            string tab = null;
            string group = null;
            foreach (XElement outer in button.Ancestors())
            {
                if (group == null && outer.Name == Ui + "group")
                {
                    group = (string)outer.Attribute("label");
                }
                else if (tab == null && outer.Name == Ui + "tab")
                {
                    tab = (string)outer.Attribute("label");
                }
            }
            if (string.IsNullOrEmpty(tab))
            {
                return group ?? string.Empty;
            }
            return string.IsNullOrEmpty(group) ? tab : tab + ", " + group;
        }

        /// <summary>The screentip, or the supertip when there is none, without a final period.</summary>
        private static string TipOf(XElement button)
        {
            string tip = (string)button.Attribute("screentip");
            if (string.IsNullOrWhiteSpace(tip))
            {
                tip = (string)button.Attribute("supertip");
            }
            if (tip == null)
            {
                return string.Empty;
            }
            // The window puts its own period after the tip.
            return tip.Trim().TrimEnd('.').TrimEnd();
        }
    }
}
