using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZenraRo.Petroleum;
using ZenraRo.Tools;

namespace ZenraRo {
    /// <summary>
    /// SelnorenTools automation object: the members that automation clients call through COM.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SelnorenToolsAutomation : StandardOleMarshalObject, ISelnorenTools {
        /// <summary>Whether the ribbon has been created and loaded.</summary>
        public bool RibbonLoaded => Globals.ThisAddIn.RibbonInstance != null
            && Globals.ThisAddIn.RibbonInstance.IsLoaded;

        /// <summary>Show the ribbon tab with this identifier.</summary>
        public bool ShowTab(string tabId) => Globals.ThisAddIn.RibbonInstance != null
            && Globals.ThisAddIn.RibbonInstance.ActivateTab(tabId);

        /// <summary>All tool identifiers, comma separated.</summary>
        public string Tools => string.Join(",", ToolCommands.Ids);

        /// <summary>When the functions finished loading.</summary>
        public string FunctionsLoadedAt => Globals.ThisAddIn.FunctionsLoadedAt;

        /// <summary>Where the functions were loaded from.</summary>
        public string FunctionsLoadedFrom => Globals.ThisAddIn.FunctionsLoadedFrom;

        /// <summary>All petroleum calculator identifiers, comma separated.</summary>
        public string PetroleumCalculators
        {
            get
            {
                var ids = new List<string>();
                // Ids keep the order in which Calculators.All yields them.
                foreach (var calculator in Calculators.All)
                    ids.Add(calculator.Id);

                // With no calculators this returns an empty string, not null.
                return string.Join(",", ids.ToArray());
            }
        }

        /// <summary>
        /// Check every petroleum calculator and report the result.
        /// </summary>
        public string CheckPetroleum()
        {
            // The form is created only for CheckAll and is disposed when the call returns or
            // throws.
            using (var form = new PetroleumForm(null, null, false, null)) {
                return form.CheckAll();
            }
        }

        /// <summary>Run a ribbon tool from outside Excel, as if its button were pressed.</summary>
        public bool RunTool(string id) {
            // Unless ToolCommands.AsksNothing accepts the id, nothing runs and the caller gets
            // false.
            if (!ToolCommands.AsksNothing(id))
                return false;

            // True is returned only after Run returns; an exception from Run propagates out of
            // RunTool.
            ToolCommands.Run(id);
            return true;
        }

        /// <summary>Run a tool's keyboard shortcut from outside Excel.</summary>
        public void RunShortcut(int number) => Globals.ThisAddIn.RunShortcut(number);

        /// <summary>The keyboard shortcuts in force.</summary>
        public string KeyboardShortcuts => Globals.ThisAddIn.ShortcutsInForce();

        /// <summary>Try to assign keys to a tool.</summary>
        public string TryShortcut(string id, string keys) => Globals.ThisAddIn.TryShortcut(id, keys);
    }
}
