/*
 * Defines frequency and time-of-day choices whose Display attributes give readable labels in place
 * of member names.
 */
using System.ComponentModel.DataAnnotations;

namespace PelsaRo.Utilities;

public enum Frequency {
    [Display(Name = "Once daily")]
    OnceDaily,

    [Display(Name = "Twice daily")]
    TwiceDaily,
}

public enum TimeOfDay {
    [Display(Name = "Morning")]
    Morning,

    [Display(Name = "Evening")]
    Evening,

    [Display(Name = "Not applicable")]
    NotApplicable
}
