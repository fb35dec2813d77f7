/*
 * Names two medication import modes: new prescription (0) and existing medication (1).
 */
namespace PelsaRo.Desktop
{
    public enum MedicationImportMode
    {
        NewPrescription = 0,
        ExistingMedication = 1,
    }
}
