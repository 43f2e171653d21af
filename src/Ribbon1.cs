/*
 * Serves the ribbon XML, read once from an embedded resource and cached in a static field. Office
 * asks for it through GetCustomUI, then hands over the ribbon object in Ribbon_Load, and
 * ActivateTab needs that object. The click callbacks pass the control's id or tag on to the tools,
 * the petroleum window, the shortcuts or help. Tab lookups parse the cached XML again on each
 * call.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using ZenraRo.Shortcuts;
using ZenraRo.Tools;
using Office = Microsoft.Office.Core;

namespace ZenraRo
{
    /// <summary>
    /// The add-in's ribbon: its XML, and the callbacks Office makes for its controls.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon1 : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Elements are matched by name in this customUI namespace, so tabs written in any other
        /// namespace are not found.
        /// </summary>
        private static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2009/07/customui";
        /// <summary>
        /// Static, so every instance shares the one copy read from the resource.
        /// </summary>
        private static string definition;
        private Office.IRibbonUI ribbon;

        /// <summary>The ribbon XML, shipped as an embedded resource.</summary>
        public static string Definition
        {
            get
            {
                if (definition == null)
                    using (StreamReader reader = new StreamReader(
                        typeof(Ribbon1).Assembly.GetManifestResourceStream("ZenraRo.Ribbon1.xml")))
                        definition = reader.ReadToEnd();
                return definition;
            }
        }

        /// <summary>True once Office has loaded the ribbon.</summary>
        public bool IsLoaded => ribbon != null;

        /// <summary>
        /// ribbonID is ignored: the same XML is returned whatever Office asks for.
        /// </summary>
        public string GetCustomUI(string ribbonID) => Definition;

        /// <summary>Brings the tab forward; false for a tab the ribbon does not have.</summary>
        public bool ActivateTab(string tabId)
        {
            // False both before Ribbon_Load has run and for an id that no tab element in the XML
            // carries.
            if (ribbon == null || TabOf(tabId) == null)
                return false;
            ribbon.ActivateTab(tabId);
            return true;
        }

        // ---------------------------------------------------------------- callbacks

        public void Ribbon_Load(Office.IRibbonUI ribbonUI) => ribbon = ribbonUI;

        /// <summary>
        /// The button's id names the tool to run.
        /// </summary>
        public void OnTool_Click(Office.IRibbonControl control) => ToolCommands.Run(control.Id);

        /// <summary>
        /// The button's tag, not its id, names the function to insert.
        /// </summary>
        public void OnFunction_Click(Office.IRibbonControl control) => ToolCommands.InsertFunction(control.Tag);

        public void OnPetroleum_Click(Office.IRibbonControl control) => Globals.ThisAddIn.OpenPetroleum(control.Id);

        /// <summary>
        /// TabHolding uses First twice, so it throws InvalidOperationException for an id missing
        /// from the XML or a control with no tab above it.
        /// </summary>
        public void OnShortcuts_Click(Office.IRibbonControl control) =>
            Globals.ThisAddIn.ShowShortcuts(TabHolding(control.Id));

        public void OnHelp_Click(Office.IRibbonControl control) =>
            TabHelpForm.ShowFor(TabHolding(control.Id), Definition, new ExcelWindow(Globals.ThisAddIn.Application.Hwnd));

        /// <summary>
        /// pressed is the toggle's new state after the click.
        /// </summary>
        public void OnHighlighter_Click(Office.IRibbonControl control, bool pressed) =>
            Globals.ThisAddIn.SetHighlighting(pressed);

        /// <summary>
        /// Office calls this for the toggle's state, so it reports the add-in's current setting.
        /// </summary>
        public bool GetHighlighter_Pressed(Office.IRibbonControl control) => Globals.ThisAddIn.Highlighting;

        /// <summary>
        /// Office asks for the image, and ShortcutIcon.Of is asked for a 32 px one.
        /// </summary>
        public Bitmap GetShortcuts_Image(Office.IRibbonControl control) => ShortcutIcon.Of(32);

        /// <summary>
        /// Returns null when no tab has this id.
        /// </summary>
        private static XElement TabOf(string tabId) =>
            XDocument.Parse(Definition).Descendants(Ui + "tab").FirstOrDefault(tab => (string)tab.Attribute("id") == tabId);

        /// <summary>The id of the tab a control is on.</summary>
        private static string TabHolding(string controlId) =>
            (string)XDocument.Parse(Definition).Descendants().First(element => (string)element.Attribute("id") == controlId)
                .Ancestors(Ui + "tab").First().Attribute("id");
    }
}
