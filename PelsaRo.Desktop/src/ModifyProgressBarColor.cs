using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// Sets the Windows progress-bar state: 1 normal (green), 2 error (red), 3 paused (yellow).
    /// </summary>
    internal static class ModifyProgressBarColor
    {
        private const int PBM_SETSTATE = 0x0410;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void SetState(ProgressBar progressBar, int state)
        {
            try
            {
                SendMessage(progressBar.Handle, PBM_SETSTATE, (IntPtr)state, IntPtr.Zero);
            }
            catch (TypeLoadException) // DllNotFoundException or EntryPointNotFoundException
            {
                // Without user32 or its entry point (Mono off Windows) the bar keeps its colour.
            }
        }
    }
}
