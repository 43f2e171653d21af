using System.Runtime.InteropServices;

namespace ZenraRo
{
    /// <summary>
    /// The members of the automation object that other programs call through COM.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISelnorenTools
    {
        bool RibbonLoaded { get; }
        bool ShowTab(string tabId);
        string Tools { get; }
        string FunctionsLoadedAt { get; }
        string FunctionsLoadedFrom { get; }
        string PetroleumCalculators { get; }
        string CheckPetroleum();
        bool RunTool(string id);
        void RunShortcut(int number);
        string KeyboardShortcuts { get; }
        string TryShortcut(string id, string keys);
    }
}
