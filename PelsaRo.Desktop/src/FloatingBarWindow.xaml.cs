using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Clipboard = System.Windows.Clipboard;
using Imaging = System.Windows.Media.Imaging;
using MImg = System.Drawing.Bitmap;
using Settings = PelsaRo.Desktop.Settings;

namespace PelsaRo.Desktop
{
    public partial class FloatingBarWindow : Window
    {
        private bool _isCollapsed;
        private bool _isVertical;
        private bool _initialised;

        private readonly DispatcherTimer _launchClickTimer;
        private bool _launchClickPending;
        private readonly DispatcherTimer _notificationRefreshTimer;
        private bool _isFetchingNotificationCount;
        private DateTime? _notificationBackoffUntilUtc;
        /// <summary>
        /// MinValue means no backoff is in progress.
        /// </summary>
        private DateTime _notificationBackoffStartedUtc = DateTime.MinValue;
        private const int DefaultNotificationIntervalSeconds = 300;
        private static readonly TimeSpan NotificationErrorBackoffDuration = TimeSpan.FromMinutes(5);

        private bool NotificationsEnabled => Settings.Current.NotificationsEnabled;
        /// <summary>
        /// Logged in means a non-blank OptBPT token is present.
        /// </summary>
        private bool IsLoggedIn => !String.IsNullOrWhiteSpace(NotificationIcon.OptBPT);

        // ---- Win32 double-click speed ----
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public FloatingBarWindow()
        {
            InitializeComponent();
            ImgLaunch.Source = Img(Properties.Resources._0_icon_32);
            ImgCurrentPatient.Source = Img(Properties.Resources._6_current_patient_32);
            ImgRegister.Source = Img(Properties.Resources._2_register_32);
            ImgFile.Source = Img(Properties.Resources._3_summary_32);
            ImgProcess.Source = Img(Properties.Resources._1_launch_32);
            ImgLink.Source = Img(Properties.Resources._5_link_32);

            if (!SupportsCurrentPatientLaunch())
                BtnLaunchCurrentPatient.Visibility = Visibility.Collapsed;

            // For these system types the register and file buttons are hidden.
            if (UsesBrowserSelection())
            {
                BtnRegister.Visibility = Visibility.Collapsed;
                BtnFile.Visibility = Visibility.Collapsed;
            }

            Loaded += FloatingBarWindow_Loaded;
            Closing += FloatingBarWindow_Closing;

            // A single click on the launch button is held for the system double-click time, so a
            // double click can toggle collapse instead of launching.
            _launchClickTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime())
            };
            _launchClickTimer.Tick += LaunchClickTimer_Tick;

            _notificationRefreshTimer = new DispatcherTimer();
            _notificationRefreshTimer.Tick += NotificationRefreshTimer_Tick;
            Settings.Current.PracticeContextChanged += Settings_PracticeContextChanged;

            BtnLaunch.ToolTip = NotificationIcon.GetLaunchDisplayText();
            // Rebuilt on every hover so the tooltip shows the current launch text.
            BtnLaunch.MouseEnter += (_, _) => BtnLaunch.ToolTip = NotificationIcon.GetLaunchDisplayText();
        }

        private static bool UsesBrowserSelection()
        {
            return Settings.Current.SystemType is SystemType.Google or SystemType.Script;
        }

        private static bool SupportsCurrentPatientLaunch()
        {
            return Settings.Current.SystemType is SystemType.Emis or SystemType.Vision or SystemType.Semble;
        }



        private async void FloatingBarWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyOrientation(Settings.Current.FloatingBarVertical, updateSettings: false);
            RestorePosition();
            _isCollapsed = Settings.Current.FloatingBarCollapsed;
            SetCollapsed(_isCollapsed, animate: false);
            // Set only after the stored orientation and collapsed state are applied. Until then
            // SetCollapsed never returns early, never animates and never saves, so loading the
            // window does not write settings back.
            _initialised = true;

            if (NotificationsEnabled)
            {
                // The first count is fetched before polling starts. ConfigureAwait(true) keeps the
                // timer start on the UI thread.
                await UpdateNotificationCountAsync().ConfigureAwait(true);
                StartNotificationPolling();
            }
            else
            {
                NotificationBadgeBorder.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Lets keyboard input reach this WPF window while a WinForms message loop with open
            // forms is running.
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                ElementHost.EnableModelessKeyboardInterop(this);
            }
        }

        private static Imaging.BitmapSource Img(MImg bmp)
        {
            // GetHbitmap returns a new GDI handle owned by the caller. The finally block frees it
            // even if the conversion throws.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                Imaging.BitmapSource src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, Imaging.BitmapSizeOptions.FromEmptyOptions());
                return src;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        // ---- Drag & Collapse/Expand ----
        private void Drag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove returns only when the mouse button is released, so the saved position is
            // the final one.
            DragMove();
            SaveSettings(includePosition: true);
        }

        private void ToggleCollapsed() => SetCollapsed(!_isCollapsed, animate: true);

        private void SetCollapsed(bool collapsed, bool animate)
        {
            // Before initialisation the requested state is always applied, even when it matches
            // the field, because the window has no sizes set yet.
            if (_initialised && collapsed == _isCollapsed)
                return;

            (double width, double height) = collapsed ? GetCollapsedSize() : GetExpandedSize();

            if (!animate || !_initialised)
            {
                BeginAnimation(WidthProperty, null);
                BeginAnimation(HeightProperty, null);
                Width = width;
                Height = height;

                AdditionalButtonsPanel.BeginAnimation(OpacityProperty, null);
                AdditionalButtonsPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
                AdditionalButtonsPanel.Opacity = collapsed ? 0 : 1;
                AdditionalButtonsPanel.IsHitTestVisible = !collapsed;
            }
            else
            {
                // During either animation the panel stays visible so the fade can be seen, but it
                // is not clickable. FinaliseAnimation sets the final visibility and hit-testing.
                AdditionalButtonsPanel.Visibility = Visibility.Visible;
                AdditionalButtonsPanel.IsHitTestVisible = false;

                DoubleAnimation fade = new()
                {
                    From = collapsed ? 1 : 0,
                    To = collapsed ? 0 : 1,
                    Duration = TimeSpan.FromMilliseconds(160),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                    FillBehavior = FillBehavior.Stop
                };

                // With FillBehavior.Stop the panel falls back to its local Opacity once the fade
                // ends. FinaliseAnimation then writes the final value.
                if (!collapsed)
                    AdditionalButtonsPanel.Opacity = 0;

                AdditionalButtonsPanel.BeginAnimation(OpacityProperty, fade);

                AnimateWindowSize(width, height, collapsed);
            }

            _isCollapsed = collapsed;
            if (_initialised)
                SaveSettings(includePosition: false);
        }

        private void AnimateWindowSize(double targetWidth, double targetHeight, bool collapsed)
        {
            DoubleAnimation? widthAnim = CreateAnimation(ActualWidth, targetWidth);
            DoubleAnimation? heightAnim = CreateAnimation(ActualHeight, targetHeight);

            // Neither dimension changes by half a pixel or more, so the final state is applied at
            // once. No Completed event would ever arrive.
            if (widthAnim is null && heightAnim is null)
            {
                FinaliseAnimation(targetWidth, targetHeight, collapsed);
                return;
            }

            // The counter is captured by the local function, so FinaliseAnimation runs once, after
            // the last running animation completes.
            int animationsRunning = 0;

            if (widthAnim is not null)
            {
                animationsRunning++;
                widthAnim.Completed += OnComplete;
                BeginAnimation(WidthProperty, widthAnim);
            }
            else
            {
                Width = targetWidth;
            }

            if (heightAnim is not null)
            {
                animationsRunning++;
                heightAnim.Completed += OnComplete;
                BeginAnimation(HeightProperty, heightAnim);
            }
            else
            {
                Height = targetHeight;
            }

            void OnComplete(object? sender, EventArgs e)
            {
                if (--animationsRunning is <= 0)
                    FinaliseAnimation(targetWidth, targetHeight, collapsed);
            }
        }

        private void FinaliseAnimation(double targetWidth, double targetHeight, bool collapsed)
        {
            // Removes any remaining animation on Width and Height so the local values set next
            // take effect.
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
            Width = targetWidth;
            Height = targetHeight;

            AdditionalButtonsPanel.BeginAnimation(OpacityProperty, null);
            AdditionalButtonsPanel.Opacity = collapsed ? 0 : 1;
            AdditionalButtonsPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            AdditionalButtonsPanel.IsHitTestVisible = !collapsed;
        }

        private static DoubleAnimation? CreateAnimation(double from, double to)
        {
            // A NaN or infinite start (for example an unmeasured size) is treated as already at
            // the target, which yields no animation.
            if (double.IsNaN(from) || double.IsInfinity(from))
                from = to;

            // Differences under half a pixel are not animated; null tells the caller to set the
            // value directly.
            if (Math.Abs(from - to) < 0.5)
                return null;

            return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
        }

        private (double width, double height) GetCollapsedSize() => MeasureWindowSize(collapsed: true);
        private (double width, double height) GetExpandedSize() => MeasureWindowSize(collapsed: false);

        /// <summary>
        /// Temporarily shows or hides the extra buttons and measures with unbounded space to get
        /// the natural size of either state. The real visibility is restored and the measure
        /// invalidated so the next layout pass uses it.
        /// </summary>
        private (double width, double height) MeasureWindowSize(bool collapsed)
        {
            Visibility previous = AdditionalButtonsPanel.Visibility;

            AdditionalButtonsPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            RootBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = RootBorder.DesiredSize;

            AdditionalButtonsPanel.Visibility = previous;
            RootBorder.InvalidateMeasure();

            return (size.Width, size.Height);
        }

        // ---- Orientation ----

        internal void UpdateOrientation(bool vertical)
        {
            ApplyOrientation(vertical, updateSettings: false);
        }

        private void ApplyOrientation(bool vertical, bool updateSettings)
        {
            // Layout is switched while collapsed, then the previous state is restored without
            // animation so the size is measured in the new orientation. Before initialisation the
            // first call takes the non-animated path and the restore is skipped; Loaded applies
            // the stored state afterwards.
            bool wasCollapsed = _isCollapsed;
            SetCollapsed(true, true);
            _isVertical = vertical;

            ButtonPanel.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            AdditionalButtonsPanel.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;

            ButtonPanel.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            ButtonPanel.VerticalAlignment = vertical ? VerticalAlignment.Top : VerticalAlignment.Center;

            UpdateDragHandleLayout(vertical);

            Thickness spacing = vertical ? new Thickness(4, 4, 4, 4) : new Thickness(4, 4, 4, 4);
            foreach (Button button in EnumerateButtons())
                button.Margin = spacing;

            if (_initialised)
                SetCollapsed(wasCollapsed, animate: false);

            if (updateSettings && _initialised)
                SaveSettings(includePosition: false);
        }

        private void UpdateDragHandleLayout(bool vertical)
        {
            if (vertical)
            {
                Grid.SetRow(DragHandle, 0);
                Grid.SetColumn(DragHandle, 0);
                Grid.SetRowSpan(DragHandle, 1);
                Grid.SetColumnSpan(DragHandle, 2);
                DragHandle.Width = double.NaN;
                DragHandle.Height = 4;
                DragHandle.HorizontalAlignment = HorizontalAlignment.Stretch;
                DragHandle.VerticalAlignment = VerticalAlignment.Top;

                Grid.SetRow(ButtonPanel, 1);
                Grid.SetColumn(ButtonPanel, 0);
                Grid.SetRowSpan(ButtonPanel, 1);
                Grid.SetColumnSpan(ButtonPanel, 2);
            }
            else
            {
                Grid.SetRow(DragHandle, 0);
                Grid.SetColumn(DragHandle, 0);
                Grid.SetRowSpan(DragHandle, 2);
                Grid.SetColumnSpan(DragHandle, 1);
                DragHandle.Width = 4;
                DragHandle.Height = double.NaN;
                DragHandle.HorizontalAlignment = HorizontalAlignment.Left;
                DragHandle.VerticalAlignment = VerticalAlignment.Stretch;

                Grid.SetRow(ButtonPanel, 0);
                Grid.SetColumn(ButtonPanel, 1);
                Grid.SetRowSpan(ButtonPanel, 2);
                Grid.SetColumnSpan(ButtonPanel, 1);
            }
        }

        private IEnumerable<Button> EnumerateButtons()
        {
            yield return BtnLaunch;
            foreach (Button child in AdditionalButtonsPanel.Children.OfType<Button>())
                yield return child;
        }

        // ---- Launch BP Browser ----
        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            if (_launchClickPending)
            {
                // This is the second click: collapse / expand.
                _launchClickTimer.Stop();
                _launchClickPending = false;
                ToggleCollapsed();
            }
            else
            {
                // This is the first click: defer until we are confident no
                // second click is coming.
                _launchClickPending = true;
                // Stop then Start restarts the interval from this click.
                _launchClickTimer.Stop();
                _launchClickTimer.Start();
            }

            // Marks the click as handled so it does not bubble further.
            e.Handled = true;
        }

        private void LaunchClickTimer_Tick(object? sender, EventArgs e)
        {
            // The timer fires once per pending click. The flag check covers a tick that arrives
            // after a second click has cleared it.
            _launchClickTimer.Stop();
            if (!_launchClickPending)
                return;

            _launchClickPending = false;
            FloatActions.LaunchBrowser();
        }

        private void LaunchCurrentPatient_Click(object sender, RoutedEventArgs e)
            => FloatActions.LaunchCurrentPatientBrowser();

        private void Register_Click(object sender, RoutedEventArgs e)
            => FloatActions.NewPtAction();

        private void FileRecord_Click(object sender, RoutedEventArgs e)
            => FloatActions.FileRecordAction_Wpf();

        private void ClinicalFiling_Click(object sender, RoutedEventArgs e)
            => FloatActions.ClinicalFilingAction_Wpf();

        private void CopySignupUrl_Click(object sender, RoutedEventArgs e)
            => FloatActions.GetPracShortURL_Wpf();

        /// <summary>
        /// Set once the window closes; the host then builds a new one.
        /// </summary>
        internal bool IsClosed { get; private set; }

        private void FloatingBarWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            IsClosed = true;
            // Detaches from the settings event so a closed window is no longer called. The host
            // then builds a new window.
            Settings.Current.PracticeContextChanged -= Settings_PracticeContextChanged;
            _notificationRefreshTimer.Stop();
            SaveSettings(includePosition: true);
        }

        private void StartNotificationPolling()
        {
            // Polling stops while notifications are disabled or no token is present. The fetch
            // itself shows a warning when not logged in.
            if (!NotificationsEnabled || !IsLoggedIn)
            {
                _notificationRefreshTimer.Stop();
                return;
            }

            // Without a configured interval the bar polls every 300 seconds. Values below 15 are
            // raised to 15, e.g. 5 becomes 15.
            int intervalSeconds = Settings.Current.PollingInterval ?? DefaultNotificationIntervalSeconds;
            if (intervalSeconds < 15)
                intervalSeconds = 15;

            _notificationRefreshTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            if (!_notificationRefreshTimer.IsEnabled)
                _notificationRefreshTimer.Start();
        }

        private async void NotificationRefreshTimer_Tick(object? sender, EventArgs e)
        {
            await UpdateNotificationCountAsync().ConfigureAwait(true);
        }

        private async void Settings_PracticeContextChanged(object? sender, EventArgs e)
        {
            // A practice change refreshes the count at once instead of waiting for the next tick.
            if (!NotificationsEnabled)
                return;
            await UpdateNotificationCountAsync().ConfigureAwait(true);
        }

        private async Task UpdateNotificationCountAsync()
        {
            if (!NotificationsEnabled)
            {
                Dispatcher.Invoke(() =>
                {
                    NotificationBadgeBorder.Visibility = Visibility.Collapsed;
                    NotificationWarningIcon.Visibility = Visibility.Collapsed;
                });
                return;
            }

            if (!IsLoggedIn)
            {
                Dispatcher.Invoke(ShowNotificationWarning);
                return;
            }
            if (IsNotificationBackoffActive())
            {
                Dispatcher.Invoke(ShowNotificationWarning);
                return;
            }

            if (_isFetchingNotificationCount)
                return;

            // Set on the UI thread before the await, so overlapping calls from the timer and from
            // practice changes are dropped while a request is running.
            _isFetchingNotificationCount = true;
            {
                try
                {
                    Progress<int> progress = new();
                    // With no current practice the query is empty. Otherwise the id is escaped,
                    // e.g. "a b" becomes "?practiceId=a%20b".
                    string practiceIdQuery = string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id)
                        ? string.Empty
                        : "?practiceId=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.Id);

                    // ConfigureAwait(false) lets the rest of the method run off the UI thread.
                    // That is why every UI change below goes through Dispatcher.Invoke.
                    Result<string> result = await WebAPI.TryAPI(
                        "api/clinician/notifications/count" + practiceIdQuery,
                        APIType.NotifyCount,
                        body: "",
                        progress).ConfigureAwait(false);

                    if (result.Success && !String.IsNullOrWhiteSpace(result.Data))
                    {
                        Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(result.Data);
                        // A missing or null unreadCount is shown as 0, which hides the badge.
                        int? unreadCount = data["unreadCount"]?.Value<int?>();
                        // A successful response clears any backoff.
                        _notificationBackoffUntilUtc = null;
                        _notificationBackoffStartedUtc = DateTime.MinValue;
                        Dispatcher.Invoke(() => UpdateNotificationBadge(unreadCount ?? 0));
                    }
                    else
                    {
                        Dispatcher.Invoke(ShowNotificationWarning);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, $"Problem getting Notification Count: {ex}");
                    // Only a refused connection starts the five-minute backoff. Other failures
                    // just show the warning and are retried on the next tick.
                    if (IsConnectionRefused(ex))
                    {
                        // Cache this failure so polling backs off while the API refuses connections.
                        _notificationBackoffStartedUtc = DateTime.UtcNow;
                        _notificationBackoffUntilUtc = _notificationBackoffStartedUtc.Add(NotificationErrorBackoffDuration);
                        Log.Write(
                            Microsoft.Extensions.Logging.LogLevel.Warning,
                            $"Notification count polling paused for {(int)NotificationErrorBackoffDuration.TotalMinutes} minutes due to connection refusal.");
                    }
                    Dispatcher.Invoke(ShowNotificationWarning);
                }
                finally
                {
                    _isFetchingNotificationCount = false;
                }
            }
        }

        private void UpdateNotificationBadge(int count)
        {
            NotificationWarningIcon.Visibility = Visibility.Collapsed;

            if (count > 0)
            {
                // Counts above 99 are capped, e.g. 150 shows "99+".
                NotificationBadgeText.Text = count > 99 ? "99+" : count.ToString();
                NotificationBadgeBorder.Visibility = Visibility.Visible;
            }
            else
            {
                NotificationBadgeBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowNotificationWarning()
        {
            NotificationBadgeBorder.Visibility = Visibility.Collapsed;
            NotificationWarningIcon.Visibility = Visibility.Visible;
        }

        private bool IsNotificationBackoffActive()
        {
            if (!_notificationBackoffUntilUtc.HasValue)
                return false;

            // Once a fresh successful API call is observed after the failed count request, resume immediately.
            if (WebAPI.LastSuccessfulApiCallUtc > _notificationBackoffStartedUtc || DateTime.UtcNow >= _notificationBackoffUntilUtc.Value)
            {
                // The backoff ends early once any API call has succeeded after the failure was
                // recorded, or once the five minutes have passed; both fields are then reset.
                _notificationBackoffUntilUtc = null;
                _notificationBackoffStartedUtc = DateTime.MinValue;
                return false;
            }

            return true;
        }

        private static bool IsConnectionRefused(Exception ex)
        {
            // Matches only an HttpRequestException whose inner SocketException reports
            // ConnectionRefused.
            return ex is System.Net.Http.HttpRequestException { InnerException: System.Net.Sockets.SocketException socketEx }
                && socketEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused;
        }

        // ---- Settings ----

        private void SaveSettings(bool includePosition)
        {
            try
            {
                if (includePosition)
                {
                    var pos = Settings.Current.Position("FormFloat");
                    // Window coordinates are doubles and are rounded for storage, e.g. 120.6
                    // becomes 121.
                    pos.Point = new System.Drawing.Point((int)Math.Round(Left), (int)Math.Round(Top));
                }

                Settings.Current.FloatingBarCollapsed = _isCollapsed;
                Settings.Current.FloatingBarVertical = _isVertical;
                Settings.Current.Save(backup: false);
            }
            catch
            {
                // Never let settings persistence crash the floating bar.
            }
        }

        private void RestorePosition()
        {
            try
            {
                var pos = Settings.Current.Position("FormFloat");
                // A stored negative coordinate, including one on a monitor left of or above the
                // primary, places the bar at 20,20. A failed read does the same.
                if (pos.X >= 0 && pos.Y >= 0)
                {
                    Left = pos.X;
                    Top = pos.Y;
                }
                else
                {
                    Left = 20;
                    Top = 20;
                }
            }
            catch
            {
                Left = 20;
                Top = 20;
            }
        }
    }
}
