namespace PelsaRo.Interface;

/// <summary>
/// This is flexible, so can be easily bolted onto your custom Pt class
/// </summary>
public interface PtInterface
{
    /// <summary>
    /// Minimal patient fields, so an existing patient class can take on this interface without
    /// changes.
    /// </summary>
    public string Title { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public DateTime DoB { get; set; }
    public string Gender { get; set; }
    public string NHSNumber { get; set; }
    public string EmailAddress { get; set; }
    public string Mobile { get; set; }
    /// <summary>
    /// The patient's identifier in the clinical system, kept separate from the NHS number.
    /// </summary>
    public string ClinSysID { get; set; }
}
