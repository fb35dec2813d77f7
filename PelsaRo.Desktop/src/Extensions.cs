using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    public static class Extensions
    {
        /// <summary>
        /// Invoke blocks until the action has run, and exceptions from it reach the caller.
        /// A control without a window handle yet is asked through its nearest parent that has one,
        /// as Windows does; Mono would answer false for it on any thread.
        /// </summary>
        public static void InvokeIfRequired(this Control control, MethodInvoker action)
        {
            while (!control.IsHandleCreated && control.Parent != null) control = control.Parent;
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }

        }
    }
}
