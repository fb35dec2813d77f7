namespace PelsaRo.Desktop
{
    /// <summary>
    /// Each member has an explicit number, so reordering members keeps its value.
    /// </summary>
    public enum ClinicalFilingStatus
    {
        Pending = 0,
        Filing = 1,
        Success = 2,
        Warning = 3,
        Skipped = 4,
        Failed = 5,
        /// <summary>
        /// A self-sign-up patient matched and filed: done, as Success.
        /// </summary>
        Ready = Success,
    }
}
