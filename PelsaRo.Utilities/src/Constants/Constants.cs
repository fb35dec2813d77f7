/*
 * Groups shared string constants under empty structs: hub action names, settings labels and query
 * parameter keys.
 */
using System.Runtime.CompilerServices;

namespace PelsaRo.Utilities.Constants;

public struct HubActions {
    public const string Init = "init";
    public const string CheckIn = "checkin";
    public const string MessageToUser = "messagetouser";
    public const string CheckInResult = "checkinresult";
    public const string CallIn = "callin";
    public const string CallInResult = "callinresult";
}

public struct SettingsLabels {
    /// <summary>
    /// nameof makes each value equal its member name, so renaming a member also changes the stored
    /// string.
    /// </summary>
    public const string Settings = nameof(Settings);
    public const string CommsDebug = nameof(CommsDebug);
    public const string Dashboard = nameof(Dashboard);
    public const string FormFloat = nameof(FormFloat);
    public const string FormNewPt = nameof(FormNewPt);
    public const string FormFileSummary = nameof(FormFileSummary);
    public const string FormSelfSignupProcess = nameof(FormSelfSignupProcess);
}


public struct QueryIDs {
    public const string Auth = "auth";
    /// <summary>
    /// Unlike the other keys, this value is mixed case, so case-sensitive comparisons must use it
    /// as written.
    /// </summary>
    public const string SiteID = "SiteID";
    public const string GUID = "guid";
}
