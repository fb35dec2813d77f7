/*
 * Holds one patient row of a clinical filing batch list. FromCorePatient or FromLifestylePatient
 * builds the row from a patient JSON object, reading most fields under several alternative key
 * spellings. The Apply, Clear and note-preview methods then change the row in place as matches,
 * detailed clinical data, notes and filing attempts arrive. The display strings (BP pairs, dates,
 * badges, tooltips, search text, summary, filing preview) are worked out on each read from the
 * stored fields, so each mutator must raise PropertyChanged for the computed names it affects.
 * ToClinicalData, ToLifestyleClinicalData and the two payload methods turn the row back into
 * outgoing data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop;

/// <summary>
/// All property setters are private. State therefore changes only through the factory initialisers
/// and the public methods below. Computed properties raise no change events of their own, so a
/// mutator that changes an input must name each affected computed property in its own
/// OnPropertyChanged calls.
/// </summary>
public sealed class ClinicalFilingCandidateViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Starts true without going through the IsSelected clamp. Both factories assign IsSelected
    /// explicitly, and that assignment re-checks it against IsActionSelectable.
    /// </summary>
    private bool _isSelected = true;
    private ClinicalFilingStatus _status = ClinicalFilingStatus.Pending;
    private string _resultMessage = string.Empty;
    /// <summary>
    /// Holds the loading text, the loaded preview or an error text. While it is blank,
    /// NoteHoverText falls back to BuildDefaultNoteHoverText.
    /// </summary>
    private string _notePreviewText = string.Empty;
    /// <summary>
    /// Set only by ApplyClinicalData. When present, its numeric average, targets, time and display
    /// string take precedence in ToClinicalData and BuildClinicalFilingText.
    /// </summary>
    private PelsaRoClinData? _detailedClinicalData;
    /// <summary>
    /// The two flags form the note-preview state: both false means idle, so a load may begin.
    /// Loading true means a load is in flight. Loaded true means the preview is done, and no reload
    /// happens until InvalidateNotePreview resets both.
    /// </summary>
    private bool _notePreviewLoading;
    private bool _notePreviewLoaded;

    public string PatientId { get; private set; } = string.Empty;
    public string FirstName { get; private set; } = string.Empty;
    public string LastName { get; private set; } = string.Empty;
    /// <summary>
    /// Trim drops the stray space when one half is blank. "Ann" with an empty last name gives
    /// "Ann", and two empty halves give an empty string.
    /// </summary>
    public string PatientName => (FirstName + " " + LastName).Trim();
    public DateTime DateOfBirth { get; private set; }
    /// <summary>
    /// If the date of birth could not be parsed, FormatDateOfBirth returns the raw input text, so
    /// this field can hold unformatted text while DateOfBirth stays default.
    /// </summary>
    public string DateOfBirthDisplay { get; private set; } = string.Empty;
    public string Sex { get; private set; } = string.Empty;
    public string NhsNumber { get; private set; } = string.Empty;
    public string ClinicalSystemId { get; private set; } = string.Empty;
    /// <summary>
    /// Chooses the branch taken by ClinicalPreviewText, BuildSummaryText and
    /// BuildClinicalFilingText.
    /// </summary>
    public ClinicalFilingViewMode ViewMode { get; private set; }
    /// <summary>
    /// BP parts are kept as the strings received. HasUsableAverage decides whether AvSBP and AvDBP
    /// count as numbers, using CoreClinicalData.HasNumericBpPart.
    /// </summary>
    public string AvSBP { get; private set; } = string.Empty;
    public string AvDBP { get; private set; } = string.Empty;
    public string TargetSBP { get; private set; } = string.Empty;
    public string TargetDBP { get; private set; } = string.Empty;
    public string LatestSBP { get; private set; } = string.Empty;
    public string LatestDBP { get; private set; } = string.Empty;
    /// <summary>
    /// For this and the date properties below, a default DateTime means the value was missing or
    /// unparsable. Each matching Display property then renders an empty string.
    /// </summary>
    public DateTime ChangedDate { get; private set; }
    public DateTime TimeTaken { get; private set; }
    public DateTime AwaitingSince { get; private set; }
    public DateTime MonitoringStarted { get; private set; }
    public DateTime MonitoringCurrentEndDate { get; private set; }
    public DateTime MonitoringMaximumEndDate { get; private set; }
    public int MonitoringExtensionCount { get; private set; }
    public bool ActiveTreatment { get; private set; }
    public bool IsActivelyManaged { get; private set; }
    /// <summary>
    /// Null when the JSON had no parsable value. ApplyTemporaryActiveManagement and
    /// CompleteNotePreviewLoad can also set it later.
    /// </summary>
    public DateTime? ActivelyManagedUntil { get; private set; }
    public bool HighlightOlder { get; private set; }
    public bool HasTitratingMedication { get; private set; }
    public bool HasMedicationAwaitingStart { get; private set; }
    public bool PatientDoesNotHaveCorrectMedication { get; private set; }
    public DateTimeOffset? MedicationChangedAtUtc { get; private set; }
    public DateTimeOffset? MedicationClinicalSystemFiledAtUtc { get; private set; }
    /// <summary>
    /// Either taken straight from a JSON flag or worked out by MedicationChangeNeedsFiling.
    /// ApplyMedicationClinicalSystemFiledAtUtc always recomputes it, replacing any flag value.
    /// </summary>
    public bool HasUnfiledMedicationChange { get; private set; }
    public bool ManagedOutsidePelsaRo { get; private set; }
    public bool HasNotes { get; private set; }
    public int NoteCount { get; private set; }
    public bool NoCurrentAverageSinceMedicationChange { get; private set; }
    public bool IsPartialAverage { get; private set; }
    public string PartialAverageStatus { get; private set; } = string.Empty;
    /// <summary>
    /// Stays true for lifestyle rows. For core rows it comes from ClinicalFilingRequirement, which
    /// also reports true for non-bloods modes and for a missing status.
    /// </summary>
    public bool NeedsClinicalFiling { get; private set; } = true;
    public string ClinicalFilingState { get; private set; } = string.Empty;
    public string ClinicalFilingStateLabel { get; private set; } = string.Empty;
    /// <summary>
    /// Sent back unchanged in ToCoreUpdatePayload together with the filing state fields.
    /// </summary>
    public string ClinicalFilingPayloadHash { get; private set; } = string.Empty;
    public string ClinicalFilingSourceSummary { get; private set; } = string.Empty;
    /// <summary>
    /// For lifestyle rows this is the joined formatted change summaries. For core rows it is the
    /// server-supplied preview. Either way, when non-blank it is the preferred filing text.
    /// </summary>
    public string CoreClinicalFilingPreview { get; private set; } = string.Empty;
    /// <summary>
    /// A non-blank id makes IsActionSelectable false, so the row cannot be selected while an
    /// attempt is outstanding.
    /// </summary>
    public string PendingClinicalFilingAttemptId { get; private set; } = string.Empty;
    public string PendingClinicalFilingAttemptStatus { get; private set; } = string.Empty;
    public string PendingClinicalFilingPreview { get; private set; } = string.Empty;
    public DateTimeOffset? PendingClinicalFilingStartedAtUtc { get; private set; }
    public DateTimeOffset? LastClinicalFilingAtUtc { get; private set; }
    public string LastClinicalFilingPreview { get; private set; } = string.Empty;
    public bool HasStructuredClinicalFilingComparison { get; private set; }
    /// <summary>
    /// Holds only the change entries whose Label was non-blank. Entries without a label are dropped
    /// during parsing.
    /// </summary>
    public IReadOnlyList<ClinicalFilingChangeViewModel> ClinicalFilingChanges { get; private set; }
        = Array.Empty<ClinicalFilingChangeViewModel>();
    /// <summary>
    /// Holds only changes whose formatted summary is non-empty, so superseded goals are excluded.
    /// ToLifestyleClinicalData reads these objects for their coding data.
    /// </summary>
    public IReadOnlyList<JObject> LifestyleChanges { get; private set; } = Array.Empty<JObject>();
    public int ReadingsIncluded { get; private set; }
    public int SessionsIncluded { get; private set; }
    /// <summary>
    /// Default text for rows whose factory does not set a reason. ModeReason also uses it as its
    /// fallback.
    /// </summary>
    public string Reason { get; private set; } = "Above target";
    public bool HasDetailedClinicalData => _detailedClinicalData is not null;
    /// <summary>
    /// True when the row flag says there is no current average. It is also true when the stored
    /// average is not numeric and the detailed data reports no readings since the medication
    /// change. For example, AvSBP "" with the detailed flag true gives true. A numeric "140"/"85"
    /// pair ignores the detailed flag.
    /// </summary>
    public bool IsCurrentAverageUnavailable =>
        NoCurrentAverageSinceMedicationChange ||
        (!HasUsableAverage && _detailedClinicalData?.NoReadingsSinceMedicationChange == true);
    /// <summary>
    /// Three outcomes: the fixed no-average text, the joined pair such as "140/85", or an empty
    /// string when the stored halves are not numeric.
    /// </summary>
    public string AverageBp => IsCurrentAverageUnavailable
        ? NoAverageSinceRxChange
        : HasUsableAverage
            ? JoinBp(AvSBP, AvDBP)
            : string.Empty;
    /// <summary>
    /// JoinBp yields an empty string unless both halves are non-blank. TargetSBP "140" with an
    /// empty TargetDBP gives "", not "140/".
    /// </summary>
    public string TargetBp => JoinBp(TargetSBP, TargetDBP);
    public string LatestBp => JoinBp(LatestSBP, LatestDBP);
    /// <summary>
    /// The "dd MMM yyyy" format gives a two-digit day, the current culture's abbreviated month name
    /// and a four-digit year.
    /// </summary>
    public string ChangedDateDisplay => ChangedDate == default
        ? string.Empty
        : ChangedDate.ToString("dd MMM yyyy");
    public string AwaitingSinceDisplay => AwaitingSince == default
        ? string.Empty
        : AwaitingSince.ToString("dd MMM yyyy");
    public string MonitoringStartedDisplay => MonitoringStarted == default
        ? string.Empty
        : MonitoringStarted.ToString("dd MMM yyyy");
    public string MonitoringCurrentEndDateDisplay => MonitoringCurrentEndDate == default
        ? string.Empty
        : MonitoringCurrentEndDate.ToString("dd MMM yyyy");
    public string MonitoringMaximumEndDateDisplay => MonitoringMaximumEndDate == default
        ? string.Empty
        : MonitoringMaximumEndDate.ToString("dd MMM yyyy");
    /// <summary>
    /// Zero readings shows "No readings yet" whatever the session count. One reading over three
    /// sessions gives "1 reading / 3 sessions".
    /// </summary>
    public string MonitoringReadingsDisplay => ReadingsIncluded == 0
        ? "No readings yet"
        : $"{ReadingsIncluded} {(ReadingsIncluded == 1 ? "reading" : "readings")} / "
          + $"{SessionsIncluded} {(SessionsIncluded == 1 ? "session" : "sessions")}";
    /// <summary>
    /// Falls back to ChangedDateDisplay when TimeTaken is default, and that may itself be empty.
    /// FromCorePatient has already copied changedDate into TimeTaken in that case.
    /// </summary>
    public string AverageDateDisplay => IsCurrentAverageUnavailable || !HasUsableAverage
        ? string.Empty
        : TimeTaken == default
            ? ChangedDateDisplay
            : TimeTaken.ToString("dd MMM yyyy");
    public string AverageBadgeText
    {
        get
        {
            // A badge only appears for partial averages while an average is available. Unknown
            // status strings map to an empty string, which hides the badge through
            // HasAverageBadge.
            if (IsCurrentAverageUnavailable || !IsPartialAverage)
                return string.Empty;

            return PartialAverageStatus switch
            {
                "approved" => "A",
                "published" => "P",
                "awaiting-review" => "?",
                "titration-blocked" => "!",
                _ => string.Empty
            };
        }
    }
    public bool HasAverageBadge => !string.IsNullOrWhiteSpace(AverageBadgeText);
    public string AverageBadgeToolTip => BuildAverageBadgeToolTip();
    /// <summary>
    /// Precedence is external management, then the note count, then "+". HasNotes true with a
    /// NoteCount of 0 still shows "1" because of Math.Max.
    /// </summary>
    public string NoteBadgeText => ManagedOutsidePelsaRo ? "E" : HasNotes ? Math.Max(1, NoteCount).ToString() : "+";
    /// <summary>
    /// Always true, so the note badge is always shown. Mutators still raise it alongside
    /// NoteBadgeText.
    /// </summary>
    public bool HasNoteBadge => true;
    public string NoteHoverText => !string.IsNullOrWhiteSpace(_notePreviewText)
        ? _notePreviewText
        : BuildDefaultNoteHoverText();
    public string RxBadgeText => HasRxBadge ? "Rx" : string.Empty;
    /// <summary>
    /// Any one of the four medication flags shows the badge. BuildRxBadgeToolTip then lists which
    /// of them apply.
    /// </summary>
    public bool HasRxBadge =>
        PatientDoesNotHaveCorrectMedication || HasUnfiledMedicationChange
        || HasTitratingMedication || HasMedicationAwaitingStart;
    public string RxBadgeToolTip => BuildRxBadgeToolTip();
    /// <summary>
    /// Warning and Failed share "!". Pending maps to an empty string, so HasActionStatusBadge hides
    /// the badge for untouched rows.
    /// </summary>
    public string ActionStatusBadgeText =>
        Status switch
        {
            ClinicalFilingStatus.Success => "✓",
            ClinicalFilingStatus.Filing => "...",
            ClinicalFilingStatus.Warning => "!",
            ClinicalFilingStatus.Failed => "!",
            ClinicalFilingStatus.Skipped => "-",
            _ => string.Empty
        };
    public bool HasActionStatusBadge => !string.IsNullOrWhiteSpace(ActionStatusBadgeText);
    /// <summary>
    /// Pending, Filing, Failed and Skipped rows are selectable when no attempt is outstanding.
    /// Success and Warning rows never are.
    /// </summary>
    public bool IsActionSelectable =>
        string.IsNullOrWhiteSpace(PendingClinicalFilingAttemptId) &&
        Status is not ClinicalFilingStatus.Success and not ClinicalFilingStatus.Warning;
    /// <summary>
    /// Each status has its own fallback text, used only while ResultMessage is blank. Otherwise the
    /// message itself is the tooltip.
    /// </summary>
    public string ActionStatusToolTip =>
        Status switch
        {
            ClinicalFilingStatus.Success => string.IsNullOrWhiteSpace(ResultMessage)
                ? "Action completed successfully."
                : ResultMessage,
            ClinicalFilingStatus.Filing => string.IsNullOrWhiteSpace(ResultMessage)
                ? "Action in progress."
                : ResultMessage,
            ClinicalFilingStatus.Warning => string.IsNullOrWhiteSpace(ResultMessage)
                ? "Action completed but needs review."
                : ResultMessage,
            ClinicalFilingStatus.Failed => string.IsNullOrWhiteSpace(ResultMessage)
                ? "Action failed."
                : ResultMessage,
            ClinicalFilingStatus.Skipped => string.IsNullOrWhiteSpace(ResultMessage)
                ? "Action skipped."
                : ResultMessage,
            _ => string.Empty
        };
    /// <summary>
    /// Only a null detailed value triggers the fallback. An empty string from detailed data is
    /// shown as empty, not as the fallback text.
    /// </summary>
    public string TreatmentStateSummary =>
        _detailedClinicalData?.CurrentTitratingMedication
        ?? (ActiveTreatment ? "Treatment details not loaded yet" : "No active treatment recorded");
    /// <summary>
    /// Joins every searchable display value with single spaces, so blank entries leave runs of
    /// spaces. The conditional phrases let a text filter match medication states that have no
    /// visible text of their own.
    /// </summary>
    public string SearchText => string.Join(" ", new[]
    {
        PatientName,
        DateOfBirthDisplay,
        NhsNumber,
        ClinicalSystemId,
        AverageBp,
        TargetBp,
        LatestBp,
        Reason,
        ChangedDateDisplay,
        AwaitingSinceDisplay,
        MonitoringStartedDisplay,
        MonitoringReadingsDisplay,
        MonitoringCurrentEndDateDisplay,
        MonitoringMaximumEndDateDisplay,
        AverageDateDisplay,
        TreatmentStateSummary,
        AverageBadgeText,
        RxBadgeText,
        PatientDoesNotHaveCorrectMedication
            ? "patient does not have correct medication or dose"
            : string.Empty,
        HasUnfiledMedicationChange ? "unfiled automatic titration change" : string.Empty,
        HasMedicationAwaitingStart
            ? "medication not yet confirmed started"
            : string.Empty,
        MedicationDateDisplay(MedicationChangedAtUtc),
        MedicationDateDisplay(MedicationClinicalSystemFiledAtUtc),
        NoteBadgeText,
        ActionStatusBadgeText,
        ClinicalFilingStateLabel,
        ClinicalFilingSourceSummary,
        CoreClinicalFilingPreview,
        ResultMessage
    });
    /// <summary>
    /// Rebuilt on every read from the current mode, BP values and ResultMessage.
    /// </summary>
    public string SummaryText => BuildSummaryText();
    /// <summary>
    /// Non-empty only in the BloodsSoon, BloodsReview and Lifestyle modes. Every other mode shows
    /// no preview.
    /// </summary>
    public string ClinicalPreviewText => ViewMode is ClinicalFilingViewMode.BloodsSoon
        or ClinicalFilingViewMode.BloodsReview
        or ClinicalFilingViewMode.Lifestyle
        ? BuildClinicalFilingText()
        : string.Empty;
    /// <summary>
    /// These three names return the same text. A change to the preview inputs must raise each alias
    /// separately, as ApplyClinicalData and ApplyMatch do.
    /// </summary>
    public string ClinicalFilingDisplayText => ClinicalPreviewText;
    public string FilingPreviewText => ClinicalPreviewText;
    public string PreviewText => ClinicalPreviewText;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Clearing is always accepted, but a request to select only sticks while
            // IsActionSelectable is true. Setting true on a Success row leaves it false, and no
            // event is raised because the value did not change.
            var nextValue = value && IsActionSelectable;
            if (_isSelected == nextValue)
                return;

            _isSelected = nextValue;
            OnPropertyChanged();
        }
    }

    public ClinicalFilingStatus Status
    {
        get => _status;
        set
        {
            // Re-assigning the current status returns here, so no deselection or events happen.
            if (_status == value)
                return;

            _status = value;

            // Moving to a non-selectable status clears selection first. For example, a selected
            // Pending row set to Success becomes unselected. Moving back to Pending later does not
            // reselect it.
            if (!IsActionSelectable && _isSelected)
            {
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }

            // These names are raised because each is computed from Status.
            OnPropertyChanged();
            OnPropertyChanged(nameof(ActionStatusBadgeText));
            OnPropertyChanged(nameof(HasActionStatusBadge));
            OnPropertyChanged(nameof(IsActionSelectable));
            OnPropertyChanged(nameof(ActionStatusToolTip));
            OnPropertyChanged(nameof(ClinicalFilingDisplayText));
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public string ResultMessage
    {
        get => _resultMessage;
        set
        {
            // No equality check here, so assigning the same message still raises all four events.
            _resultMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ActionStatusToolTip));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Normalises the filed time to UTC and recomputes the unfiled flag from it, so an earlier
    /// JSON-supplied flag is overwritten. Then it raises every Rx-related display name.
    /// </summary>
    public void ApplyMedicationClinicalSystemFiledAtUtc(DateTimeOffset? filedAtUtc)
    {
        MedicationClinicalSystemFiledAtUtc = filedAtUtc?.ToUniversalTime();
        HasUnfiledMedicationChange = MedicationChangeNeedsFiling(
            MedicationChangedAtUtc,
            MedicationClinicalSystemFiledAtUtc);
        OnPropertyChanged(nameof(MedicationClinicalSystemFiledAtUtc));
        OnPropertyChanged(nameof(HasUnfiledMedicationChange));
        OnPropertyChanged(nameof(HasRxBadge));
        OnPropertyChanged(nameof(RxBadgeText));
        OnPropertyChanged(nameof(RxBadgeToolTip));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// Builds a row in Lifestyle mode from a lifestyle patient object. This mode has no
    /// filing-status fields or pending attempts, so IsSelected depends only on whether any change
    /// survived filtering.
    /// </summary>
    public static ClinicalFilingCandidateViewModel FromLifestylePatient(JObject patient)
    {
        var fullName = Value(patient, "name", "Name");
        // The count of 2 splits at the first space only, so "Ann Marie Smith" gives first name
        // "Ann" and last name "Marie Smith".
        var nameParts = fullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var dobText = FormatDateOfBirth(Value(patient, "dateOfBirth"), out var dob);
        // Superseded or blank summaries format to an empty string and are dropped here. A missing
        // "changes" key yields an empty array.
        var changes = patient["changes"]?.Children<JObject>().Where(change =>
            !string.IsNullOrWhiteSpace(FormatLifestyleSummary(Value(change, "currentSummary")))).ToArray()
            ?? [];
        // The preview separates changes with a blank line. ToLifestyleClinicalData uses a single
        // newline instead.
        var fullText = string.Join(Environment.NewLine + Environment.NewLine,
            changes.Select(change => FormatLifestyleSummary(Value(change, "currentSummary"))));

        // Status is Pending and there is no attempt id, so IsSelected = true takes effect when at
        // least one change survived. With none, the row starts unselected and Reason reads "0
        // lifestyle changes".
        var candidate = new ClinicalFilingCandidateViewModel
        {
            PatientId = Value(patient, "patientId"),
            FirstName = nameParts.Length > 0 ? nameParts[0] : string.Empty,
            LastName = nameParts.Length > 1 ? nameParts[1] : string.Empty,
            DateOfBirth = dob,
            DateOfBirthDisplay = dobText,
            NhsNumber = Value(patient, "nhsNumber"),
            ClinicalSystemId = Value(patient, "clinicalSystemId"),
            ViewMode = ClinicalFilingViewMode.Lifestyle,
            Reason = $"{changes.Length}{(changes.Length == 1 ? " lifestyle change" : " lifestyle changes")}",
            ClinicalFilingPayloadHash = Value(patient, "payloadHash"),
            CoreClinicalFilingPreview = fullText,
            LifestyleChanges = changes,
            IsSelected = changes.Length > 0
        };

        return candidate;
    }

    /// <summary>
    /// Returns null as soon as any change lacks a non-blank local code or SNOMED code, so no
    /// partial set of events is produced. An empty LifestyleChanges list gives data with no events
    /// rather than null.
    /// </summary>
    public PelsaRoClinData? ToLifestyleClinicalData(SystemType systemType)
    {
        // The lower-case scheme name is the JSON key under "filing". The upper-case form is
        // written to the event. Only the first entry under each scheme is used.
        var scheme = systemType == SystemType.Vision ? "ctv3" : "read2";
        var events = new List<PelsaRoCodedEvent>();
        foreach (var change in LifestyleChanges)
        {
            var filing = change["filing"] as JObject;
            var local = filing?[scheme]?.Children<JObject>().FirstOrDefault();
            var snomed = filing?["snomed"]?.Children<JObject>().FirstOrDefault();
            if (local is null || snomed is null
                || string.IsNullOrWhiteSpace(Value(local, "code"))
                || string.IsNullOrWhiteSpace(Value(snomed, "code")))
                return null;

            // Value picks the first non-blank key, not the first parsable one. An unparsable
            // occurredOn therefore leaves the date default even when respondedOn is valid. A
            // default date becomes today.
            DateTime.TryParse(Value(change, "occurredOn", "respondedOn", "selectedOn"),
                out var date);
            events.Add(new PelsaRoCodedEvent
            {
                Code = Value(local, "code"),
                Scheme = systemType == SystemType.Vision ? "CTV3" : "READ2",
                Description = Value(local, "description"),
                SnomedCode = Value(snomed, "code"),
                Narrative = FormatLifestyleSummary(Value(change, "currentSummary")),
                OccurredOn = date == default ? DateTime.Today : date
            });
        }

        // TimeTaken is set to today for the whole lifestyle payload.
        return new PelsaRoClinData
        {
            BPFullText = string.Join(Environment.NewLine,
                LifestyleChanges.Select(x => FormatLifestyleSummary(Value(x, "currentSummary")))),
            TimeTaken = DateTime.Today,
            CodedEvents = events
        };
    }

    /// <summary>
    /// Builds a row for any non-lifestyle view mode from a core patient object. Most fields are
    /// read under camelCase and PascalCase keys, and filing details come from
    /// ClinicalFilingRequirement.
    /// </summary>
    public static ClinicalFilingCandidateViewModel FromCorePatient(
        JObject patient,
        ClinicalFilingViewMode mode)
    {
        // Only these three modes start selected. Rows in every other mode are listed but start
        // unselected.
        var selectableMode = mode is ClinicalFilingViewMode.AwaitingMatch
            or ClinicalFilingViewMode.BloodsSoon
            or ClinicalFilingViewMode.BloodsReview;
        // Only the two bloods modes use the server's filing status. In other modes Status starts
        // Pending and ResultMessage empty.
        var needsClinicalFilingKnown = mode is ClinicalFilingViewMode.BloodsSoon
            or ClinicalFilingViewMode.BloodsReview;
        var filingRequirement = ClinicalFilingRequirement.FromCorePatient(patient, mode);
        var firstName = Value(patient, "firstname", "firstName");
        var lastName = Value(patient, "surname", "lastName");
        var patientName = Value(patient, "name", "Name", "patientName", "PatientName");
        // The combined name fills only the halves that are missing. With firstname "Ann" present,
        // surname missing and name "Ann Marie Smith", lastName becomes "Marie Smith".
        if ((string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            && !string.IsNullOrWhiteSpace(patientName))
        {
            var nameParts = patientName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (nameParts.Length > 0 && string.IsNullOrWhiteSpace(firstName))
            {
                firstName = nameParts[0];
            }

            if (nameParts.Length > 1 && string.IsNullOrWhiteSpace(lastName))
            {
                lastName = string.Join(" ", nameParts.Skip(1));
            }
        }
        var dobText = FormatDateOfBirth(Value(
            patient,
            "dateOfBirth",
            "DateOfBirth",
            "dob",
            "DOB"), out var dob);
        // changedDate falls back to the TimeTaken keys, and TimeTaken falls back to changedDate in
        // the initialiser, so either value fills the other when one is missing.
        DateTime.TryParse(Value(
            patient,
            "changedDate",
            "ChangedDate",
            "TimeTaken",
            "timeTaken"), out var changedDate);
        // Uses the current culture. On failure timeTaken stays default and the initialiser
        // substitutes changedDate.
        DateTime.TryParse(Value(patient, "TimeTaken", "timeTaken"), out var timeTaken);
        DateTime.TryParse(Value(
            patient,
            "awaitingActivationSince",
            "AwaitingActivationSince"), out var awaitingSince);
        DateTime.TryParse(Value(patient, "monitoringStarted", "MonitoringStarted"), out var monitoringStarted);
        DateTime.TryParse(Value(patient, "monitoringCurrentEndDate", "MonitoringCurrentEndDate"), out var monitoringCurrentEndDate);
        DateTime.TryParse(Value(patient, "monitoringMaximumEndDate", "MonitoringMaximumEndDate"), out var monitoringMaximumEndDate);
        // A default result is turned into null for ActivelyManagedUntil in the initialiser.
        DateTime.TryParse(Value(patient, "activelyManagedUntil", "ActivelyManagedUntil"), out var activelyManagedUntil);
        var medicationChangedAtUtc = NullableDateTimeOffsetValue(patient,
            "medicationChangedAtUtc", "MedicationChangedAtUtc");
        var medicationClinicalSystemFiledAtUtc = NullableDateTimeOffsetValue(patient,
            "medicationClinicalSystemFiledAtUtc", "MedicationClinicalSystemFiledAtUtc");
        // An explicit JSON flag wins, even false. The timestamp comparison is used only when both
        // spellings are absent or null.
        var hasUnfiledMedicationChange =
            patient.Value<bool?>("hasUnfiledMedicationChange")
            ?? patient.Value<bool?>("HasUnfiledMedicationChange")
            ?? MedicationChangeNeedsFiling(
                medicationChangedAtUtc,
                medicationClinicalSystemFiledAtUtc);
        // Because == binds tighter than ??, this reads as "PascalCase flag if present, else
        // camelCase flag equals true". A missing value becomes false. PascalCase is checked first
        // here, unlike the other flags.
        var activeTreatment = patient.Value<bool?>("ActiveTreatment")
            ?? patient.Value<bool?>("activeTreatment") == true;
        // With neither key present, active management follows activeTreatment.
        var isActivelyManaged = patient.Value<bool?>("isActivelyManaged")
            ?? patient.Value<bool?>("IsActivelyManaged") ?? activeTreatment;

        // Initialiser order matters. Status and the pending attempt id are assigned before
        // IsSelected, so the IsSelected setter clamps against them and a Warning row or one with a
        // pending attempt starts unselected.
        var candidate = new ClinicalFilingCandidateViewModel
        {
            PatientId = Value(patient, "id", "patientId"),
            ViewMode = mode,
            Status = needsClinicalFilingKnown
                ? filingRequirement.InitialStatus
                : ClinicalFilingStatus.Pending,
            PendingClinicalFilingAttemptId = Value(patient, "pendingClinicalFilingAttemptId"),
            FirstName = firstName,
            LastName = lastName,
            DateOfBirth = dob,
            DateOfBirthDisplay = dobText,
            Sex = Value(patient, "sex", "Sex"),
            IsSelected = selectableMode && (!needsClinicalFilingKnown || filingRequirement.NeedsFiling),
            ResultMessage = needsClinicalFilingKnown ? filingRequirement.InitialResultMessage : string.Empty,
            Reason = ModeReason(mode, patient),
            NhsNumber = Value(patient, "nhsNumber", "NhsNumber", "NHSNumber"),
            ClinicalSystemId = Value(patient, "clinicalSystemId", "ClinicalSystemId"),
            AvSBP = Value(patient, "AvSBP", "avSBP", "averageSystolic"),
            AvDBP = Value(patient, "AvDBP", "avDBP", "averageDiastolic"),
            TargetSBP = Value(patient, "TargetSBP", "targetSBP", "targetSystolic"),
            TargetDBP = Value(patient, "TargetDBP", "targetDBP", "targetDiastolic"),
            LatestSBP = Value(patient,
                "LatestSBP",
                "latestSBP",
                "latestSystolic",
                "lastSBP"),
            LatestDBP = Value(patient,
                "LatestDBP",
                "latestDBP",
                "latestDiastolic",
                "lastDBP"),
            ChangedDate = changedDate,
            TimeTaken = timeTaken == default ? changedDate : timeTaken,
            AwaitingSince = awaitingSince,
            MonitoringStarted = monitoringStarted,
            MonitoringCurrentEndDate = monitoringCurrentEndDate,
            MonitoringMaximumEndDate = monitoringMaximumEndDate,
            MonitoringExtensionCount = IntValue(patient,
                "monitoringExtensionCount",
                "MonitoringExtensionCount"),
            ActiveTreatment = activeTreatment,
            IsActivelyManaged = isActivelyManaged,
            ActivelyManagedUntil = activelyManagedUntil == default
                ? null
                : activelyManagedUntil,
            HighlightOlder = patient.Value<bool?>("highlightOlder")
                ?? patient.Value<bool?>("HighlightOlder") == true,
            HasTitratingMedication = patient.Value<bool?>("hasTitratingMedication")
                ?? patient.Value<bool?>("HasTitratingMedication") == true,
            HasMedicationAwaitingStart = patient.Value<bool?>("hasMedicationAwaitingStart")
                ?? patient.Value<bool?>("HasMedicationAwaitingStart") == true,
            PatientDoesNotHaveCorrectMedication =
                patient.Value<bool?>("patientDoesNotHaveCorrectMedication")
                ?? patient.Value<bool?>("PatientDoesNotHaveCorrectMedication") == true,
            MedicationChangedAtUtc = medicationChangedAtUtc,
            MedicationClinicalSystemFiledAtUtc = medicationClinicalSystemFiledAtUtc,
            HasUnfiledMedicationChange = hasUnfiledMedicationChange,
            ManagedOutsidePelsaRo =
                patient.Value<bool?>("managedOutsidePelsaRo")
                ?? patient.Value<bool?>("ManagedOutsidePelsaRo") == true,
            HasNotes = patient.Value<bool?>("hasNotes") ?? patient.Value<bool?>("HasNotes") == true,
            NoteCount = patient.Value<int?>("noteCount") ?? patient.Value<int?>("NoteCount") ?? 0,
            NoCurrentAverageSinceMedicationChange = patient.Value<bool?>("noCurrentAverageSinceMedicationChange")
                ?? patient.Value<bool?>("NoCurrentAverageSinceMedicationChange") == true,
            IsPartialAverage = patient.Value<bool?>("isPartialAverage")
                ?? patient.Value<bool?>("IsPartialAverage") == true,
            PartialAverageStatus = Value(patient, "partialAverageStatus", "PartialAverageStatus"),
            NeedsClinicalFiling = filingRequirement.NeedsFiling,
            ClinicalFilingState = filingRequirement.State,
            ClinicalFilingStateLabel = filingRequirement.Label,
            ClinicalFilingPayloadHash = filingRequirement.PayloadHash,
            ClinicalFilingSourceSummary = filingRequirement.SourceSummary,
            CoreClinicalFilingPreview = filingRequirement.Preview,
            PendingClinicalFilingAttemptStatus = Value(patient, "pendingClinicalFilingAttemptStatus"),
            PendingClinicalFilingPreview = Value(patient, "pendingClinicalFilingPreview"),
            PendingClinicalFilingStartedAtUtc = NullableDateTimeOffsetValue(
                patient,
                "pendingClinicalFilingStartedAtUtc"),
            LastClinicalFilingPreview = filingRequirement.LastFiledPreview,
            LastClinicalFilingAtUtc = filingRequirement.LastFiledAtUtc,
            HasStructuredClinicalFilingComparison = filingRequirement.HasStructuredComparison,
            ClinicalFilingChanges = filingRequirement.Changes,
            ReadingsIncluded = IntValue(patient, "readingsIncluded", "ReadingsIncluded"),
            SessionsIncluded = IntValue(patient, "sessionsIncluded", "SessionsIncluded")
        };
        // A BloodsSoon row whose server flag is false and state blank gets Success status and
        // "Clinical filing current.", and its IsSelected request evaluates to false. A
        // save-required or outcome-unknown row gets Warning and its label as message, so it cannot
        // be selected.
        return candidate;
    }

    /// <summary>
    /// Filing status parsed from a core patient object. Its init-only properties are set only by
    /// FromCorePatient, and the row copies them into its own properties.
    /// </summary>
    private sealed class ClinicalFilingRequirement
    {
        public bool NeedsFiling { get; private init; }
        public string State { get; private init; } = string.Empty;
        public string Label { get; private init; } = string.Empty;
        public string PayloadHash { get; private init; } = string.Empty;
        public string SourceSummary { get; private init; } = string.Empty;
        public string Preview { get; private init; } = string.Empty;
        public string LastFiledPreview { get; private init; } = string.Empty;
        public DateTimeOffset? LastFiledAtUtc { get; private init; }
        public bool HasStructuredComparison { get; private init; }
        public IReadOnlyList<ClinicalFilingChangeViewModel> Changes { get; private init; }
            = Array.Empty<ClinicalFilingChangeViewModel>();
        public string Message { get; private init; } = string.Empty;
        /// <summary>
        /// The two attempt states map to Warning regardless of NeedsFiling. Otherwise rows needing
        /// filing start Pending and current rows start Success.
        /// </summary>
        public ClinicalFilingStatus InitialStatus =>
            State is "save-required" or "outcome-unknown"
                ? ClinicalFilingStatus.Warning
                : NeedsFiling ? ClinicalFilingStatus.Pending : ClinicalFilingStatus.Success;
        /// <summary>
        /// For the warning states the label becomes the message. Message is set only when the
        /// server status is missing, which is a NeedsFiling row, so current rows normally get the
        /// default text.
        /// </summary>
        public string InitialResultMessage =>
            State is "save-required" or "outcome-unknown"
                ? Label : NeedsFiling
                    ? Message
                    : string.IsNullOrWhiteSpace(Message) ? "Clinical filing current." : Message;

        public static ClinicalFilingRequirement FromCorePatient(
            JObject patient,
            ClinicalFilingViewMode mode)
        {
            var needsClinicalFilingKnown = mode is ClinicalFilingViewMode.BloodsSoon
                or ClinicalFilingViewMode.BloodsReview;
            // Non-bloods modes skip parsing entirely. The caller ignores InitialStatus and
            // InitialResultMessage for these modes.
            if (!needsClinicalFilingKnown)
                return new ClinicalFilingRequirement { NeedsFiling = true };

            var needsClinicalFiling = patient.Value<bool?>("needsClinicalFiling");
            // A missing or null flag is treated as needing filing, with a message saying so,
            // rather than as current.
            if (needsClinicalFiling == null)
            {
                return new ClinicalFilingRequirement
                {
                    NeedsFiling = true,
                    State = "needs-filing",
                    Label = "Needs filing",
                    Message = "Core did not return clinical filing status."
                };
            }

            // Each change field is read under camelCase then PascalCase. Null values become empty
            // strings, and entries whose label is blank are dropped.
            var changesToken = patient["clinicalFilingChanges"] ?? patient["ClinicalFilingChanges"];
            var changes = changesToken?.Children<JObject>()
                .Select(change => new ClinicalFilingChangeViewModel
                {
                    Label = change.Value<string>("label")
                        ?? change.Value<string>("Label") ?? string.Empty,
                    PreviousValue = change.Value<string>("previousValue")
                        ?? change.Value<string>("PreviousValue") ?? string.Empty,
                    CurrentValue = change.Value<string>("currentValue")
                        ?? change.Value<string>("CurrentValue") ?? string.Empty
                })
                .Where(change => !string.IsNullOrWhiteSpace(change.Label))
                .ToArray() ?? [];

            // Apart from the comparison flag, these fields are read only under camelCase keys.
            return new ClinicalFilingRequirement
            {
                NeedsFiling = needsClinicalFiling.Value,
                State = patient.Value<string>("clinicalFilingState") ?? string.Empty,
                Label = patient.Value<string>("clinicalFilingStateLabel") ?? string.Empty,
                PayloadHash = patient.Value<string>("clinicalFilingPayloadHash") ?? string.Empty,
                SourceSummary = patient.Value<string>("clinicalFilingSourceSummary") ?? string.Empty,
                Preview = patient.Value<string>("clinicalFilingPreview") ?? string.Empty,
                LastFiledPreview = patient.Value<string>("lastClinicalFilingPreview") ?? string.Empty,
                LastFiledAtUtc = NullableDateTimeOffsetValue(patient, "lastClinicalFilingAtUtc"),
                HasStructuredComparison = patient.Value<bool?>("hasStructuredClinicalFilingComparison")
                    ?? patient.Value<bool?>("HasStructuredClinicalFilingComparison") == true,
                Changes = changes
            };
        }
    }

    /// <summary>
    /// Negative counts are clamped to zero, and HasNotes is derived from the count here, unlike the
    /// factory, which reads HasNotes separately. Called only from CompleteNotePreviewLoad.
    /// </summary>
    private void ApplyNotesMetadata(int noteCount, DateTime? activelyManagedUntil, bool isActivelyManaged)
    {
        NoteCount = Math.Max(0, noteCount);
        HasNotes = NoteCount > 0;
        ActivelyManagedUntil = activelyManagedUntil;
        IsActivelyManaged = isActivelyManaged;
        OnPropertyChanged(nameof(NoteBadgeText));
        OnPropertyChanged(nameof(HasNoteBadge));
        OnPropertyChanged(nameof(IsActivelyManaged));
        OnPropertyChanged(nameof(ActivelyManagedUntil));
        OnPropertyChanged(nameof(SearchText));
    }

    /// <summary>
    /// Increments the count and resets the preview to idle, so the next hover starts a fresh load
    /// that includes the new note.
    /// </summary>
    public void ApplyNoteCreated()
    {
        NoteCount = Math.Max(0, NoteCount) + 1;
        HasNotes = true;
        // This also clears an in-flight load flag, so a CompleteNotePreviewLoad arriving
        // afterwards is ignored.
        InvalidateNotePreview();
        OnPropertyChanged(nameof(NoteBadgeText));
        OnPropertyChanged(nameof(HasNoteBadge));
        OnPropertyChanged(nameof(SearchText));
    }

    /// <summary>
    /// ToUniversalTime treats an Unspecified-kind value as local time. A time already past gives
    /// IsActivelyManaged false, but the date is still stored.
    /// </summary>
    public void ApplyTemporaryActiveManagement(DateTime activelyManagedUntil)
    {
        ActivelyManagedUntil = activelyManagedUntil;
        IsActivelyManaged = activelyManagedUntil.ToUniversalTime() > DateTime.UtcNow;
        OnPropertyChanged(nameof(ActivelyManagedUntil));
        OnPropertyChanged(nameof(IsActivelyManaged));
        OnPropertyChanged(nameof(SearchText));
    }

    /// <summary>
    /// Marks the row as having an outstanding filing attempt. Warning status plus the id make it
    /// unselectable, and IsSelected = false clears any remaining selection. The message depends
    /// only on whether status equals "save-required". Any other status gets the outcome-unknown
    /// text.
    /// </summary>
    public void ApplyPendingClinicalFilingAttempt(
        string id,
        string status,
        string preview,
        DateTimeOffset? startedAtUtc)
    {
        PendingClinicalFilingAttemptId = id;
        PendingClinicalFilingAttemptStatus = status;
        PendingClinicalFilingPreview = preview;
        PendingClinicalFilingStartedAtUtc = startedAtUtc;
        Status = ClinicalFilingStatus.Warning;
        IsSelected = false;
        ResultMessage = status == "save-required"
            ? "Updated open SystmOne record. Please check and save it before closing."
            : "Outcome unknown — check the clinical record before sending again.";
        OnPropertyChanged(nameof(PendingClinicalFilingAttemptId));
    }

    /// <summary>
    /// Clears only the attempt fields. Status is left as it was, so a Warning row stays
    /// unselectable until its Status changes.
    /// </summary>
    public void ClearPendingClinicalFilingAttempt()
    {
        PendingClinicalFilingAttemptId = string.Empty;
        PendingClinicalFilingAttemptStatus = string.Empty;
        PendingClinicalFilingPreview = string.Empty;
        PendingClinicalFilingStartedAtUtc = null;
        OnPropertyChanged(nameof(PendingClinicalFilingAttemptId));
    }

    /// <summary>
    /// Always stores the detailed data, which can change IsCurrentAverageUnavailable through its
    /// no-readings flag. Stored average halves are replaced only when both detailed halves are
    /// numeric, targets only when non-blank, and TimeTaken only with a usable average and a set
    /// time.
    /// </summary>
    public void ApplyClinicalData(PelsaRoClinData clinicalData)
    {
        var hasUsableAverage = CoreClinicalData.HasNumericBpPart(clinicalData.AvSBP)
            && CoreClinicalData.HasNumericBpPart(clinicalData.AvDBP);

        _detailedClinicalData = clinicalData;

        if (hasUsableAverage)
        {
            AvSBP = clinicalData.AvSBP;
            AvDBP = clinicalData.AvDBP;
        }

        TargetSBP = string.IsNullOrWhiteSpace(clinicalData.TargetSBP) ? TargetSBP : clinicalData.TargetSBP;
        TargetDBP = string.IsNullOrWhiteSpace(clinicalData.TargetDBP) ? TargetDBP : clinicalData.TargetDBP;

        if (hasUsableAverage && clinicalData.TimeTaken != default)
        {
            TimeTaken = clinicalData.TimeTaken;
        }

        OnPropertyChanged(nameof(HasDetailedClinicalData));
        OnPropertyChanged(nameof(IsCurrentAverageUnavailable));
        OnPropertyChanged(nameof(AverageBp));
        OnPropertyChanged(nameof(AverageDateDisplay));
        OnPropertyChanged(nameof(AverageBadgeText));
        OnPropertyChanged(nameof(HasAverageBadge));
        OnPropertyChanged(nameof(AverageBadgeToolTip));
        OnPropertyChanged(nameof(TargetBp));
        OnPropertyChanged(nameof(TreatmentStateSummary));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(PreviewText));
        OnPropertyChanged(nameof(ClinicalPreviewText));
        OnPropertyChanged(nameof(ClinicalFilingDisplayText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(FilingPreviewText));
    }
    
    /// <summary>
    /// Returns true only from the idle state. A caller that gets true must finish with
    /// CompleteNotePreviewLoad or FailNotePreviewLoad. False means a load is in flight or the
    /// preview is already loaded.
    /// </summary>
    public bool TryBeginNotePreviewLoad()
    {
        if (_notePreviewLoading || _notePreviewLoaded)
            return false;

        _notePreviewLoading = true;
        _notePreviewText = "Loading patient notes...";
        OnPropertyChanged(nameof(NoteHoverText));
        return true;
    }

    public void CompleteNotePreviewLoad(
        string previewText, int noteCount, DateTime? activelyManagedUntil, bool isActivelyManaged)
    {
        // Ignored when no load is in flight, including after ApplyNoteCreated reset the state
        // during the load.
        if (!_notePreviewLoading)
            return;

        // A notes load is otherwise read-only, but it refreshes the same
        // backend-owned metadata surfaced by the patient-note preview.
        ApplyNotesMetadata(noteCount, activelyManagedUntil, isActivelyManaged);
        // Moves to the loaded state, which blocks further loads until InvalidateNotePreview.
        _notePreviewLoading = false;
        _notePreviewLoaded = true;
        _notePreviewText = previewText;
        OnPropertyChanged(nameof(NoteHoverText));
    }

    /// <summary>
    /// Returns to idle rather than loaded, so a later TryBeginNotePreviewLoad can retry. The error
    /// text stays as the hover text until then.
    /// </summary>
    public void FailNotePreviewLoad(string errorText)
    {
        if (!_notePreviewLoading)
            return;

        _notePreviewLoading = false;
        _notePreviewLoaded = false;
        _notePreviewText = errorText;
        OnPropertyChanged(nameof(NoteHoverText));
    }

    /// <summary>
    /// A blank preview text makes NoteHoverText fall back to the default hover text.
    /// </summary>
    private void InvalidateNotePreview()
    {
        _notePreviewLoading = false;
        _notePreviewLoaded = false;
        _notePreviewText = string.Empty;
        OnPropertyChanged(nameof(NoteHoverText));
    }

    /// <summary>
    /// Null arguments are stored as empty strings. The preview and summary names are raised with
    /// the ids.
    /// </summary>
    public void ApplyMatch(string nhsNumber, string clinicalSystemId)
    {
        NhsNumber = nhsNumber ?? string.Empty;
        ClinicalSystemId = clinicalSystemId ?? string.Empty;
        OnPropertyChanged(nameof(NhsNumber));
        OnPropertyChanged(nameof(ClinicalSystemId));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(PreviewText));
        OnPropertyChanged(nameof(ClinicalPreviewText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(FilingPreviewText));
    }

    /// <summary>
    /// Detailed data is preferred when its average halves are numeric. When the average is
    /// unavailable, both halves are sent as "0" with NoReadingsSinceMedicationChange true.
    /// TimeTaken falls back from the detailed time to the row's time and then to DateTime.Now.
    /// </summary>
    public PelsaRoClinData ToClinicalData()
    {
        var hasCoreFilingPreview = !string.IsNullOrWhiteSpace(CoreClinicalFilingPreview);
        // BPFullText and DisplayString both get the same filing text as the preview, so what is
        // filed matches what was shown.
        var displayText = BuildClinicalFilingText();
        var hasUsableAverage = _detailedClinicalData is not null
            && CoreClinicalData.HasNumericBpPart(_detailedClinicalData.AvSBP)
            && CoreClinicalData.HasNumericBpPart(_detailedClinicalData.AvDBP);
        var timeTaken = hasUsableAverage && _detailedClinicalData!.TimeTaken != default
            ? _detailedClinicalData.TimeTaken
            : TimeTaken == default ? DateTime.Now : TimeTaken;

        return new PelsaRoClinData
        {
            AvSBP = IsCurrentAverageUnavailable
                ? "0"
                : hasUsableAverage ? _detailedClinicalData!.AvSBP : AvSBP,
            AvDBP = IsCurrentAverageUnavailable
                ? "0"
                : hasUsableAverage ? _detailedClinicalData!.AvDBP : AvDBP,
            TargetSBP = string.IsNullOrWhiteSpace(_detailedClinicalData?.TargetSBP) ? TargetSBP : _detailedClinicalData!.TargetSBP,
            TargetDBP = string.IsNullOrWhiteSpace(_detailedClinicalData?.TargetDBP) ? TargetDBP : _detailedClinicalData!.TargetDBP,
            TimeTaken = timeTaken,
            CurrentTitratingMedication = hasCoreFilingPreview
                ? string.Empty
                : _detailedClinicalData?.CurrentTitratingMedication ?? TreatmentStateSummary,
            BPFullText = displayText,
            DisplayString = displayText,
            NoReadingsSinceMedicationChange = IsCurrentAverageUnavailable
        };
    }

    /// <summary>
    /// IdToFind repeats PatientId. The filing state, label, hash and source summary are echoed as
    /// received from the server.
    /// </summary>
    public object ToCoreUpdatePayload() => new
    {
        PatientId,
        IdToFind = PatientId,
        NhsNumber,
        ClinicalSystemId,
        ClinicalFilingState,
        ClinicalFilingStateLabel,
        ClinicalFilingPayloadHash,
        ClinicalFilingSourceSummary
    };

    /// <summary>
    /// DateOfBirth is sent as the DateTime value, which is default when the date of birth could not
    /// be parsed.
    /// </summary>
    public object ToCoreDetailsPayload() => new
    {
        PatientId,
        IdToFind = PatientId,
        FirstName,
        LastName,
        DateOfBirth,
        Sex,
        NhsNumber,
        ClinicalSystemId,
        ActiveTreatment
    };

    /// <summary>
    /// Lifestyle rows reuse the preview. Awaiting-match and other non-bloods rows show the reason
    /// or match result. Bloods rows show a BP summary that leaves out ResultMessage.
    /// </summary>
    private string BuildSummaryText()
    {
        if (ViewMode == ClinicalFilingViewMode.Lifestyle)
            return ClinicalPreviewText;

        if (ViewMode == ClinicalFilingViewMode.AwaitingMatch)
        {
            var matchResult = string.IsNullOrWhiteSpace(ResultMessage) ? "Not matched yet." : ResultMessage;
            return
                "Awaiting clinical-system match." +
                Environment.NewLine +
                "Result: " + matchResult;
        }

        if (ViewMode is not (ClinicalFilingViewMode.BloodsSoon or ClinicalFilingViewMode.BloodsReview))
        {
            var result = string.IsNullOrWhiteSpace(ResultMessage)
                ? "No batch action available for this view."
                : ResultMessage;
            return
                "Review reason: " + Reason + "." +
                Environment.NewLine +
                "Result: " + result;
        }

        // Each missing BP pair becomes "Not available". Present pairs gain a " mmHg" suffix, so
        // "140/85" reads "140/85 mmHg".
        var latest = string.IsNullOrWhiteSpace(LatestBp) ? "Not available" : LatestBp + " mmHg";
        var target = string.IsNullOrWhiteSpace(TargetBp) ? "Not available" : TargetBp + " mmHg";
        var average = string.IsNullOrWhiteSpace(AverageBp) ? "Not available" : AverageBp + " mmHg";

        return
            "Optimise BP clinical summary:" +
            Environment.NewLine +
            "Average BP: " + average + "." +
            Environment.NewLine +
            "Latest BP: " + latest + "." +
            Environment.NewLine +
            "Target BP: " + target + "." +
            Environment.NewLine +
            "Current Optimise BP treatment state: " + TreatmentStateSummary + "." +
            Environment.NewLine +
            "Review reason: " + Reason + ".";
    }

    /// <summary>
    /// Precedence: lifestyle preview, the unavailable-average rewrite, the server preview, then the
    /// detailed display string when its own average halves are numeric. The locally built text
    /// comes last.
    /// </summary>
    private string BuildClinicalFilingText()
    {
        if (ViewMode == ClinicalFilingViewMode.Lifestyle)
            return CoreClinicalFilingPreview;

        if (IsCurrentAverageUnavailable)
            return BuildUnavailableAverageFilingText();

        if (!string.IsNullOrWhiteSpace(CoreClinicalFilingPreview))
            return CoreClinicalFilingPreview;

        if (!string.IsNullOrWhiteSpace(_detailedClinicalData?.DisplayString)
            && (IsCurrentAverageUnavailable
                || (CoreClinicalData.HasNumericBpPart(_detailedClinicalData.AvSBP)
                    && CoreClinicalData.HasNumericBpPart(_detailedClinicalData.AvDBP))))
        {
            return _detailedClinicalData.DisplayString;
        }

        var latest = string.IsNullOrWhiteSpace(LatestBp) ? "Not available" : LatestBp + " mmHg";
        var target = string.IsNullOrWhiteSpace(TargetBp) ? "Not available" : TargetBp + " mmHg";
        var average = string.IsNullOrWhiteSpace(AverageBp) ? "Not available" : AverageBp + " mmHg";

        return
            "Optimise BP home blood pressure update:" +
            Environment.NewLine +
            "Average BP: " + average + "." +
            Environment.NewLine +
            "Latest BP: " + latest + "." +
            Environment.NewLine +
            "Target BP: " + target + "." +
            Environment.NewLine +
            "Current Optimise BP treatment state: " + TreatmentStateSummary + "." +
            Environment.NewLine +
            "Reason for filing: " + Reason + ".";
    }

    /// <summary>
    /// Keeps the server preview but forces its average line to the fixed no-average sentence.
    /// Without a server preview it builds local text with that line.
    /// </summary>
    private string BuildUnavailableAverageFilingText()
    {
        const string averageLine = "Average BP: No current average since medication change.";

        if (!string.IsNullOrWhiteSpace(CoreClinicalFilingPreview))
        {
            // Mixed line endings are first normalised to "\n" so a preview with "\r\n" splits into
            // lines cleanly.
            var lines = CoreClinicalFilingPreview
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .ToList();
            // The first line starting with "Average BP:" is replaced, ignoring case and leading
            // spaces. In "Header", "Average BP: 150/90 mmHg.", "Target BP: …", only the second
            // line changes. With no such line, the sentence is put first.
            var averageIndex = lines.FindIndex(line =>
                line.TrimStart().StartsWith("Average BP:", StringComparison.OrdinalIgnoreCase));
            if (averageIndex >= 0)
            {
                lines[averageIndex] = averageLine;
            }
            else
            {
                lines.Insert(0, averageLine);
            }

            // Trailing blank lines or spaces left by the split are trimmed off.
            return string.Join(Environment.NewLine, lines).TrimEnd();
        }

        var latest = string.IsNullOrWhiteSpace(LatestBp) ? "Not available" : LatestBp + " mmHg";
        var target = string.IsNullOrWhiteSpace(TargetBp) ? "Not available" : TargetBp + " mmHg";

        return
            "Optimise BP home blood pressure update:" +
            Environment.NewLine +
            averageLine +
            Environment.NewLine +
            "Latest BP: " + latest + "." +
            Environment.NewLine +
            "Target BP: " + target + "." +
            Environment.NewLine +
            "Current Optimise BP treatment state: " + TreatmentStateSummary + "." +
            Environment.NewLine +
            "Reason for filing: " + Reason + ".";
    }

    /// <summary>
    /// Both stored halves must pass CoreClinicalData.HasNumericBpPart. One missing or non-numeric
    /// half makes the average unusable.
    /// </summary>
    private bool HasUsableAverage =>
        CoreClinicalData.HasNumericBpPart(AvSBP) && CoreClinicalData.HasNumericBpPart(AvDBP);

    /// <summary>
    /// Used for the average, target and latest pairs. Either half blank gives "", which the text
    /// builders render as "Not available".
    /// </summary>
    private static string JoinBp(string systolic, string diastolic) =>
        string.IsNullOrWhiteSpace(systolic) || string.IsNullOrWhiteSpace(diastolic)
            ? string.Empty
            : systolic + "/" + diastolic;

    /// <summary>
    /// Tries each key in order and returns the first token whose text is non-blank. Blank values
    /// fall through to later spellings, and no match gives an empty string.
    /// </summary>
    private static string Value(JObject obj, params string[] names) =>
        names.Select(n => obj[n]?.ToString()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
        ?? string.Empty;

    private const string NoAverageSinceRxChange = "No average since Rx change";

    /// <summary>
    /// Hides superseded lifestyle goals by returning an empty string. Otherwise it rewrites a
    /// recognised goal summary into a fixed three-line form, and returns any unrecognised summary
    /// unchanged, untrimmed.
    /// </summary>
    private static string FormatLifestyleSummary(string summary)
    {
        // A summary ending in "Status: Superseded." must not be offered
        // as new filing.
        var normalisedSummary = summary.Trim();
        // Only a "Status: " at the start or after whitespace counts. The whole remainder must
        // equal Superseded once trailing dots are removed, so "Status: Superseded." matches but
        // "Status: Superseded later" does not.
        var previousStatusIndex = normalisedSummary.LastIndexOf(
            "Status: ", StringComparison.OrdinalIgnoreCase);
        if (previousStatusIndex >= 0
            && (previousStatusIndex == 0
                || char.IsWhiteSpace(normalisedSummary[previousStatusIndex - 1])))
        {
            var previousStatus = normalisedSummary[
                    (previousStatusIndex + "Status: ".Length)..]
                .Trim()
                .TrimEnd('.');
            if (string.Equals(
                previousStatus,
                "Superseded",
                StringComparison.OrdinalIgnoreCase))
                return string.Empty;
        }

        var text = normalisedSummary.Replace("\r\n", "\n").Replace('\r', '\n');
        // The multi-line form is first turned into the single-line form, so both forms share the
        // parsing below. "Optimise BP Lifestyle\nNew goal: Walk: 30 min.\nSelected: daily. Status:
        // Active." becomes "Optimise BP goal selected: Walk. Goal: 30 min. Selected: daily.
        // Status: Active.".
        if (text.StartsWith("Optimise BP Lifestyle\nNew goal: ", StringComparison.OrdinalIgnoreCase))
        {
            var goalStart = "Optimise BP Lifestyle\nNew goal: ".Length;
            var selectedStart = text.IndexOf("\nSelected: ", goalStart, StringComparison.OrdinalIgnoreCase);
            var nameEnd = text.IndexOf(": ", goalStart, StringComparison.OrdinalIgnoreCase);
            // Requires the goal name's ": " to come before the Selected line. Otherwise the text
            // is left for the single-line check, which then returns the original.
            if (selectedStart >= 0 && nameEnd >= 0 && nameEnd < selectedStart)
            {
                var goalName = text[goalStart..nameEnd];
                var goalText = text[(nameEnd + 2)..selectedStart].TrimEnd('.');
                var selectedText = text[(selectedStart + "\nSelected: ".Length)..];
                normalisedSummary = "Optimise BP goal selected: " + goalName + ". Goal: " + goalText + ". Selected: " + selectedText;
            }
        }
        const string prefix = "Optimise BP goal selected: ";
        if (!normalisedSummary.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return summary;
        // The offsets 8, 12 and 10 used below are the lengths of ". Goal: ", ". Selected: " and ".
        // Status: ". A summary without a Status part is returned as given.
        var goalIndex = normalisedSummary.IndexOf(". Goal: ", prefix.Length, StringComparison.OrdinalIgnoreCase);
        var selectedIndex = goalIndex < 0 ? -1 : normalisedSummary.IndexOf(". Selected: ", goalIndex + 8, StringComparison.OrdinalIgnoreCase);
        var statusIndex = selectedIndex < 0 ? -1 : normalisedSummary.IndexOf(". Status: ", selectedIndex + 12, StringComparison.OrdinalIgnoreCase);
        if (goalIndex < 0 || selectedIndex < 0 || statusIndex < 0) return summary;
        var name = normalisedSummary[prefix.Length..goalIndex].Trim();
        var goal = normalisedSummary[(goalIndex + 8)..selectedIndex].Trim().TrimEnd('.');
        var selected = normalisedSummary[(selectedIndex + 12)..statusIndex].Trim().TrimEnd('.');
        var status = normalisedSummary[(statusIndex + 10)..].Trim().TrimEnd('.');
        // Any blank segment returns the original summary rather than a half-filled template.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(goal)
            || string.IsNullOrWhiteSpace(selected) || string.IsNullOrWhiteSpace(status)) return summary;
        if (string.Equals(status, "Superseded", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        // "EAT MORE FRUIT" becomes "Eat more fruit" using current-culture casing. One goal name is
        // replaced by a fixed title instead.
        var title = string.Equals(name, "reduce alcohol intake", StringComparison.OrdinalIgnoreCase)
            ? "Drinking less alcohol"
            : char.ToUpper(name[0], CultureInfo.CurrentCulture) + name[1..].ToLower(CultureInfo.CurrentCulture);
        // Lines end with Environment.NewLine, so a later FormatLifestyleSummary call on this
        // output sees "\r\n" and normalises it again.
        return "Optimise BP Lifestyle" + Environment.NewLine +
               "New goal: " + title + ": " + goal + "." + Environment.NewLine +
               "Selected: " + selected + ". Status: " + status + ".";
    }

    /// <summary>
    /// Parses with invariant culture. A value without an offset is taken as UTC, and the result is
    /// adjusted to offset zero. Blank or unparsable values give null.
    /// </summary>
    private static DateTimeOffset? NullableDateTimeOffsetValue(
        JObject obj,
        params string[] names)
    {
        var value = Value(obj, names);
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var result)
            ? result
            : null;
    }

    /// <summary>
    /// A change with no filed time needs filing. A filed time earlier than the change needs filing.
    /// Filed at or after the change, or no change at all, does not.
    /// </summary>
    private static bool MedicationChangeNeedsFiling(
        DateTimeOffset? medicationChangedAtUtc,
        DateTimeOffset? medicationClinicalSystemFiledAtUtc) =>
        medicationChangedAtUtc.HasValue
        && (!medicationClinicalSystemFiledAtUtc.HasValue
            || medicationClinicalSystemFiledAtUtc.Value < medicationChangedAtUtc.Value);

    /// <summary>
    /// Converts to the local time zone before formatting, so a late-evening UTC time can show the
    /// next calendar day.
    /// </summary>
    private static string MedicationDateDisplay(DateTimeOffset? value) =>
        value.HasValue
            ? value.Value.ToLocalTime().ToString("dd MMM yyyy")
            : string.Empty;

    /// <summary>
    /// Anything that is not a plain integer string, such as "3.0" or an empty value, gives 0.
    /// </summary>
    private static int IntValue(JObject obj, params string[] names)
    {
        var value = Value(obj, names);
        return int.TryParse(value, out var result) ? result : 0;
    }

    /// <summary>
    /// The readings sentence is added only when both counts are positive. Three readings over one
    /// session gives " Based on 3 readings across 1 session.".
    /// </summary>
    private string BuildAverageBadgeToolTip()
    {
        if (!HasAverageBadge)
            return string.Empty;

        var sourceSummary = ReadingsIncluded > 0 && SessionsIncluded > 0
            ? " Based on "
              + $"{ReadingsIncluded} {(ReadingsIncluded == 1 ? "reading" : "readings")} "
              + $"across {SessionsIncluded} {(SessionsIncluded == 1 ? "session" : "sessions")}."
            : string.Empty;

        var baseText = PartialAverageStatus switch
        {
            "approved" => "Approved partial average. A clinician approved this result for clinical use.",
            "published" => "Published partial average from the previous workflow.",
            "awaiting-review" =>
                "Partial average awaiting clinician review. Open the patient to approve it or start a new monitoring period.",
            "titration-blocked" =>
                "Automatic titration is blocked pending clinician review. Open the patient to approve the partial average or start a new monitoring period.",
            _ => "Partial average."
        };

        return baseText + sourceSummary + " Click to open Blood Pressure.";
    }

    /// <summary>
    /// Builds one line per active flag. The awaiting-start line is left out when the
    /// incorrect-medication line is present. Change and filing dates and the right-click hint
    /// appear only for an unfiled change.
    /// </summary>
    private string BuildRxBadgeToolTip()
    {
        if (!HasRxBadge)
            return string.Empty;

        var lines = new List<string>();

        if (PatientDoesNotHaveCorrectMedication)
        {
            lines.Add("Patient reports that they do not have the correct medication or dose.");
        }

        if (HasUnfiledMedicationChange)
        {
            lines.Add("An automatic titration change has not been filed in the clinical system.");
        }

        if (HasTitratingMedication)
        {
            lines.Add("Patient has titrating medication.");
        }

        if (HasMedicationAwaitingStart && !PatientDoesNotHaveCorrectMedication)
        {
            lines.Add("Patient has not yet confirmed starting the medication or dose.");
        }

        var medicationChanged = MedicationDateDisplay(MedicationChangedAtUtc);
        var medicationFiled = MedicationDateDisplay(MedicationClinicalSystemFiledAtUtc);
        if (HasUnfiledMedicationChange)
        {
            if (!string.IsNullOrWhiteSpace(medicationChanged))
            {
                lines.Add("Automatic titration changed: " + medicationChanged + ".");
            }

            if (!string.IsNullOrWhiteSpace(medicationFiled))
            {
                lines.Add("Clinical system last filed: " + medicationFiled + " (before this change).");
            }

            lines.Add("Left-click to review medication. Right-click to update filing.");
            return string.Join("\n", lines);
        }

        lines.Add("Click to review medication.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Used only while no preview text is loaded. The count shown is at least 1 once HasNotes is
    /// true, matching NoteBadgeText.
    /// </summary>
    private string BuildDefaultNoteHoverText()
    {
        if (ManagedOutsidePelsaRo)
        {
            return "Externally managed outside PelsaRo.";
        }

        if (!HasNotes)
            return "No patient notes.\n\nRight-click to add a note.";

        var displayedCount = Math.Max(1, NoteCount);
        return $"Hover to read {displayedCount} " +
               $"patient note{(displayedCount == 1 ? string.Empty : "s")}." +
               "\n\nLeft-click to open all notes. Right-click to add a note.";
    }

    /// <summary>
    /// Two modes read their reason from the patient object, with a fixed fallback. The rest map to
    /// fixed labels, and any other mode reads "Above target".
    /// </summary>
    private static string ModeReason(ClinicalFilingViewMode mode, JObject patient)
    {
        if (mode == ClinicalFilingViewMode.AwaitingActivation)
        {
            var status = Value(
                patient,
                "activationStatusLabel",
                "ActivationStatusLabel",
                "activationStatus");
            return string.IsNullOrWhiteSpace(status) ? "Awaiting activation" : status;
        }

        if (mode == ClinicalFilingViewMode.BasicMode)
        {
            var reason = Value(patient, "lastModeChange_Reason", "LastModeChange_Reason", "reason");
            return string.IsNullOrWhiteSpace(reason) ? "Basic mode" : reason;
        }

        return mode switch
        {
            ClinicalFilingViewMode.AwaitingMatch => "Awaiting match",
            ClinicalFilingViewMode.MonitoringActive => "Monitoring active",
            ClinicalFilingViewMode.BelowTarget => "Below target",
            ClinicalFilingViewMode.AboveTarget => "Above target",
            ClinicalFilingViewMode.BloodsSoon => "Bloods soon",
            ClinicalFilingViewMode.BloodsReview => "Bloods review",
            _ => "Above target"
        };
    }

    /// <summary>
    /// Exact invariant formats are tried first, then a general en-GB parse, so ambiguous slash
    /// dates are read day first. On failure the raw input is returned (empty for null) with a
    /// default date.
    /// </summary>
    private static string FormatDateOfBirth(string value, out DateTime dateOfBirth)
    {
        string[] formats = ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"];

        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateOfBirth)
            || DateTime.TryParse(value, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AssumeLocal, out dateOfBirth))
        {
            return dateOfBirth.ToString("dd MMM yyyy");
        }

        dateOfBirth = default;
        return value ?? string.Empty;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when a setter calls this without an
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
