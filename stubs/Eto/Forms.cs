// Stand-in for Eto.Forms, which no registry here serves: the members MacPatcher calls,
// handed on to Windows Forms, which Mono runs.
using System;
using System.ComponentModel;
using WinForms = System.Windows.Forms;

namespace Eto.Forms
{
    /// <summary>
    /// The application: runs the message loop of its main window
    /// </summary>
    public class Application
    {
        public static Application Instance { get; private set; }

        // Raised when the user asks to quit by closing the main window
        public event EventHandler<CancelEventArgs> Terminating;

        /// <summary>
        /// The platform argument is ignored and every control is a Windows Forms one, unlike Eto,
        /// which builds its controls through the platform it is given.
        /// </summary>
        public Application(Platform platform)
        {
            Instance = this;
        }

        public void Run(Form mainForm)
        {
            mainForm.NativeForm.FormClosing += (sender, e) =>
            {
                if (e.CloseReason != WinForms.CloseReason.UserClosing || Terminating == null)
                    return;
                var args = new CancelEventArgs();
                Terminating(this, args);
                e.Cancel = args.Cancel;
            };
            WinForms.Application.Run(mainForm.NativeForm);
        }
    }

    /// <summary>
    /// A control, wrapping its Windows Forms control
    /// </summary>
    public class Control : IDisposable
    {
        internal readonly WinForms.Control Native;

        protected Control(WinForms.Control native)
        {
            Native = native;
        }

        public bool Visible
        {
            set { Native.Visible = value; }
        }

        public void Dispose()
        {
            Native.Dispose();
        }
    }

    /// <summary>
    /// A window
    /// </summary>
    public class Form : Control
    {
        /// <summary>
        /// A bare NSWindow, tied to nothing on screen, so setting its properties changes no window,
        /// unlike Eto on Mac, where a form is backed by its own NSWindow.
        /// </summary>
        internal readonly MonoMac.AppKit.NSWindow MacWindow = new MonoMac.AppKit.NSWindow();

        public Form() : base(new WinForms.Form())
        {
        }

        internal WinForms.Form NativeForm
        {
            get { return (WinForms.Form)Native; }
        }

        public string Title
        {
            set { Native.Text = value; }
        }

        public Eto.Drawing.Size ClientSize
        {
            set { Native.ClientSize = new System.Drawing.Size(value.Width, value.Height); }
        }

        public Control Content
        {
            set
            {
                // Each set docks and adds another control next to any earlier one, unlike Eto,
                // where setting Content replaces the former content.
                value.Native.Dock = WinForms.DockStyle.Fill;
                Native.Controls.Add(value.Native);
            }
        }

        public void Show()
        {
            Native.Show();
        }

        public void Close()
        {
            NativeForm.Close();
        }
    }

    /// <summary>
    /// Lays its controls out one below the other
    /// </summary>
    public class DynamicLayout : Control
    {
        public DynamicLayout() : base(new WinForms.TableLayoutPanel { ColumnCount = 1, Padding = new WinForms.Padding(10) })
        {
        }

        public void Add(Control control)
        {
            control.Native.Anchor = WinForms.AnchorStyles.Left | WinForms.AnchorStyles.Right;
            Native.Controls.Add(control.Native);
        }
    }

    /// <summary>
    /// A line of text
    /// </summary>
    public class Label : Control
    {
        public Label() : base(new WinForms.Label { AutoSize = true })
        {
        }

        public string Text
        {
            set { Native.Text = value; }
        }
    }

    /// <summary>
    /// A progress bar
    /// </summary>
    public class ProgressBar : Control
    {
        public ProgressBar() : base(new WinForms.ProgressBar())
        {
        }

        public int MaxValue
        {
            set { ((WinForms.ProgressBar)Native).Maximum = value; }
        }

        public int Value
        {
            set { ((WinForms.ProgressBar)Native).Value = value; }
        }
    }

    /// <summary>
    /// A timer whose Elapsed event runs on the UI thread
    /// </summary>
    public class UITimer
    {
        private readonly WinForms.Timer timer = new WinForms.Timer();

        public event EventHandler<EventArgs> Elapsed;

        public UITimer()
        {
            timer.Tick += (sender, e) =>
            {
                if (Elapsed != null)
                    Elapsed(this, e);
            };
        }

        // Interval in seconds
        public double Interval
        {
            set { timer.Interval = (int)(value * 1000); }
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }
    }

    public enum DialogResult
    {
        Ok,
        Cancel,
        Yes,
        No
    }

    public enum MessageBoxButtons
    {
        OK,
        YesNo
    }

    public enum MessageBoxType
    {
        Information,
        Warning,
        Error
    }

    public enum MessageBoxDefaultButton
    {
        Default
    }

    /// <summary>
    /// Modal message boxes
    /// </summary>
    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton)
        {
            return Show(null, text, caption, buttons, type, defaultButton);
        }

        /// <summary>
        /// The defaultButton argument is ignored in this stub, unlike Eto, which uses it to choose
        /// the default button.
        /// </summary>
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton)
        {
            var nativeButtons = buttons == MessageBoxButtons.YesNo ? WinForms.MessageBoxButtons.YesNo : WinForms.MessageBoxButtons.OK;
            var icon = type == MessageBoxType.Error ? WinForms.MessageBoxIcon.Error
                : type == MessageBoxType.Warning ? WinForms.MessageBoxIcon.Warning
                : WinForms.MessageBoxIcon.Information;
            // The first button (Yes, OK) is the default
            var result = WinForms.MessageBox.Show(parent == null ? null : parent.Native, text, caption, nativeButtons, icon, WinForms.MessageBoxDefaultButton.Button1);
            return ToDialogResult(result);
        }

        internal static DialogResult ToDialogResult(WinForms.DialogResult result)
        {
            switch (result)
            {
                case WinForms.DialogResult.OK:
                    return DialogResult.Ok;
                case WinForms.DialogResult.Yes:
                    return DialogResult.Yes;
                case WinForms.DialogResult.No:
                    return DialogResult.No;
                default:
                    return DialogResult.Cancel;
            }
        }
    }

    /// <summary>
    /// A dialog to choose a folder
    /// </summary>
    public class SelectFolderDialog : IDisposable
    {
        private readonly WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog();

        // Shown as the dialog's description
        public string Title
        {
            set { dialog.Description = value; }
        }

        // The chosen folder
        public string Directory
        {
            get { return dialog.SelectedPath; }
        }

        public DialogResult ShowDialog(Control parent)
        {
            return MessageBox.ToDialogResult(dialog.ShowDialog(parent == null ? null : parent.Native));
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }
}
