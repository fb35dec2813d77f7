/*
 * Turns one patient's record XML into a list of entries, one per consultation or event, each
 * tagged with the configured terms it contains and classified by clinician, role, contact type and
 * duration. Analyse drives the work: it flattens each entry with Text and Fields, tests terms with
 * Matches, reads named values through Field, and resolves user and location references by
 * searching the whole parsed document. Each classification is stored with an evidence string, and
 * ApplyInclusion decides last whether the entry counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelsaRo.Desktop;

internal static class ResearchRecordAnalysis
{
    /// <summary>
    /// Terms are matched as whole words or phrases, so BP does not fire inside ABPM.
    /// </summary>
    internal const string DefaultTerms = "Systolic, Diastolic, Hypertension, Blood pressure, Hypertensive, BP, B/P, SBP, DBP, HTN, HBP, ABPM, HBPM, High blood pressure, Raised blood pressure";

    /// <summary>
    /// Both fields are recomputed from MatchedTerms and IsPelsaRoEvent, so this can be rerun on an
    /// existing entry with a different setting; MatchedTerms must not be null.
    /// </summary>
    internal static void ApplyInclusion(ResearchConsultation entry, bool excludePelsaRo)
    {
        // An entry with no matched terms is never included, whatever the PelsaRo setting.
        entry.IncludedInSummary = entry.MatchedTerms.Length > 0 && (!excludePelsaRo || !entry.IsPelsaRoEvent);
        // The PelsaRo exclusion is tested first, so a PelsaRo entry that also has no keyword
        // reports the PelsaRo reason.
        entry.MatchDecision = excludePelsaRo && entry.IsPelsaRoEvent ? "Excluded: PelsaRo event." : entry.MatchedTerms.Length == 0 ? "Excluded: no configured keyword matched." : "Included once: configured keyword matched entry text (including coded terms and attributes); this does not establish a booked appointment.";
    }
    /// <summary>
    /// Whitespace runs and hyphens in the term become a flexible separator, and the phrase must not
    /// touch a word character at either end: Blood pressure matches blood-pressure and BLOOD
    /// PRESSURE but not bloodpressure. Null text counts as empty.
    /// </summary>
    internal static bool Matches(string text, string term)
    {
        var parts = Regex.Split(term.Trim(), @"\s+|-").Select(Regex.Escape);
        var phrase = string.Join(@"[\s-]+", parts);
        return Regex.IsMatch(text ?? "", @"(?<!\w)"+phrase+@"(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Returns the first non-blank value, trimmed, trying names in order and attributes before
    /// child elements, with case-insensitive local names; a null node or no hit gives an empty
    /// string. An attribute that exists, even blank, stops the same-named child element from being
    /// read.
    /// </summary>
    private static string Field(XElement node, params string[] names)
    {
        foreach (var name in names)
        {
            var value = node?.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? node?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }
    /// <summary>
    /// Joins leaf element values and then all attribute values, so terms can match across
    /// neighbouring fields; text held directly by an element that also has children is left out.
    /// </summary>
    private static string Text(XElement node) => node == null ? "" : string.Join(" ", node.DescendantsAndSelf().Where(e => !e.HasElements).Select(e => e.Value)
            .Concat(node.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(a => !a.IsNamespaceDeclaration).Select(a => a.Value)));
    /// <summary>
    /// Same values as Text, keyed by path for per-field evidence; blank leaves are skipped but
    /// blank attributes kept.
    /// </summary>
    private static List<KeyValuePair<string,string>> Fields(XElement node)
        => node.DescendantsAndSelf().Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value)).Select(e => new KeyValuePair<string,string>(FieldPath(node, e), e.Value))
            .Concat(node.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(a => !a.IsNamespaceDeclaration).Select(a => new KeyValuePair<string,string>(FieldPath(node, a.Parent) + "/@" + a.Name.LocalName, a.Value))).ToList();
    /// <summary>
    /// Names each step from the entry down with a 1-based index among earlier same-named siblings,
    /// e.g. Consultation[3]/Code[1]; only the document root has no index.
    /// </summary>
    private static string FieldPath(XElement root, XElement element) => string.Join("/", element.AncestorsAndSelf().Reverse().SkipWhile(e => e != root).Select(e => e.Name.LocalName + (e.Parent == null ? "" : "[" + (e.ElementsBeforeSelf().Count(s => s.Name == e.Name) + 1) + "]")));
    /// <summary>
    /// Every recognised group is reported in fixed order, so text with GP and pharmacist gives
    /// Pharmacist / Dr.
    /// </summary>
    private static string Role(string text)
    {
        var roles = new List<string>();
        if (Matches(text, "pharmacist")) roles.Add("Pharmacist");
        if (Matches(text, "nurse") || Matches(text, "nursing") || Matches(text, "practice nurse")) roles.Add("Nurse");
        if (Matches(text, "Dr") || Matches(text, "doctor") || Matches(text, "GP") || Matches(text, "general practitioner")) roles.Add("Dr");
        return roles.Count == 0 ? "Unknown" : string.Join(" / ", roles);
    }
    private static string Contact(string text)
    {
        var contacts = new List<string>();
        if (Matches(text, "F2F") || Matches(text, "face to face") || Matches(text, "in person")) contacts.Add("F2F");
        // Checks ignore case and respect word edges: tel matches Tel: but not telephone, which has
        // its own check.
        if (Matches(text, "telephone") || Matches(text, "phone") || Matches(text, "tel") || Matches(text, "TC")) contacts.Add("Telephone");
        if (Matches(text, "AccuRx") || Matches(text, "Accu Rx")) contacts.Add("AccuRx");
        return contacts.Count == 0 ? "Unknown" : string.Join(" / ", contacts);
    }
    /// <summary>
    /// Entries are the direct Event or Consultation children of the first Clinical (tpp true) or
    /// ConsultationList element; a missing list throws, an empty one yields an empty list.
    /// </summary>
    internal static List<ResearchConsultation> Analyse(string nhs, string xml, string[] terms, bool tpp, bool excludePelsaRo)
    {
        var doc = XElement.Parse(xml);
        var cl = doc.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == (tpp ? "Clinical" : "ConsultationList"));
        if (cl == null) throw new InvalidOperationException("Consultation data was not returned; analysis unavailable.");
        var list = new List<ResearchConsultation>();
        foreach (var c in cl.Elements().Where(e => e.Name.LocalName == (tpp ? "Event" : "Consultation")))
        {
            var text = Text(c); var hits = terms.Where(t => Matches(text, t)).ToArray();
            var fields = Fields(c);
            // A hit with no single matching field was found only in the joined text, e.g. split
            // across two fields.
            var evidence = string.Join(Environment.NewLine, hits.Select(term => { var values = fields.Where(f => Matches(f.Value, term)).Select(f => f.Key + " = " + f.Value).ToArray(); return term + ": " + (values.Length == 0 ? "Matched combined entry text across field boundaries; review required." : string.Join(Environment.NewLine, values)); }));
            var userRef = c.Elements().FirstOrDefault(e => e.Name.LocalName == "UserID" || e.Name.LocalName == "User");
            var userId = Field(userRef, "RefID", "ID", "UserID"); if (string.IsNullOrEmpty(userId)) userId = Field(c, "UserID", "StaffID");
            // The user reference serves as the person if it already carries a name, role or title;
            // otherwise the document is searched for a Person or User with an exactly equal ID.
            var person = userRef != null && Field(userRef, "Name", "FirstName", "Role", "Title").Length > 0 ? userRef : string.IsNullOrEmpty(userId) ? null : doc.Descendants().FirstOrDefault(e => (e.Name.LocalName == "Person" || e.Name.LocalName == "User") && Field(e, "RefID", "ID", "UserID") == userId && !ReferenceEquals(e, userRef));
            // Title Dr, FirstName A, Surname B gives Dr A B; empty parts are skipped.
            var clinician = Field(person, "DisplayName", "Name"); if (string.IsNullOrEmpty(clinician)) clinician = string.Join(" ", new[] { Field(person, "Title"), Field(person, "FirstNames", "FirstName", "GivenName", "Forename"), Field(person, "LastName", "FamilyName", "Surname") }.Where(s => s.Length > 0));
            var doneBy = Field(c, "DoneBy"); if (string.IsNullOrEmpty(clinician)) clinician = doneBy;
            var roleInputs = new[] { Field(person, "JobTitle", "Role", "UserType", "Type", "Category"), Field(person, "Title"), Field(c, "ClinicianRole", "StaffRole") };
            var roleText = string.Join(" ", roleInputs);
            var role = Role(roleText);
            var roleEvidence = "Person / User role and title, or entry ClinicianRole / StaffRole: " + roleText.Trim();
            // DoneBy is tried only when the person data names no recognised role, and its evidence
            // then replaces the earlier text.
            if (role == "Unknown" && doneBy.Length > 0) { role = Role(doneBy); roleEvidence = "Role inferred from entry DoneBy: " + doneBy; }
            if (role == "Unknown") roleEvidence += string.IsNullOrWhiteSpace(roleText) && doneBy.Length == 0 ? " No clinician role/title or DoneBy supplied (or user reference could not be resolved)." : " No recognised Dr / Pharmacist / Nurse term found.";
            // A type field can appear both as a Field value and as element text; repetition does
            // not change which labels Contact finds.
            var contactMetadata = string.Join(" ", new[] { Field(c, "ConsultationType"), Field(c, "ContactType"), Field(c, "AppointmentType"), string.Join(" ", c.Elements().Where(e => new[] { "ConsultationType", "ContactType", "AppointmentType", "LocationTypeID", "LocationID" }.Contains(e.Name.LocalName)).Select(Text)) });
            contactMetadata += " " + Field(c, "DoneAt");
            // Each ID's RefID is looked up among LocationType or Location elements anywhere in the
            // document, and that element's text joins the metadata.
            foreach (var kind in new[] { "LocationType", "Location" }) { var id = Field(c.Elements().FirstOrDefault(e => e.Name.LocalName == kind + "ID"), "RefID"); if (id.Length > 0) contactMetadata += " " + Text(doc.Descendants().FirstOrDefault(e => e.Name.LocalName == kind && Field(e, "RefID") == id)); }
            var contact = Contact(contactMetadata);
            var contactFallback = contact == "Unknown"; if (contactFallback) contact = Contact(text);
            double? duration = null;
            // Minutes must be finite and non-negative, so NaN is rejected; otherwise a Duration
            // with a colon is a time span, so 1:30 gives 90 minutes while a bare 15 is ignored.
            if (double.TryParse(Field(c, "DurationMinutes", "LengthMinutes"), NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) && minutes >= 0 && double.IsFinite(minutes)) duration = minutes;
            else if (Field(c, "Duration").Contains(':') && TimeSpan.TryParse(Field(c, "Duration"), CultureInfo.InvariantCulture, out var span) && span >= TimeSpan.Zero) duration = span.TotalMinutes;
            // The regex tests the field path, not its value, so an attribute such as @StartTime
            // qualifies.
            var timingFields = string.Join("; ", fields.Where(f=>Regex.IsMatch(f.Key,@"duration|length|starttime|endtime",RegexOptions.IgnoreCase)).Select(f=>f.Key+" = "+f.Value));
            var durationEvidence = duration.HasValue ? "Parsed explicit DurationMinutes / LengthMinutes, or a Duration time span. " + timingFields : timingFields.Length == 0 ? "No duration or start/end time fields supplied. Event date/time is not appointment length." : "No supported valid duration found. Numeric Duration units and start/end semantics are not assumed. " + timingFields;
            var contactEvidence = contact == "Unknown"
                ? "No recognised F2F / Telephone / AccuRx term in contact metadata or entry text. Metadata: " + (string.IsNullOrWhiteSpace(contactMetadata) ? "not supplied" : contactMetadata.Trim()) + ". Surgery alone does not establish F2F."
                : contactFallback
                  ? "Contact inferred from entry text; review required. " + string.Join("; ", fields.Where(f => Contact(f.Value) != "Unknown").Select(f => f.Key + " = " + f.Value))
                  : "Contact from record metadata: " + contactMetadata.Trim();
            // Date is the raw string from the first of three field names; Notes holds each
            // Narrative or DescriptiveText descendant's text on its own line.
            list.Add(new ResearchConsultation { NhsNumber = nhs, Date = Field(c, "AssignedDate", "DateTime", "Date"),
                MatchedTerms = string.Join(", ", hits), DurationMinutes = duration,
                Clinician = clinician.Length == 0 ? "Unknown" : clinician, Role = role,
                ContactType = contact, ClassificationEvidence = contactEvidence,
                IsPelsaRoEvent = text.IndexOf("**PelsaRo**", StringComparison.OrdinalIgnoreCase) >= 0 || Matches(Field(c, "Software"), "PelsaRo"), SourceEntryId = Field(c, "EventUID", "GUID", "ID"), SourceEntryType = c.Name.LocalName, MatchEvidence = hits.Length == 0 ? "No configured keyword found." : evidence, RoleEvidence = roleEvidence, DurationEvidence = durationEvidence, RecordedLocation = Field(c, "DoneAt"), SourceSoftware = Field(c, "Software"), Notes = string.Join(Environment.NewLine, c.Descendants().Where(n => n.Name.LocalName == "Narrative" || n.Name.LocalName == "DescriptiveText").Select(n => Text(n))), SourceFields = string.Join(Environment.NewLine, fields.Select(f => f.Key + " = " + f.Value)), RawXml = c.ToString(), KeywordsUsed = string.Join(", ", terms) });
            // Inclusion runs after construction because it needs both MatchedTerms and
            // IsPelsaRoEvent to be set.
            ApplyInclusion(list[^1], excludePelsaRo);
        }
        return list;
    }
}
