namespace PelsaRo.Utilities;
public enum SystemType {
    Test,
    Emis,
    TPP,
    Vision,
    Semble,
    Cliniko,
    /// <summary>
    /// Systems reached only through the browser extension: the floating-bar actions for the
    /// clinical system are not used with them.
    /// </summary>
    ViewerApp,
    ExternalBrowser,
    Google,
    Script,
    /// <summary>
    /// No clinical system chosen yet.
    /// </summary>
    None
}

/// <summary>
/// Values are process exit codes, so callers may test the numbers; keep them fixed and leave the
/// gaps as they are.
/// </summary>
public enum ExitCode {
    Success = 0,
    InvalidLogin = 1,
    InvalidFilename = 2,
    UnknownError = 10,
    EMISNotInstalled = 21
}
public enum MessageStatus {
    Unknown,
    Sent,
    Received,
    Acknowledged
}


/// <summary>
/// Description text is what gets displayed, and it can differ from the member name, as with "In
/// Progress"; match on the member, not the text.
/// </summary>
public enum AppointmentStatus {
    [System.ComponentModel.Description("Unknown")]
    Unknown,
    [System.ComponentModel.Description("Booked")]
    Booked,
    [System.ComponentModel.Description("Arrived")]
    Arrived,
    [System.ComponentModel.Description("Waiting")]
    Waiting,
    [System.ComponentModel.Description("Walked")]
    Walked,
    [System.ComponentModel.Description("SendIn")]
    SendIn,
    [System.ComponentModel.Description("In Progress")]
    InProgress,
    [System.ComponentModel.Description("Finished")]
    Finished,
    [System.ComponentModel.Description("DNA")]
    DNA,
}
