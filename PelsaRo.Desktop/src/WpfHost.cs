/*
 * Keeps one WPF floating bar window for the desktop app and lets callers show, hide and reorient
 * it from any thread. EnsureStarted runs once: it creates the WPF Application if none exists, sets
 * it to shut down only when told to, and makes the first window. Each call on the window is sent
 * to the window's dispatcher thread when the caller is on another thread. Shutdown closes the
 * window, ends the WPF application and clears the started flag so that EnsureStarted can run
 * again.
 */
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace PelsaRo.Desktop
{
    internal static class WpfFloatingBarHost
    {
        private static readonly object _sync = new object();
        private static bool _started;
        private static FloatingBarWindow _floatingBar;

        /// <summary>
        /// The unlocked check is a fast path. The second check under _sync stops two threads that
        /// both saw false from each creating an Application and a window.
        /// </summary>
        public static void EnsureStarted()
        {
            if (_started)
            {
                return;
            }

            lock (_sync)
            {
                if (_started)
                {
                    return;
                }

                if (WpfApplication.Current == null)
                {
                    // Constructing an Application sets Application.Current, which the next line
                    // depends on.
                    new WpfApplication();
                }

                // OnExplicitShutdown keeps the WPF application alive when the bar is hidden or
                // closed, so only Shutdown ends it.
                WpfApplication.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _floatingBar = new FloatingBarWindow();
                _started = true;
            }
        }

        /// <summary>
        /// Returns false when no window has been created yet.
        /// </summary>
        public static bool IsFloatingBarVisible => _floatingBar?.IsVisible == true;

        public static void ShowFloatingBar()
        {
            var window = GetOrCreateWindow();
            if (window == null)
            {
                return;
            }

            // A WPF window may only be used on its own dispatcher thread. Invoke runs the call
            // there and blocks until it finishes.
            if (window.Dispatcher.CheckAccess())
            {
                ShowInternal(window);
            }
            else
            {
                window.Dispatcher.Invoke(() => ShowInternal(window));
            }
        }

        public static void HideFloatingBar()
        {
            // Unlike ShowFloatingBar, this reads the field directly, so hiding never starts WPF or
            // creates a window.
            var window = _floatingBar;
            if (window == null)
            {
                return;
            }

            if (window.Dispatcher.CheckAccess())
            {
                if (window.IsVisible)
                {
                    window.Hide();
                }
            }
            else
            {
                window.Dispatcher.Invoke(() =>
                {
                    if (window.IsVisible)
                    {
                        window.Hide();
                    }
                });
            }
        }

        public static void SetFloatingBarOrientation(bool vertical)
        {
            var window = GetOrCreateWindow();
            if (window == null)
            {
                return;
            }

            if (window.Dispatcher.CheckAccess())
            {
                window.UpdateOrientation(vertical);
            }
            else
            {
                window.Dispatcher.Invoke(() => window.UpdateOrientation(vertical));
            }
        }

        private static FloatingBarWindow GetOrCreateWindow()
        {
            EnsureStarted();
            // Only a closed window is replaced, so the instance made in EnsureStarted keeps what
            // was set on it before it was first shown.
            if (_floatingBar == null || _floatingBar.IsClosed)
            {
                _floatingBar = new FloatingBarWindow();
            }

            return _floatingBar;
        }

        /// <summary>
        /// Shows the window only if it is hidden and restores it from minimized. It then makes the
        /// window topmost and activates it so it comes to the front.
        /// </summary>
        private static void ShowInternal(FloatingBarWindow window)
        {
            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Topmost = true;
            window.Activate();
        }

        public static void Shutdown()
        {
            lock (_sync)
            {
                // Exceptions from closing or shutting down are swallowed. If one is thrown,
                // _started stays true.
                try
                {
                    if (_floatingBar != null)
                    {
                        if (_floatingBar.Dispatcher.CheckAccess())
                        {
                            _floatingBar.Close();
                        }
                        else
                        {
                            _floatingBar.Dispatcher.Invoke(() => _floatingBar.Close());
                        }

                        // The field is cleared so that GetOrCreateWindow builds a fresh window
                        // after a restart.
                        _floatingBar = null;
                    }

                    WpfApplication.Current?.Shutdown();
                    _started = false;
                }
                catch
                {
                }
            }
        }
    }
}
