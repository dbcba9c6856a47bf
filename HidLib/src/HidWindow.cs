using System.Windows.Forms;

namespace HidLib
{
    internal delegate void WinProcEventHandler(ref Message m);

    /// <summary>
    /// A hidden window whose handle receives WM_DEVICECHANGE. Every message it gets is passed to
    /// OnWinProc; messages arrive only while the creating thread pumps messages. A Form, not a bare
    /// NativeWindow: Mono cannot destroy the handle of a NativeWindow that belongs to no control.
    /// </summary>
    internal sealed class HidWindow : Form
    {
        public event WinProcEventHandler OnWinProc;

        public HidWindow()
        {
            // The form is never shown; its handle is created at once so that Handle can be registered.
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            var handler = OnWinProc;
            if (handler != null)
            {
                handler(ref m);
            }
            base.WndProc(ref m);
        }
    }
}
