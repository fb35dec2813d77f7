/*
 * Declares three settable strings: BPAverage, the titrating medication and its dose.
 */
namespace PelsaRo.Interface;

public interface IPelsaRoCoreData
{
    string BPAverage { get; set; }
    string CurrentTitratingMedication { get; set; }
    string CurrentDose { get; set; }

}
