using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    public static class Extensions
    {
        /// <summary>
        /// Invoke blocks until the action has run, and exceptions from it reach the caller.
        /// </summary>
        public static void InvokeIfRequired(this Control control, MethodInvoker action)
        {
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
