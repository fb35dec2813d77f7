using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// The tray's way to the WPF floating bar (WpfFloatingBarHost). Where WPF can't be loaded (Mono
    /// has no PresentationFramework) the first call finds that out, the tray carries on without the
    /// floating bar, and later calls do nothing. Each call reaches WPF through its own delegate,
    /// because a method that names a WPF type can't even be compiled there.
    /// </summary>
    internal static class WpfHost
    {
        private static bool _unavailable;

        public static void EnsureStarted() => Run(() => WpfFloatingBarHost.EnsureStarted());

        public static bool IsFloatingBarVisible
        {
            get
            {
                var visible = false;
                Run(() => visible = WpfFloatingBarHost.IsFloatingBarVisible);
                return visible;
            }
        }

        public static void ShowFloatingBar() => Run(() => WpfFloatingBarHost.ShowFloatingBar());

        public static void HideFloatingBar() => Run(() => WpfFloatingBarHost.HideFloatingBar());

        public static void SetFloatingBarOrientation(bool vertical) => Run(() => WpfFloatingBarHost.SetFloatingBarOrientation(vertical));

        public static void Shutdown() => Run(() => WpfFloatingBarHost.Shutdown());

        private static void Run(Action action)
        {
            if (_unavailable) return;
            try
            {
                action();
            }
            catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException)
            {
                _unavailable = true;
                Log.Write(LogLevel.Warning, "WPF is not available, so the floating bar is off: " + ex.Message);
            }
        }
    }
}
