/*
 * Runs a keyword-based research analysis over patient records for a pasted list of NHS numbers,
 * then shows and exports the results. Start_Click checks the input, locks the controls and runs
 * ProcessBatch on a background STA thread. ProcessBatch paces each clinical request, finds each
 * patient's record, hands it to ResearchRecordAnalysis and passes each patient's results back to
 * the UI thread. Three binding lists hold the shared state: every analysed entry, the subset
 * included in summaries, and one summary row per number. Toggling the exclusion checkbox
 * re-applies inclusion to the stored entries without new requests, and the CSV exports read the
 * same lists.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PelsaRo.Desktop;

internal sealed class ResearchAnalysisForm : Form
{
    /// <summary>
    /// Single shared window that Open reuses until it is disposed, so repeated opening brings back
    /// the same results instead of a fresh form.
    /// </summary>
    private static ResearchAnalysisForm? _window;
    private readonly TextBox _numbers = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly TextBox _terms = new() { Text = "Systolic, Diastolic, Hypertension, Blood pressure, Hypertensive, BP, B/P, SBP, DBP, HTN, HBP, ABPM, HBPM, High blood pressure, Raised blood pressure", Dock = DockStyle.Fill };
    /// <summary>
    /// The minimum set here is replaced in the constructor and again at each start, depending on
    /// the connected manager.
    /// </summary>
    private readonly NumericUpDown _delay = new() { Minimum = 2, Maximum = 120, Value = 5, Width = 65 };
    private readonly Button _start = new() { Text = "Start analysis", AutoSize = true };
    private readonly Button _stop = new() { Text = "Stop", Enabled = false, AutoSize = true };
    private readonly Button _exportSummary = new() { Text = "Export summary CSV", Enabled = false, AutoSize = true };
    private readonly Button _exportEvents = new() { Text = "Export included events CSV", Enabled = false, AutoSize = true };
    private readonly CheckBox _excludePelsaRo = new() { Text = "Exclude PelsaRo events", AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
    private readonly Label _status = new() { AutoSize = true, Text = "Ready" };
    /// <summary>
    /// Subset of _entries whose IncludedInSummary is true; RefreshInclusion rebuilds it from
    /// _entries.
    /// </summary>
    private readonly BindingList<ResearchConsultation> _consultations = new();
    private readonly BindingList<ResearchConsultation> _entries = new();
    /// <summary>
    /// One row per distinct number processed, including numbers that failed, whose Status then
    /// holds the error text.
    /// </summary>
    private readonly BindingList<PatientSummary> _patients = new();
    /// <summary>
    /// Non-null only while a batch runs, so the close handler and RefreshInclusion also use it as
    /// the "running" flag.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when the user closes mid-run; Start_Click's finally block closes the form once the
    /// worker has stopped.
    /// </summary>
    private bool _closeWhenStopped;

    internal static void Open()
    {
        if (_window == null || _window.IsDisposed) _window = new ResearchAnalysisForm();
        _window.Show();
        if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
        _window.Activate();
    }

    private ResearchAnalysisForm()
    {
        Text = "Research Analysis";
        Size = new Size(1150, 760); MinimumSize = new Size(850, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // A 30-second floor applies when the connected manager is the TPP one; otherwise requests
        // may be 2 seconds apart.
        _delay.Minimum = NotificationIcon.Manager is PelsaRo.TPP.Manager ? 30 : 2;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Paste NHS numbers, one per line (spaces within a number are allowed); commas and semicolons also separate numbers.\r\nCounts are matching EMIS consultations / SystmOne record events, not verified booked appointments. Missing lengths and roles remain unknown. Contact inferred from notes needs review." }, 0, 0);
        layout.Controls.Add(_numbers, 0, 1);
        layout.Controls.Add(new Label { Text = "Keywords (comma separated; case insensitive, whole words)", AutoSize = true }, 0, 2);
        layout.Controls.Add(_terms, 0, 3);
        var controls = new FlowLayoutPanel { Dock = DockStyle.Fill };
        controls.Controls.Add(new Label { Text = "Pause between requests (seconds; SystmOne minimum 30):", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
        controls.Controls.Add(_delay); controls.Controls.Add(_excludePelsaRo); controls.SetFlowBreak(_excludePelsaRo, true);
        controls.Controls.AddRange([_start, _stop, _exportSummary, _exportEvents]);
        layout.Controls.Add(controls, 0, 4); layout.Controls.Add(_status, 0, 5);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        AddGrid(tabs, "Patient summaries", _patients);
        AddGrid(tabs, "Matching consultations / events", _consultations);
        AddGrid(tabs, "All entries / decisions (double-click to inspect)", _entries);
        layout.Controls.Add(tabs, 0, 6);
        Controls.Add(layout);

        _start.Click += Start_Click;
        _stop.Click += (_, _) => { _cancellation?.Cancel(); _status.Text = "Stopping after the current request finishes…"; };
        _exportSummary.Click += (_, _) => ExportCsv(false);
        _exportEvents.Click += (_, _) => ExportCsv(true);
        _excludePelsaRo.CheckedChanged += (_, _) => RefreshInclusion();
        // Closing during a run is refused and turned into a stop request, because the worker
        // thread still calls Invoke on this form.
        FormClosing += (_, e) => { if (_cancellation == null) return; e.Cancel = true; _closeWhenStopped = true; _cancellation.Cancel(); _status.Text = "Stopping before closing; waiting for the current request…"; };
    }

    private void AddGrid(TabControl tabs, string title, object data)
    {
        var page = new TabPage(title);
        // The data argument is a BindingList of either summaries or consultations; the grid lists
        // its public properties as columns.
        var grid = new DataGridView { Dock = DockStyle.Fill, DataSource = data, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        // Set on the grid's own default style, which keeps its font and colours; Mono paints no
        // cell from a replacement style without a font.
        grid.DefaultCellStyle.NullValue = "Unknown";
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) InspectRow(grid.Rows[e.RowIndex].DataBoundItem); };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        // The button caption depends on the list type: summary rows open a patient's entries, and
        // entry rows open one entry's evidence.
        var viewEvidence = new Button { Text = data is BindingList<PatientSummary> ? "View patient entries" : "View evidence", AutoSize = true, Enabled = grid.CurrentRow != null };
        viewEvidence.Click += (_, _) => InspectRow(grid.CurrentRow?.DataBoundItem);
        grid.SelectionChanged += (_, _) => viewEvidence.Enabled = grid.CurrentRow != null;
        grid.DataBindingComplete += (_, _) => viewEvidence.Enabled = grid.CurrentRow != null;
        actions.Controls.Add(viewEvidence);
        actions.Controls.Add(new Label { Text = "Select a row and click the button, or double-click the row.", AutoSize = true, Margin = new Padding(6, 8, 3, 3) });
        // Adding the grid before the top-docked panel lets the panel claim the top strip while the
        // grid fills the rest.
        page.Controls.Add(grid); page.Controls.Add(actions);
        tabs.TabPages.Add(page);
    }

    private void InspectRow(object? row)
    {
        if (row is ResearchConsultation consultation) { ShowDetails(consultation); return; }
        if (row is not PatientSummary patient) return;
        // A patient row holds no entries itself, so they are looked up in _entries by NHS number;
        // a failed patient has none and gets only a message.
        var entries = _entries.Where(e => e.NhsNumber == patient.NhsNumber).ToList();
        if (entries.Count == 0) { MessageBox.Show(this, "No record entries are available to inspect for this patient.\r\n\r\nStatus: " + patient.Status, "Research evidence", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var form = new Form { Text = "Research entries — " + patient.NhsNumber, Size = new Size(1050, 650), MinimumSize = new Size(750, 450), StartPosition = FormStartPosition.CenterParent };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        // Grids in this child window call this form's InspectRow, so double-clicking an entry
        // there opens its details owned by the main window.
        AddGrid(tabs, "All patient entries", new BindingList<ResearchConsultation>(entries));
        // Filtered from the snapshot taken above, so later inclusion changes do not update an
        // already open patient window.
        AddGrid(tabs, "Matching patient entries", new BindingList<ResearchConsultation>(entries.Where(e => e.IncludedInSummary).ToList()));
        form.Controls.Add(tabs);
        form.Show(this); form.Activate();
    }

    private void ShowDetails(ResearchConsultation entry)
    {
        var form = new Form { Text = "Research entry — " + entry.SourceEntryId, Size = new Size(950, 700), MinimumSize = new Size(650, 450), StartPosition = FormStartPosition.CenterParent };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        Add("Decisions and evidence", string.Join(Environment.NewLine + Environment.NewLine,
            $"NHS number: {entry.NhsNumber}\r\nSource: {entry.SourceEntryType} {entry.SourceEntryId}\r\nDate: {entry.Date}",
            "KEYWORDS CHECKED\r\n" + entry.KeywordsUsed,
            "INCLUSION\r\n" + entry.MatchDecision,
            "MATCHING FIELDS\r\n" + entry.MatchEvidence,
            $"CLINICIAN / ROLE\r\n{entry.Clinician} / {entry.Role}\r\n{entry.RoleEvidence}",
            "CONTACT TYPE\r\n" + entry.ContactType + "\r\n" + entry.ClassificationEvidence,
            "DURATION (MINUTES)\r\n" + (entry.DurationMinutes?.ToString(CultureInfo.InvariantCulture) ?? "Unknown") + "\r\n" + entry.DurationEvidence,
            "NOTES\r\n" + (string.IsNullOrWhiteSpace(entry.Notes) ? "No narrative / descriptive text supplied." : entry.Notes)));
        Add("Source fields", entry.SourceFields);
        Add("Raw entry XML", entry.RawXml);
        void Add(string title, string text)
        {
            // MaxLength of zero lifts the default text length limit, so long raw XML is not cut
            // off.
            var page = new TabPage(title); var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, MaxLength = 0, Text = text };
            page.Controls.Add(box); tabs.TabPages.Add(page);
        }
        form.Controls.Add(tabs);
        form.Show(this); form.Activate();
    }

    /// <summary>
    /// Strips whitespace and hyphens only, so "943 476-5919" becomes "9434765919"; any other
    /// character survives and fails ValidNumber.
    /// </summary>
    private static string NormalizeNumber(string value) => Regex.Replace(value ?? "", @"[\s-]", "");

    /// <summary>
    /// Applies the NHS modulus 11 check. For 9434765919 the first nine digits weighted 10 down to 2
    /// sum to 299, and 299 % 11 = 2, giving a check of 11 - 2 = 9, which matches the last digit. A
    /// remainder of 0 gives check 11, read as 0; a check of 10 can never be valid.
    /// </summary>
    private static bool ValidNumber(string number)
    {
        if (!Regex.IsMatch(number, "^[0-9]{10}$")) return false;
        int sum = Enumerable.Range(0, 9).Sum(i => ((number[i] - '0') * (10 - i)));
        int check = 11 - (sum % 11);
        if (check == 11) check = 0;
        return check != 10 && check == number[9] - '0';
    }

    private async void Start_Click(object? sender, EventArgs e)
    {
        var manager = NotificationIcon.Manager;
        bool tpp = manager is PelsaRo.TPP.Manager;
        if (manager is not PelsaRo.Emis.Manager && !tpp)
        { _status.Text = "This first version supports EMIS and SystmOne only. Connect the clinical system first."; return; }
        // Splits on line breaks, commas and semicolons, then normalises before Distinct, so "943
        // 476 5919" and "9434765919" count as one patient.
        var numbers = Regex.Split(_numbers.Text, @"[\r\n,;]+").Select(NormalizeNumber).Where(s => s.Length > 0).Distinct().ToArray();
        var terms = _terms.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (numbers.Length == 0 || terms.Length == 0) { _status.Text = "Enter NHS numbers and at least one keyword."; return; }
        _patients.Clear(); _consultations.Clear(); _entries.Clear();
        _cancellation = new CancellationTokenSource();
        // Inputs stay locked for the whole run, so the worker's copies of numbers, terms, delay
        // and the exclusion flag match what the user sees.
        _start.Enabled = _numbers.Enabled = _terms.Enabled = _delay.Enabled = _excludePelsaRo.Enabled = false;
        _stop.Enabled = true; _exportSummary.Enabled = _exportEvents.Enabled = false;
        // Continuations run asynchronously, so completing the task on the worker thread never runs
        // the UI code after the await on that thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var token = _cancellation.Token;
        // Raising Minimum above the current Value makes NumericUpDown raise Value to it, so a
        // 5-second setting becomes 30 seconds (30000 ms) when tpp is set.
        _delay.Minimum = tpp ? 30 : 2;
        int delayMilliseconds = (int)_delay.Value * 1000;
        bool excludePelsaRo = _excludePelsaRo.Checked;
        var worker = new Thread(() =>
        {
            try { ProcessBatch(manager, numbers, terms, tpp, excludePelsaRo, delayMilliseconds, token); completion.SetResult(true); }
            catch (OperationCanceledException) { completion.SetCanceled(); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "Research Analysis" };
        // The worker runs the manager calls on its own STA thread; the UI thread stays free
        // because it only awaits completion.
        worker.SetApartmentState(ApartmentState.STA);
        try
        {
            worker.Start();
            // SetCanceled surfaces here as a TaskCanceledException, which the
            // OperationCanceledException handler catches.
            await completion.Task;
            _status.Text = $"Completed: {_patients.Count} patients; {_entries.Count} entries inspected; {_consultations.Count} matches. Double-click an entry for evidence.";
        }
        catch (OperationCanceledException) { _status.Text = "Stopped. Completed results are retained."; }
        catch (Exception) { _status.Text = "Analysis stopped because of an unexpected error. Completed results are retained."; }
        finally
        {
            // Clearing the source marks the run as finished for RefreshInclusion and the close
            // handler.
            _cancellation.Dispose(); _cancellation = null;
            _start.Enabled = _numbers.Enabled = _terms.Enabled = _delay.Enabled = _excludePelsaRo.Enabled = true; _stop.Enabled = false;
            _exportSummary.Enabled = _patients.Count > 0; _exportEvents.Enabled = _consultations.Count > 0;
            if (_closeWhenStopped) Close();
        }
    }

    private void ProcessBatch(PelsaRo.Interface.IManager manager, string[] numbers, string[] terms, bool tpp, bool excludePelsaRo, int delay, CancellationToken token)
    {
        bool requested = false;
        // The first request of a batch is not delayed; each later one waits the full delay first.
        // Cancellation wakes the wait early and throws rather than sending another request.
        void WaitBeforeRequest()
        {
            if (requested)
            {
                token.ThrowIfCancellationRequested();
                Invoke(() => _status.Text = $"Waiting {delay / 1000} seconds before the next clinical request…");
                if (token.WaitHandle.WaitOne(delay)) token.ThrowIfCancellationRequested();
            }
            token.ThrowIfCancellationRequested();
            // Stops the batch if the connected clinical system was switched during the run, so no
            // request goes to a different manager than the one checked at start.
            if (!ReferenceEquals(manager, NotificationIcon.Manager)) throw new OperationCanceledException("Clinical system changed.");
            Invoke(() => _status.Text = "Requesting clinical data…");
            requested = true;
        }
        // Patients are processed one at a time, and each patient's results reach the UI only after
        // that patient finishes, so a stop keeps only whole patients.
        for (int position = 0; position < numbers.Length; position++)
        {
            token.ThrowIfCancellationRequested();
            var nhs = numbers[position];
            Invoke(() => _status.Text = $"Processing patient {position + 1} of {numbers.Length}…");
            var summary = new PatientSummary { NhsNumber = nhs };
            var matches = new List<ResearchConsultation>(); var entries = new List<ResearchConsultation>();
            try
            {
                // Invalid values are never sent to a clinical system.
                if (!ValidNumber(nhs)) throw new InvalidOperationException("Invalid NHS number (10 digits and valid checksum required); no request made.");
                string request = nhs;
                // Without tpp the record is requested by the clinical system's own patient id.
                // That takes a paced lookup first, so each such patient costs two requests.
                if (!tpp)
                {
                    WaitBeforeRequest();
                    var match = manager.GetMatchedPatient(nhs);
                    if (!match.Success) throw new InvalidOperationException("Patient lookup failed: " + match.ErrorMessage);
                    var candidates = match.Data?.Where(p => NormalizeNumber(p.NhsNumber) == nhs).ToList();
                    // Zero or several candidates with this exact normalised number stop the
                    // patient here, and no record request is made.
                    if (candidates is not { Count: 1 } || string.IsNullOrWhiteSpace(candidates[0].ClinicalSystemId)) throw new InvalidOperationException("No unique patient with this NHS number found; record not requested.");
                    request = candidates[0].ClinicalSystemId;
                }
                WaitBeforeRequest(); var record = manager.GetResearchRecord(request);
                if (!record.Success || string.IsNullOrWhiteSpace(record.Data)) throw new InvalidOperationException("Record retrieval failed: " + record.ErrorMessage);
                entries = ResearchRecordAnalysis.Analyse(nhs, record.Data, terms, tpp, excludePelsaRo);
                matches = entries.Where(entry => entry.IncludedInSummary).ToList();
                summary.Status = "Analysed"; UpdateSummary(summary, matches);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { summary.Status = ex.Message; }
            Invoke(() =>
            {
                _patients.Add(summary);
                // Added on the UI thread because the grids are bound to these lists.
                foreach (var entry in entries) _entries.Add(entry);
                foreach (var match in matches) _consultations.Add(match);
            });
        }
        // Catches a stop requested after the last patient, so the run reports as stopped rather
        // than completed.
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Tallies equal values in order of first appearance: roles GP, Nurse, GP give "GP: 2; Nurse:
    /// 1".
    /// </summary>
    private static string Counts(IEnumerable<string> values) => string.Join("; ", values.GroupBy(v => v).Select(g => $"{g.Key}: {g.Count()}"));

    /// <summary>
    /// Entries without a duration are counted as matches but left out of the minute figures.
    /// Durations 10, 20 and one unknown give MatchingEntries 3, EntriesWithDuration 2, total 30 and
    /// mean 15; with no durations both stay null.
    /// </summary>
    private static void UpdateSummary(PatientSummary summary, List<ResearchConsultation> matches)
    {
        var durations = matches.Where(m => m.DurationMinutes.HasValue).Select(m => m.DurationMinutes!.Value).ToArray();
        summary.MatchingEntries = matches.Count; summary.EntriesWithDuration = durations.Length;
        summary.KnownTotalMinutes = durations.Length == 0 ? null : durations.Sum();
        summary.KnownMeanMinutes = durations.Length == 0 ? null : durations.Average();
        summary.Roles = Counts(matches.Select(m => m.Role));
        summary.ContactTypes = Counts(matches.Select(m => m.ContactType));
    }

    /// <summary>
    /// Re-applies the exclusion rule to every stored entry without contacting the clinical system,
    /// then recomputes only patients whose analysis succeeded.
    /// </summary>
    private void RefreshInclusion()
    {
        _consultations.Clear();
        foreach (var entry in _entries)
        {
            ResearchRecordAnalysis.ApplyInclusion(entry, _excludePelsaRo.Checked);
            if (entry.IncludedInSummary) _consultations.Add(entry);
        }
        foreach (var patient in _patients.Where(p => p.Status == "Analysed"))
            UpdateSummary(patient, _consultations.Where(c => c.NhsNumber == patient.NhsNumber).ToList());
        // The entries were changed in place, so the bindings are reset to make the grids show the
        // new values.
        _entries.ResetBindings();
        _patients.ResetBindings();
        _exportEvents.Enabled = _cancellation == null && _consultations.Count > 0;
        if (_patients.Count > 0) _status.Text = $"Results updated: {_consultations.Count} included entries. PelsaRo events {(_excludePelsaRo.Checked ? "excluded" : "included if keywords match")}.";
    }

    /// <summary>
    /// Values starting with =, +, - or @, even after leading spaces, get a leading apostrophe so
    /// spreadsheets do not read them as formulas; "-5" is written as "'-5". Embedded quotes are
    /// doubled and every field is quoted.
    /// </summary>
    private static string Csv(object? value)
    {
        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+') || text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@')) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    private void ExportCsv(bool events)
    {
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = events ? "ResearchIncludedEvents.csv" : "ResearchSummary.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var lines = new List<string>();
            if (events)
            {
                lines.Add("NHSNumber,Date,MatchedTerms,DurationMinutes,Clinician,Role,ContactType,IncludedInSummary,IsPelsaRoEvent,SourceEntryId,SourceEntryType,RecordedLocation,SourceSoftware");
                foreach (var c in _consultations)
                {
                    // Dates that cannot be parsed are exported blank, and parsed ones keep only
                    // the day part.
                    string date = DateTime.TryParse(c.Date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                    lines.Add(string.Join(",", new object?[] { c.NhsNumber, date, c.MatchedTerms, c.DurationMinutes, c.Clinician, c.Role, c.ContactType, c.IncludedInSummary, c.IsPelsaRoEvent, c.SourceEntryId, c.SourceEntryType, c.RecordedLocation, c.SourceSoftware }.Select(Csv)));
                }
            }
            else
            {
                lines.Add("NHSNumber,Status,MatchingEntries,EntriesWithDuration,KnownTotalMinutes,KnownMeanMinutes,Roles,ContactTypes,PelsaRoEventsExcluded");
                foreach (var p in _patients)
                    lines.Add(string.Join(",", new object?[] { Regex.IsMatch(p.NhsNumber, "^[0-9]{10}$") ? p.NhsNumber : "", p.Status == "Analysed" ? "Analysed" : "Failed", p.MatchingEntries, p.EntriesWithDuration, p.KnownTotalMinutes, p.KnownMeanMinutes, p.Roles, p.ContactTypes, _excludePelsaRo.Checked }.Select(Csv)));
            }
            // Written as UTF-8 with a byte order mark, which spreadsheet programs use to detect
            // the encoding.
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
            _status.Text = events ? "Included events CSV exported (no clinical free text)." : "Patient summary CSV exported (no clinical free text).";
        }
        catch (Exception) { _status.Text = "Unable to export CSV. Check the file location and whether it is already open."; }
    }

    /// <summary>
    /// Count and minute fields are nullable so failed patients show "Unknown" instead of zero.
    /// </summary>
    private sealed class PatientSummary
    {
        public string NhsNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public int? MatchingEntries { get; set; }
        public int? EntriesWithDuration { get; set; }
        public double? KnownTotalMinutes { get; set; }
        public double? KnownMeanMinutes { get; set; }
        public string? Roles { get; set; }
        public string? ContactTypes { get; set; }
    }
}
