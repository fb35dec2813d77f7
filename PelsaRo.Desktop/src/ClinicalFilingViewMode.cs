/*
 * Names nine view states for clinical filing, numbered 0 through 8.
 */
namespace PelsaRo.Desktop
{
    public enum ClinicalFilingViewMode
    {
        AwaitingActivation = 0,
        AwaitingMatch = 1,
        MonitoringActive = 2,
        BelowTarget = 3,
        AboveTarget = 4,
        BasicMode = 5,
        BloodsSoon = 6,
        BloodsReview = 7,
        Lifestyle = 8,
    }
}
