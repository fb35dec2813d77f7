using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// A progress or status message that NotificationIcon.Notify hands to its subscribers.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public string Message { get; set; } = string.Empty;
        public ToolTipIcon NotificationIcon { get; set; } = ToolTipIcon.None;
    }
}
