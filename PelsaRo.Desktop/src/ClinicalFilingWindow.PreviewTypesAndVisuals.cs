/*
 * Holds the data shapes used when choosing a practice and when marking changed lines in a preview,
 * plus helpers that style the window. The filter header methods read the current filter fields and
 * set the funnel icon, badge colours and tooltips to match. The file also includes palette button
 * highlighting, hex-to-brush parsing, property change notification, and conversion of a GDI bitmap
 * into a WPF image source.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace PelsaRo.Desktop;

public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// String properties start empty rather than null. Each target value is nullable, so a missing
    /// setting stays null instead of becoming zero.
    /// </summary>
    private sealed class PracticeSelectionItem
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string OdsCode { get; init; } = string.Empty;
        public string Display { get; init; } = string.Empty;
        public int? DefaultTargetSystolic { get; init; }
        public int? DefaultTargetDiastolic { get; init; }
        public int? TargetBpOverAge { get; init; }
        public int? OverAgeTargetSystolic { get; init; }
        public int? OverAgeTargetDiastolic { get; init; }
    }

    /// <summary>
    /// Both lists are get-only but still mutable, so callers add items to them rather than
    /// assigning new lists.
    /// </summary>
    private sealed class PreviewHighlightResult
    {
        public List<PreviewHighlightSection> Sections { get; } = [];
        public List<AdditionalPreviewHighlight> AdditionalLines { get; } = [];
    }

    /// <summary>
    /// All values are set once in the constructor and cannot change afterwards; LineIndexes refers
    /// to lines of the preview text.
    /// </summary>
    private sealed class PreviewHighlightSection
    {
        public PreviewHighlightSection(string key, IReadOnlyList<int> lineIndexes, string previousValue)
        {
            Key = key;
            LineIndexes = lineIndexes;
            PreviousValue = previousValue;
        }

        public string Key { get; }
        public IReadOnlyList<int> LineIndexes { get; }
        public string PreviousValue { get; }
    }

    private sealed class AdditionalPreviewHighlight
    {
        public AdditionalPreviewHighlight(string displayText, string previousValue)
        {
            DisplayText = displayText;
            PreviousValue = previousValue;
        }

        public string DisplayText { get; }
        public string PreviousValue { get; }
    }

    /// <summary>
    /// Like PreviewHighlightSection, this is fixed at construction; it pairs a Key with a Signature
    /// and the preview line indexes it covers.
    /// </summary>
    private sealed class PreviewSection
    {
        public PreviewSection(
            string key,
            string signature,
            IReadOnlyList<int> lineIndexes)
        {
            Key = key;
            Signature = signature;
            LineIndexes = lineIndexes;
        }

        public string Key { get; }
        public string Signature { get; }
        public IReadOnlyList<int> LineIndexes { get; }
    }

    private void UpdateRxFilterVisual()
    {
        // Exactly one of the funnel and the badge is visible at a time: the funnel when no filter
        // is set, the badge otherwise.
        bool filtered = _rxVisualFilter != RxVisualFilter.All;
        RxFilterHeaderFunnel.Visibility = filtered ? Visibility.Collapsed : Visibility.Visible;
        RxFilterHeaderBadge.Visibility = filtered ? Visibility.Visible : Visibility.Collapsed;
        if (!filtered)
        {
            // ClearValue removes the Opacity set below when a filter was active, so the button
            // falls back to its style value; assigning a number here would keep overriding the
            // style.
            RxFilterHeaderButton.ClearValue(OpacityProperty);
            RxFilterHeaderButton.ToolTip = "Filter by the displayed Rx badge";
            return;
        }

        RxFilterHeaderButton.Opacity = 1;
        // The tuple holds background, border, text colour and tooltip. Any filter value other than
        // Pink, Orange or Purple gets the white and grey default, because All has already returned
        // above.
        var colours = _rxVisualFilter switch
        {
            RxVisualFilter.Pink => ("#FFFCE8EC", "#FFD45B78", "#FF8A1F33", "Filtered: incorrect medication or dose"),
            RxVisualFilter.Orange => ("#FFFFF1DC", "#FFD98B2B", "#FF744200", "Filtered: automatic titration change needs filing"),
            RxVisualFilter.Purple => ("#FFF0E7FF", "#FF9B72D9", "#FF5B2A94", "Filtered: titrating medication"),
            _ => ("#FFFFFFFF", "#FF98A2B3", "#FF344054", "Filtered: awaiting confirmation of starting medication")
        };
        RxFilterHeaderBadge.Background = BrushFromHex(colours.Item1);
        RxFilterHeaderBadge.BorderBrush = BrushFromHex(colours.Item2);
        RxFilterHeaderBadgeText.Foreground = BrushFromHex(colours.Item3);
        RxFilterHeaderButton.ToolTip = colours.Item4;
    }

    private void UpdateClinicalFilingFilterVisual()
    {
        bool filtered = _clinicalFilingVisualFilter != ClinicalFilingVisualFilter.Off;
        ClinicalFilingFilterHeaderFunnel.Visibility = filtered ? Visibility.Collapsed : Visibility.Visible;
        ClinicalFilingFilterHeaderBadge.Visibility = filtered ? Visibility.Visible : Visibility.Collapsed;
        if (!filtered)
        {
            ClinicalFilingFilterHeaderButton.ClearValue(OpacityProperty);
            ClinicalFilingFilterHeaderButton.ToolTip = "Filter by automatic filing status";
            return;
        }

        ClinicalFilingFilterHeaderButton.Opacity = 1;
        // Only two filtered looks exist: FilingCurrent gets a green tick, and any other non-Off
        // value gets a blue circle.
        bool isCurrent = _clinicalFilingVisualFilter == ClinicalFilingVisualFilter.FilingCurrent;
        ClinicalFilingFilterHeaderBadge.Background = BrushFromHex(isCurrent ? "#FFE4F4E7" : "#FFE8F1FF");
        ClinicalFilingFilterHeaderBadge.BorderBrush = BrushFromHex(isCurrent ? "#FF71B77B" : "#FF8AB4F8");
        ClinicalFilingFilterHeaderBadgeText.Foreground = BrushFromHex(isCurrent ? "#FF2E7D32" : "#FF245A9A");
        ClinicalFilingFilterHeaderBadgeText.Text = isCurrent ? "✓" : "○";
        ClinicalFilingFilterHeaderButton.ToolTip = isCurrent ? "Filtered: clinical filing current" : "Filtered: needs automatic filing";
    }

    private static void HighlightPaletteChoice(Panel panel, string selectedValue)
    {
        // Only Button children are checked, and each Tag is compared to selectedValue with an
        // ordinal, case-sensitive match. So a Tag of "red" does not match "Red", and a button with
        // no Tag never matches.
        foreach (var button in panel.Children.OfType<Button>())
            button.BorderBrush = string.Equals(button.Tag?.ToString(), selectedValue, StringComparison.Ordinal)
                ? BrushFromHex("#FF4E68B2")
                : Brushes.Transparent;
    }

    private static Brush BrushFromHex(string value)
    {
        // The values passed in this file are #AARRGGBB strings, where the first pair is alpha, so
        // FF means fully opaque. Parsing uses the invariant culture, so results do not depend on
        // locale.
        return (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Because of CallerMemberName, a property setter can call OnPropertyChanged() with no
        // argument, and its own name is sent.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static BitmapSource Img(System.Drawing.Bitmap bmp)
    {
        // GetHbitmap creates a new GDI handle that this method owns. The finally block releases it
        // with DeleteObject even if the conversion throws, which stops one GDI handle leaking on
        // every call.
        IntPtr hBitmap = bmp.GetHbitmap();
        try
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }
}
