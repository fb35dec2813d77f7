/*
 * Decides which filing candidates pass the active filing-status and Rx colour filters, turns
 * window key presses and raw virtual-key codes into row movement, selection toggles and shortcuts,
 * and keeps grid columns, mode toggles, buttons and the status line in step with the current mode
 * and busy state. A key event is normalised, checked against the last handled press, then routed
 * by priority to a shortcut, select-all, a single-row toggle or a move. Every move reads rows
 * through GetVisibleCandidatesInCurrentOrder and lands in SelectVisibleCandidate, so it follows
 * the grid's on-screen order. Candidate property changes feed back into the action button, the
 * tri-state header checkbox, the preview text and, when a filtered value changed, a re-filter.
 * _currentMode, _isBusy and the two visual filters are shared state that most methods here read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelsaRo.Desktop
{
    public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Filing-status filter used only in AboveTarget mode: NeedsFiling keeps rows whose Status
        /// is anything other than Success, FilingCurrent keeps only Success rows, and Off keeps
        /// every row.
        /// </summary>
        private enum ClinicalFilingVisualFilter
        {
            Off = 0,
            NeedsFiling = 1,
            FilingCurrent = 2,
            // The filter buttons' Tag for "no filter".
            All = Off
        }

        /// <summary>
        /// The filing-status filter applies only in AboveTarget mode; the Rx colour filter applies
        /// in every mode. In AboveTarget, a row must pass both.
        /// </summary>
        private bool MatchesActiveFilters(ClinicalFilingCandidateViewModel candidate)
        {
            if (_currentMode != ClinicalFilingViewMode.AboveTarget)
            {
                return _rxVisualFilter == RxVisualFilter.All || GetDisplayedRxFilter(candidate) == _rxVisualFilter;
            }

            // Any enum value not listed falls through to true, so an unexpected filter value hides
            // nothing rather than everything.
            var clinicalMatches = _clinicalFilingVisualFilter switch
            {
                ClinicalFilingVisualFilter.Off => true,
                ClinicalFilingVisualFilter.NeedsFiling => candidate.Status != ClinicalFilingStatus.Success,
                ClinicalFilingVisualFilter.FilingCurrent => candidate.Status == ClinicalFilingStatus.Success,
                _ => true
            };

            if (!clinicalMatches)
            {
                return false;
            }

            // The Rx test is the same one used outside AboveTarget, applied only after the
            // filing-status test has passed.
            return _rxVisualFilter == RxVisualFilter.All || GetDisplayedRxFilter(candidate) == _rxVisualFilter;
        }

        /// <summary>
        /// Gives each row a single colour by fixed priority: Pink, then Orange, then Purple, then
        /// White. A row that is both titrating and awaiting start reports Purple, so the White
        /// filter hides it. A row with none of the four flags reports All, so it matches only when
        /// no Rx filter is set.
        /// </summary>
        private static RxVisualFilter GetDisplayedRxFilter(ClinicalFilingCandidateViewModel candidate)
        {
            if (candidate.PatientDoesNotHaveCorrectMedication)
            {
                return RxVisualFilter.Pink;
            }

            if (candidate.HasUnfiledMedicationChange)
            {
                return RxVisualFilter.Orange;
            }

            if (candidate.HasTitratingMedication)
            {
                return RxVisualFilter.Purple;
            }

            if (candidate.HasMedicationAwaitingStart)
            {
                return RxVisualFilter.White;
            }

            return RxVisualFilter.All;
        }

        private void AnnounceFilterResult()
        {
            // Mirrors the conditions MatchesActiveFilters uses: the filing-status filter counts
            // only in AboveTarget mode, while any Rx filter counts in every mode.
            bool filterIsActive =
                (_currentMode == ClinicalFilingViewMode.AboveTarget && _clinicalFilingVisualFilter != ClinicalFilingVisualFilter.Off) ||
                _rxVisualFilter != RxVisualFilter.All;

            StatusText.Text = filterIsActive
                ? $"Showing {DisplayedCandidates.Count} of {Candidates.Count} patient(s). Hidden patients have been unselected."
                : $"Showing all {Candidates.Count} patient(s).";
        }

        /// <summary>
        /// Returns the key that was actually pressed when WPF wraps it in a placeholder value, so
        /// the range checks below compare against real keys rather than Key.System,
        /// Key.ImeProcessed or Key.DeadCharProcessed.
        /// </summary>
        private static Key NormaliseKey(KeyEventArgs e)
        {
            // Alt-modified key presses are exposed through SystemKey, while IME
            // presses use ImeProcessedKey.
            if (e.Key == Key.System)
            {
                return e.SystemKey;
            }

            if (e.Key == Key.ImeProcessed)
            {
                return e.ImeProcessedKey;
            }

            // Dead-key presses, used for accents on some layouts, report the underlying key
            // through DeadCharProcessedKey.
            if (e.Key == Key.DeadCharProcessed)
            {
                return e.DeadCharProcessedKey;
            }

            return e.Key;
        }

        private void Window_KeyNavigation(object sender, KeyEventArgs e)
        {
            var key = NormaliseKey(e);

            // Keys outside the four handled groups return without touching e.Handled, so they
            // reach the focused control as normal.
            if (!IsListNavigationKey(key) &&
                !IsSelectionToggleKey(key) &&
                !IsSelectAllKey(key) &&
                !IsShortcutKey(key))
            {
                return;
            }

            // A second event with the same timestamp and normalised key as the last handled one is
            // marked handled and dropped, so one physical press acts only once even if the event
            // arrives twice.
            if (IsDuplicateNavigationEvent(e, key))
            {
                e.Handled = true;
                return;
            }

            // Priority order matters: Ctrl+Enter, F5 and Escape are tried first, Ctrl+A next, then
            // Space, and list navigation last.
            bool handled = IsShortcutKey(key)
                ? HandleShortcutKey(key)
                : IsSelectAllKey(key)
                    ? ToggleAllVisibleCandidatesFromKeyboard()
                    : IsSelectionToggleKey(key)
                    ? ToggleSelectedCandidateFromKeyboard()
                    : HandleListNavigationKey(key);

            // Only handled presses are remembered for the duplicate check. A press that was
            // declined, such as Space on a button, is left for the control and can still arrive
            // again unblocked.
            if (handled)
            {
                _lastNavigationEventTimestamp = e.Timestamp;
                _lastNavigationEventKey = key;
                e.Handled = true;
            }
        }

        private bool IsDuplicateNavigationEvent(KeyEventArgs e, Key key)
        {
            return e.Timestamp == _lastNavigationEventTimestamp && key == _lastNavigationEventKey;
        }

        private static bool IsListNavigationKey(Key key)
        {
            return key == Key.Up || key == Key.Down || key == Key.PageUp || key == Key.PageDown ||
                   key == Key.Home || key == Key.End;
        }

        private static bool IsSelectionToggleKey(Key key)
        {
            return key == Key.Space;
        }

        private static bool IsSelectAllKey(Key key)
        {
            return key == Key.A && HasControlModifier();
        }

        /// <summary>
        /// F5 and Escape count only with no modifier held. Enter counts when Ctrl is among the held
        /// modifiers, because HasControlModifier tests a bit rather than equality.
        /// </summary>
        private static bool IsShortcutKey(Key key)
        {
            return (Keyboard.Modifiers == ModifierKeys.None && (key == Key.F5 || key == Key.Escape)) ||
                   (HasControlModifier() && IsEnterKey(key));
        }

        private static bool HasControlModifier()
        {
            return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        }

        private static bool IsEnterKey(Key key)
        {
            return key == Key.Enter || key == Key.Return;
        }

        /// <summary>
        /// Numeric virtual-key codes routed to the move helpers by HandleVirtualNavigationKey.
        /// </summary>
        private static bool IsListNavigationVirtualKey(int virtualKey)
        {
            return virtualKey == 33 || virtualKey == 34 || virtualKey == 35 ||
                   virtualKey == 36 || virtualKey == 38 || virtualKey == 40;
        }

        /// <summary>
        /// True for the navigation codes, the VkReturn and VkEscape constants, and code 32, which
        /// HandleVirtualNavigationKey sends to the single-row toggle.
        /// </summary>
        private static bool IsSupportedKeyboardVirtualKey(int virtualKey)
        {
            return IsListNavigationVirtualKey(virtualKey) || virtualKey == VkReturn ||
                   virtualKey == 32 || virtualKey == VkEscape;
        }

        /// <summary>
        /// Up and Down move one row, PageUp and PageDown move one visible page, and Home and End
        /// jump to the first or last visible row. Each of these results moves focus to the grid.
        /// </summary>
        private bool HandleListNavigationKey(Key key)
        {
            return key switch
            {
                Key.Up => MoveVisibleSelection(-1, focusGrid: true),
                Key.Down => MoveVisibleSelection(1, focusGrid: true),
                Key.PageUp => MoveVisibleSelection(-Math.Max(1, VisiblePageStep), focusGrid: true),
                Key.PageDown => MoveVisibleSelection(Math.Max(1, VisiblePageStep), focusGrid: true),
                Key.Home => MoveVisibleSelectionToBoundary(first: true, focusGrid: true),
                Key.End => MoveVisibleSelectionToBoundary(first: false, focusGrid: true),
                _ => false
            };
        }

        private bool ToggleSelectedCandidateFromKeyboard()
        {
            // With a button focused, Space is declined and stays unhandled, so the button's own
            // Space activation still works.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
            {
                return false;
            }

            if (!IsBatchActionMode)
            {
                return false;
            }

            // Prefers the grid's selected row and falls back to SelectedCandidate when the grid
            // has no selected row of this type.
            var candidate = CandidatesGrid.SelectedItem as ClinicalFilingCandidateViewModel ?? SelectedCandidate;
            if (candidate == null)
            {
                return false;
            }

            // Returns true even though nothing toggles, so the key is consumed and the status line
            // explains why the row did not change.
            if (!candidate.IsActionSelectable)
            {
                StatusText.Text = $"{candidate.PatientName} has already been {CurrentSuccessLabel}. Refresh to remove completed rows.";
                return true;
            }

            candidate.IsSelected = !candidate.IsSelected;
            // Re-selects the row and refocuses the grid after the flip, so repeated Space presses
            // keep acting on the same row.
            SelectVisibleCandidate(candidate, focusGrid: true);
            StatusText.Text = $"{candidate.PatientName} {(candidate.IsSelected ? "selected" : "not selected")} for {(IsMatchingMode ? "matching" : "filing")}.";
            return true;
        }

        private bool ToggleAllVisibleCandidatesFromKeyboard()
        {
            if (!IsBatchActionMode)
            {
                return false;
            }

            // The header value is true, false or null (mixed). GetValueOrDefault turns null into
            // false, so a partly selected view selects everything, while a fully selected view
            // clears everything.
            SetAllCandidateSelection(!AllVisibleCandidatesSelected.GetValueOrDefault());
            return true;
        }

        private bool HandleShortcutKey(Key key)
        {
            if (key == Key.F5)
            {
                // The refresh task is started without being awaited. The key is reported as
                // handled immediately, whatever the refresh later does.
                _ = RefreshCandidatesAsync(showMessageIfEmpty: false);
                return true;
            }

            return HandleDialogShortcutKey(key);
        }

        private bool HandleDialogShortcutKey(Key key)
        {
            if (IsEnterKey(key) && HasControlModifier())
            {
                _ = ProcessSelectedAsync();
                return true;
            }

            if (key == Key.Escape)
            {
                // While a combo box dropdown is open, Escape collapses it
                // instead of closing the window.
                if (Keyboard.FocusedElement is ComboBox combo && combo.IsDropDownOpen)
                {
                    return false;
                }

                // Escape here has already passed IsShortcutKey, so no modifier was held.
                // RequestCancelOrClose decides whether the key counts as handled.
                return RequestCancelOrClose();
            }

            return false;
        }

        /// <summary>
        /// Entry point for integer virtual-key codes rather than WPF Key values. Shortcuts are
        /// checked first, and anything else goes to the numeric navigation map.
        /// </summary>
        private bool HandleVirtualKeyboardKey(int virtualKey)
        {
            if (IsVirtualShortcutKey(virtualKey))
            {
                return HandleVirtualShortcutKey(virtualKey);
            }

            return HandleVirtualNavigationKey(virtualKey);
        }

        private static bool IsVirtualShortcutKey(int virtualKey)
        {
            // Same modifier rules as IsShortcutKey, but only for Escape and Return. F5 has no
            // counterpart on this path.
            return (Keyboard.Modifiers == ModifierKeys.None && virtualKey == VkEscape) ||
                   (HasControlModifier() && virtualKey == VkReturn);
        }

        private bool HandleVirtualShortcutKey(int virtualKey)
        {
            if (virtualKey == VkReturn && HasControlModifier())
            {
                _ = ProcessSelectedAsync();
                return true;
            }

            if (virtualKey == VkEscape && Keyboard.Modifiers == ModifierKeys.None)
            {
                // An open combo box dropdown takes Escape here too, as in HandleDialogShortcutKey.
                if (Keyboard.FocusedElement is ComboBox combo && combo.IsDropDownOpen)
                {
                    return false;
                }

                return RequestCancelOrClose();
            }

            return false;
        }

        /// <summary>
        /// Each numeric code calls the same move or toggle helper used by the WPF key path, so both
        /// routes behave identically. Any other code is reported as unhandled.
        /// </summary>
        private bool HandleVirtualNavigationKey(int virtualKey)
        {
            return virtualKey switch
            {
                38 => MoveVisibleSelection(-1, focusGrid: true),
                40 => MoveVisibleSelection(1, focusGrid: true),
                33 => MoveVisibleSelection(-Math.Max(1, VisiblePageStep), focusGrid: true),
                34 => MoveVisibleSelection(Math.Max(1, VisiblePageStep), focusGrid: true),
                36 => MoveVisibleSelectionToBoundary(first: true, focusGrid: true),
                35 => MoveVisibleSelectionToBoundary(first: false, focusGrid: true),
                32 => ToggleSelectedCandidateFromKeyboard(),
                _ => false
            };
        }

        /// <summary>
        /// Rows per page, minus one so the previous page's last row stays in view. For example,
        /// ActualHeight 400 and RowHeight 30 give 13 - 1 = 12. The result never drops below 1, so
        /// paging always moves at least one row.
        /// </summary>
        private int VisiblePageStep => Math.Max(1, (int)(CandidatesGrid.ActualHeight / Math.Max(1, CandidatesGrid.RowHeight)) - 1);

        private void SelectFirstVisibleCandidate()
        {
            var candidate = GetVisibleCandidatesInCurrentOrder().FirstOrDefault();
            SelectVisibleCandidate(candidate);
        }

        /// <summary>
        /// Moves the selection by delta within the visible rows and clamps the result to the list
        /// ends. It always returns true, so the key is consumed even when the selection cannot
        /// move.
        /// </summary>
        private bool MoveVisibleSelection(int delta, bool focusGrid)
        {
            var visible = GetVisibleCandidatesInCurrentOrder();
            // With no visible rows, the selection is cleared rather than left on a hidden row.
            if (visible.Count == 0)
            {
                SelectVisibleCandidate(null, focusGrid);
                return true;
            }

            var current = CandidatesGrid.SelectedItem as ClinicalFilingCandidateViewModel ?? SelectedCandidate;
            var index = current == null ? -1 : visible.IndexOf(current);
            // When the current row is missing or hidden, the move starts from just outside the
            // list. With 5 rows, delta +1 goes from -1 to index 0, and delta -1 goes from 5 to
            // index 4.
            if (index < 0)
            {
                index = delta > 0 ? -1 : visible.Count;
            }

            // Clamping stops PageUp and PageDown at the ends. From index 3 of 5 with delta 12, the
            // move lands on index 4.
            var newIndex = Math.Max(0, Math.Min(visible.Count - 1, index + delta));
            SelectVisibleCandidate(visible[newIndex], focusGrid);
            return true;
        }

        private bool MoveVisibleSelectionToBoundary(bool first, bool focusGrid)
        {
            var visible = GetVisibleCandidatesInCurrentOrder();
            SelectVisibleCandidate(visible.Count == 0 ? null : visible[first ? 0 : visible.Count - 1], focusGrid);
            return true;
        }

        // Follow the grid's current view order so keyboard navigation and bulk
        // commands match what the operator actually sees.
        private List<ClinicalFilingCandidateViewModel> GetVisibleCandidatesInCurrentOrder()
        {
            var viewOrder = CandidatesGrid.Items.OfType<ClinicalFilingCandidateViewModel>().ToList();
            // When the grid's Items yields no candidates, the method falls back to
            // DisplayedCandidates in collection order.
            return viewOrder.Count > 0 ? viewOrder : DisplayedCandidates.ToList();
        }

        /// <summary>
        /// Keeps SelectedCandidate and the grid's SelectedItem set to the same row. A null
        /// candidate clears the grid's current cell as well as the selection.
        /// </summary>
        private void SelectVisibleCandidate(ClinicalFilingCandidateViewModel candidate, bool focusGrid = false, bool navigate = true)
        {
            SelectedCandidate = candidate;
            CandidatesGrid.SelectedItem = candidate;

            if (candidate != null)
            {
                // The current cell goes to the visible column headed "Name" if there is one,
                // otherwise to the first visible column. When no column is visible, the current
                // cell is left unchanged.
                var column = CandidatesGrid.Columns.FirstOrDefault(c =>
                    c.Visibility == Visibility.Visible && c.Header?.ToString() == "Name")
                    ?? CandidatesGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);

                if (column != null)
                {
                    CandidatesGrid.CurrentCell = new DataGridCellInfo(candidate, column);
                }

                CandidatesGrid.ScrollIntoView(candidate);

                var visible = GetVisibleCandidatesInCurrentOrder();
                var viewIndex = visible.IndexOf(candidate);
                // navigate false (a refreshed list keeping its row) leaves the status line as it is.
                if (viewIndex >= 0 && navigate)
                {
                    // The position is 1-based in on-screen order. For example, the third of 12
                    // visible rows shows "Viewing 3 of 12".
                    StatusText.Text = $"Viewing {viewIndex + 1} of {visible.Count}: {candidate.PatientName}";
                }
            }
            else
            {
                CandidatesGrid.CurrentCell = default;
            }

            if (focusGrid)
            {
                // Both calls are made: the first gives the grid logical focus and the second sets
                // keyboard focus, so later key presses start from the grid.
                CandidatesGrid.Focus();
                Keyboard.Focus(CandidatesGrid);
            }
        }

        private void Candidate_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on every candidate property change, before any of the name checks below.
            NotifyFilingActions();

            if (e.PropertyName == nameof(ClinicalFilingCandidateViewModel.IsSelected) ||
                e.PropertyName == nameof(ClinicalFilingCandidateViewModel.Status))
            {
                UpdateSummary();

                // Preview text is rebuilt only for the selected row and only when that row's
                // Status changed. A change to IsSelected alone just re-raises
                // SelectedActionResultText.
                if (sender == SelectedCandidate)
                {
                    if (e.PropertyName == nameof(ClinicalFilingCandidateViewModel.Status))
                    {
                        SummaryText = GetClinicalPreviewText(SelectedCandidate);
                    }

                    OnPropertyChanged(nameof(SelectedActionResultText));
                }
            }

            if (e.PropertyName == nameof(ClinicalFilingCandidateViewModel.ResultMessage))
            {
                if (sender == SelectedCandidate)
                {
                    SummaryText = GetClinicalPreviewText(SelectedCandidate);
                    OnPropertyChanged(nameof(SelectedActionResultText));
                }

                UpdateSummary();
            }

            // A Status change re-filters in BelowTarget mode every time, and in AboveTarget mode
            // only while the filing-status filter is on, because only then can the change hide or
            // reveal a row.
            bool clinicalFilingStatusChanged =
                e.PropertyName == nameof(ClinicalFilingCandidateViewModel.Status) &&
                (_currentMode == ClinicalFilingViewMode.BelowTarget ||
                 (_currentMode == ClinicalFilingViewMode.AboveTarget && _clinicalFilingVisualFilter != ClinicalFilingVisualFilter.Off));

            // Changes to the four colour flags re-filter only while an Rx filter is set, since
            // GetDisplayedRxFilter reads exactly these flags.
            bool rxFilterPropertyChanged =
                _rxVisualFilter != RxVisualFilter.All &&
                e.PropertyName is nameof(ClinicalFilingCandidateViewModel.PatientDoesNotHaveCorrectMedication)
                                or nameof(ClinicalFilingCandidateViewModel.HasUnfiledMedicationChange)
                                or nameof(ClinicalFilingCandidateViewModel.HasTitratingMedication)
                                or nameof(ClinicalFilingCandidateViewModel.HasMedicationAwaitingStart);

            if (clinicalFilingStatusChanged || rxFilterPropertyChanged)
            {
                ApplyCandidateFilters();
            }
        }

        /// <summary>
        /// canCancel has an effect only while busy, so leaving busy always clears
        /// _canCancelCurrentAction. Starting a new busy period also clears any earlier cancel
        /// request.
        /// </summary>
        private void SetBusy(bool busy, string message = null, bool canCancel = false)
        {
            _isBusy = busy;
            _canCancelCurrentAction = busy && canCancel;
            if (busy)
            {
                _cancelRequested = false;
            }

            NotifyFilingActions();
            RefreshButton.IsEnabled = !busy;
            FileSelectedButton.IsEnabled = !busy && IsBatchActionMode;
            // The same button reads "Cancel run" during a cancellable action and "Close" at every
            // other time.
            CancelButton.Content = _canCancelCurrentAction ? "Cancel run" : "Close";

            FilingProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            FilingProgressBar.IsIndeterminate = busy;
            FilingProgressBar.Value = 0;

            // UpdateModeToggles reads _isBusy to enable the filter header buttons, so _isBusy must
            // already be set before this call.
            UpdateModeToggles();
            OnPropertyChanged(nameof(IsBulkSelectionEnabled));

            if (message != null) StatusText.Text = message;
        }

        private void UpdateSummary()
        {
            UpdateActionButton();
            UpdateSelectionHeaderState();
        }

        private void UpdateActionButton()
        {
            if (!IsBatchActionMode)
            {
                return;
            }

            // Counts come from DisplayedCandidates and include only rows that can still be
            // actioned. For example, 10 actionable rows with 3 ticked show "3/10".
            int total = DisplayedCandidates.Count(c => c.IsActionSelectable);
            int selected = DisplayedCandidates.Count(c => c.IsActionSelectable && c.IsSelected);

            // Matching mode says "Match", Lifestyle mode says "File lifestyle", and every other
            // batch mode says "File data".
            FileSelectedButton.Content = IsMatchingMode
                ? $"Match {selected}/{total} patients"
                : _currentMode == ClinicalFilingViewMode.Lifestyle
                    ? $"File lifestyle for {selected}/{total} patients"
                    : $"File data for {selected}/{total} patients";

            FileSelectedButton.ToolTip = IsMatchingMode
                ? $"Match {selected} of {total} available patients."
                : $"File data for {selected} of {total} available patients.";
        }

        /// <summary>
        /// Sets the header checkbox's three states from the actionable visible rows: none ticked
        /// gives false, all ticked gives true, and some ticked gives null, which shows as mixed.
        /// </summary>
        private void UpdateSelectionHeaderState()
        {
            if (!IsBatchActionMode)
            {
                AllVisibleCandidatesSelected = false;
                return;
            }

            var actionable = GetVisibleCandidatesInCurrentOrder()
                .Where(c => c.IsActionSelectable)
                .ToList();

            // When no visible row can be actioned, the header reads false rather than true for an
            // empty set.
            if (actionable.Count == 0)
            {
                AllVisibleCandidatesSelected = false;
                return;
            }

            var selectedCount = actionable.Count(c => c.IsSelected);
            AllVisibleCandidatesSelected = selectedCount == 0
                ? false
                : selectedCount == actionable.Count
                    ? true
                    : (bool?)null;
        }

        private void UpdateReasonFilterPanel()
        {
            ReasonFilterPanel.Children.Clear();

            // The panel shows only in BasicMode, when there is more than one reason, or when a
            // specific reason is still selected. The second case keeps a way back to All even if
            // just one reason remains.
            bool showFilters = _currentMode == ClinicalFilingViewMode.BasicMode &&
                               (_reasonFilterCounts.Count > 1 ||
                                !string.Equals(_selectedReasonFilter, AllReasonFilterValue, StringComparison.OrdinalIgnoreCase));

            ReasonFilterPanel.Visibility = showFilters ? Visibility.Visible : Visibility.Collapsed;
            if (!showFilters)
            {
                return;
            }

            // The All entry's count is the sum of all reason counts. The rebuild clears the panel
            // first, so toggles never pile up.
            AddReasonFilterToggle(AllReasonFilterValue, "All (" + _reasonFilterCounts.Values.Sum() + ")");

            foreach (var entry in _reasonFilterCounts)
            {
                AddReasonFilterToggle(entry.Key, GetReasonLabel(entry.Key) + " (" + entry.Value + ")");
            }
        }

        private void AddReasonFilterToggle(string reason, string label)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 22, 8)
            };

            var toggle = new System.Windows.Controls.Primitives.ToggleButton
            {
                Tag = reason,
                Style = (Style)FindResource("SwitchToggleStyle"),
                IsChecked = string.Equals(_selectedReasonFilter, reason, StringComparison.OrdinalIgnoreCase)
            };
            toggle.Click += ReasonFilter_Click;

            panel.Children.Add(toggle);
            panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("ToggleLabelStyle") });
            ReasonFilterPanel.Children.Add(panel);
        }

        private async void ReasonFilter_Click(object sender, RoutedEventArgs e)
        {
            // A ToggleButton flips its own IsChecked before Click is raised, so every exit
            // rebuilds the panel. That keeps the checked state matching _selectedReasonFilter,
            // including a click while busy or a click on the reason already selected.
            if (_isBusy ||
                sender is not System.Windows.Controls.Primitives.ToggleButton toggle ||
                toggle.Tag is not string reason)
            {
                UpdateReasonFilterPanel();
                return;
            }

            if (string.Equals(_selectedReasonFilter, reason, StringComparison.OrdinalIgnoreCase))
            {
                UpdateReasonFilterPanel();
                return;
            }

            // The new reason is stored and the panel redrawn before the refresh is awaited, so the
            // toggles show the choice while rows load.
            _selectedReasonFilter = reason;
            UpdateReasonFilterPanel();
            await RefreshCandidatesAsync(showMessageIfEmpty: false);
        }

        private string GetReasonLabel(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return string.Empty;
            }

            // Adds a space between a lowercase letter and the capital after it, then turns
            // underscores into spaces. For example, "NeedsReview_Now" becomes "Needs Review Now".
            return Regex.Replace(reason, "([a-z])([A-Z])", "$1 $2")
                .Replace("_", " ");
        }

        private void UpdateModeToggles()
        {
            bool lifestyleEnabled = IsLifestyleEnabledForCurrentPractice();

            LifestyleTogglePanel.Visibility = lifestyleEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;

            // When lifestyle is not available for the practice, Lifestyle mode falls back to
            // AboveTarget before the toggles below are set, so they never show a hidden mode as
            // checked.
            if (!lifestyleEnabled && _currentMode == ClinicalFilingViewMode.Lifestyle)
            {
                _currentMode = ClinicalFilingViewMode.AboveTarget;
            }

            AwaitingActivationToggle.IsChecked = _currentMode == ClinicalFilingViewMode.AwaitingActivation;
            AwaitingMatchToggle.IsChecked = _currentMode == ClinicalFilingViewMode.AwaitingMatch;
            MonitoringActiveToggle.IsChecked = _currentMode == ClinicalFilingViewMode.MonitoringActive;
            BelowTargetToggle.IsChecked = _currentMode == ClinicalFilingViewMode.BelowTarget;
            AboveTargetToggle.IsChecked = _currentMode == ClinicalFilingViewMode.AboveTarget;
            LifestyleToggle.IsChecked = _currentMode == ClinicalFilingViewMode.Lifestyle;
            BasicModeToggle.IsChecked = _currentMode == ClinicalFilingViewMode.BasicMode;
            BloodsSoonToggle.IsChecked = _currentMode == ClinicalFilingViewMode.BloodsSoon;
            BloodsReviewToggle.IsChecked = _currentMode == ClinicalFilingViewMode.BloodsReview;

            SelectionColumn.Visibility = IsBatchActionMode ? Visibility.Visible : Visibility.Collapsed;
            FileSelectedButton.Visibility = IsBatchActionMode ? Visibility.Visible : Visibility.Collapsed;
            FileSelectedButton.IsEnabled = !_isBusy && IsBatchActionMode;
            // Bindings on IsBulkSelectionEnabled and IsTppClinicalSystem are re-raised here
            // because they depend on _currentMode and _isBusy, which may have changed without
            // these properties being set.
            OnPropertyChanged(nameof(IsBulkSelectionEnabled));
            OnPropertyChanged(nameof(IsTppClinicalSystem));
            UpdateActionButton();
            UpdateSelectionHeaderState();

            // Each grid column's visibility follows the mode: monitoring columns only in
            // MonitoringActive, reason only in BasicMode and Lifestyle, awaiting-since only in
            // AwaitingActivation, and action status only in batch modes.
            bool bpFiling = IsBpFilingMode;
            bool tppClinicalSystem = IsTppClinicalSystem;
            bool monitoringMode = _currentMode == ClinicalFilingViewMode.MonitoringActive;
            bool reasonMode = _currentMode == ClinicalFilingViewMode.BasicMode ||
                              _currentMode == ClinicalFilingViewMode.Lifestyle;
            bool awaitingMode = _currentMode == ClinicalFilingViewMode.AwaitingActivation;
            ClinicalSystemIdColumn.Visibility = tppClinicalSystem ? Visibility.Collapsed : Visibility.Visible;
            LaunchColumn.MinWidth = tppClinicalSystem ? 158 : 86;
            MonitoringStartedColumn.Visibility = monitoringMode ? Visibility.Visible : Visibility.Collapsed;
            MonitoringReadingsColumn.Visibility = monitoringMode ? Visibility.Visible : Visibility.Collapsed;
            MonitoringCurrentEndColumn.Visibility = monitoringMode ? Visibility.Visible : Visibility.Collapsed;
            MonitoringMaximumEndColumn.Visibility = monitoringMode ? Visibility.Visible : Visibility.Collapsed;
            ReasonColumn.Visibility = reasonMode ? Visibility.Visible : Visibility.Collapsed;
            AwaitingSinceColumn.Visibility = awaitingMode ? Visibility.Visible : Visibility.Collapsed;
            ActionStatusColumn.Visibility = IsBatchActionMode ? Visibility.Visible : Visibility.Collapsed;
            AverageBpColumn.Visibility = bpFiling ? Visibility.Visible : Visibility.Collapsed;
            RxBadgeColumn.Visibility = (_currentMode == ClinicalFilingViewMode.AwaitingActivation ||
                                        _currentMode == ClinicalFilingViewMode.Lifestyle)
                                        ? Visibility.Collapsed
                                        : Visibility.Visible;
            RxFilterHeaderButton.IsEnabled = !_isBusy;
            ClinicalFilingFilterHeaderButton.Visibility = _currentMode == ClinicalFilingViewMode.AboveTarget
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The filing-status filter button is shown and enabled only in AboveTarget, the one
            // mode where MatchesActiveFilters applies it.
            ClinicalFilingFilterHeaderButton.IsEnabled = !_isBusy && _currentMode == ClinicalFilingViewMode.AboveTarget;
            NoteBadgeColumn.Visibility = _currentMode == ClinicalFilingViewMode.Lifestyle
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The clinical preview is only shown in filing modes.
            ClinicalPreviewHeader.Visibility = IsFilingMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            SummaryRichTextBox.Visibility = IsFilingMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            SummaryTextRow.Height = IsFilingMode
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            // Leaving a filing mode clears the preview, so stale text does not come back when a
            // filing mode is re-entered.
            if (!IsFilingMode)
            {
                SummaryText = string.Empty;
            }

            UpdateFilterVisuals();
        }

        private void UpdateFilterVisuals()
        {
            // Both header buttons are updated before the palettes, so each palette's highlight is
            // set after its button visual.
            UpdateRxFilterVisual();
            UpdateClinicalFilingFilterVisual();

            // "No filter" has several names (All, None, Off) and ToString may give any of them; its
            // palette button is tagged All.
            HighlightPaletteChoice(RxFilterOptionsPanel, _rxVisualFilter == RxVisualFilter.All ? "All" : _rxVisualFilter.ToString());
            HighlightPaletteChoice(ClinicalFilingFilterOptionsPanel, _clinicalFilingVisualFilter == ClinicalFilingVisualFilter.Off ? "All" : _clinicalFilingVisualFilter.ToString());
        }
    }
}
