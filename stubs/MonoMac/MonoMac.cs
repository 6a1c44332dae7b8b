// Stand-in for MonoMac (Apple's AppKit and Foundation), which no registry here serves and whose
// Mac host these machines lack. Plain: just enough for the Mac flow of Program.cs to run over Windows Forms.
using WinForms = System.Windows.Forms;

namespace MonoMac.Foundation
{
    /// <summary>
    /// Base class of the AppKit objects
    /// </summary>
    public class NSObject
    {
    }
}

namespace MonoMac.AppKit
{
    using MonoMac.Foundation;

    /// <summary>
    /// The Mac application: runs the message loop until its last window closes
    /// </summary>
    public class NSApplication : NSObject
    {
        public static readonly NSApplication SharedApplication = new NSApplication();

        private WinForms.ApplicationContext context;

        public void Run()
        {
            context = new WinForms.ApplicationContext();
            WinForms.Application.Idle += QuitAfterLastWindow;
            WinForms.Application.Run(context);
            WinForms.Application.Idle -= QuitAfterLastWindow;
        }

        // A Mac app quits once its last window is closed
        private void QuitAfterLastWindow(object sender, System.EventArgs e)
        {
            if (WinForms.Application.OpenForms.Count == 0)
                Stop(this);
        }

        public void Stop(NSObject sender)
        {
            if (context != null)
                context.ExitThread();
        }

        public void Terminate(NSObject sender)
        {
            Stop(sender);
        }
    }

    /// <summary>
    /// The native window of an Eto form
    /// </summary>
    public class NSWindow : NSObject
    {
        public bool ReleasedWhenClosed { get; set; }
    }
}

// Named by Program.cs, nothing in them is called
namespace MonoMac.ObjCRuntime { }
namespace MonoMac.CoreAnimation { }
namespace MonoMac.CoreGraphics { }
