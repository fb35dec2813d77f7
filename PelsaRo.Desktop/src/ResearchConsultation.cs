/*
 * Holds one analysed record entry: the values shown for it plus the text evidence behind each
 * classification. The properties carry no logic, so every rule about their contents lives in the
 * code that fills them.
 */
using System.ComponentModel; using System.Xml.Linq; using System.Collections.Generic;
namespace PelsaRo.Desktop;

internal sealed class ResearchConsultation
{
    public string NhsNumber { get; set; }
    public string Date { get; set; }
    public string MatchedTerms { get; set; }
    public double? DurationMinutes { get; set; }
    public string Clinician { get; set; }
    public string Role { get; set; }
    public string ContactType { get; set; }
    [Browsable(false)] public string ClassificationEvidence { get; set; }
    public bool IncludedInSummary { get; set; }
    public bool IsPelsaRoEvent { get; set; }
    public string SourceEntryId { get; set; }
    public string SourceEntryType { get; set; }
    [Browsable(false)] public string MatchDecision { get; set; }
    [Browsable(false)] public string MatchEvidence { get; set; }
    [Browsable(false)] public string RoleEvidence { get; set; }
    [Browsable(false)] public string DurationEvidence { get; set; }
    public string RecordedLocation { get; set; }
    public string SourceSoftware { get; set; }
    [Browsable(false)] public string KeywordsUsed { get; set; }
    [Browsable(false)] public string Notes { get; set; }
    [Browsable(false)] public string SourceFields { get; set; }
    [Browsable(false)] public string RawXml { get; set; }
}
