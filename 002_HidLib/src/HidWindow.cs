using System.Windows.Forms;

namespace HidLib
{
    internal delegate void WinProcEventHandler(ref Message m);

    /// <summary>
    /// A hidden window whose handle receives WM_DEVICECHANGE. Every message it gets is passed to
    /// OnWinProc; messages arrive only while the creating thread pumps messages.
    /// </summary>
    internal sealed class HidWindow : NativeWindow
    {
        public event WinProcEventHandler OnWinProc;

        public HidWindow()
        {
            // Default CreateParams give a window without WS_VISIBLE, so it is never shown.
            CreateHandle(new CreateParams());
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

        public void Close()
        {
            DestroyHandle();
        }
    }
}
