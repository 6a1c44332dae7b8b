// Stand-in for Eto's Mac platform helpers (Eto.Mac.Forms), which no registry here serves.
using Eto.Forms;
using MonoMac.Foundation;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// Gives the native Mac object behind a control
    /// </summary>
    public static class MacHelpers
    {
        // For a window, its NSWindow
        public static NSObject GetMacControl(this Control control)
        {
            var form = control as Form;
            return form != null ? form.MacWindow : null;
        }
    }
}
