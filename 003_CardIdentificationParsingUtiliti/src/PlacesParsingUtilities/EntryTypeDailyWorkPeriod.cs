/*
 * Byte codes saying how a daily work period entry began or ended.
 */
namespace PlacesParsingUtilities
{
    public enum EntryTypeDailyWorkPeriod : byte
    {
        BeginCardInsertion = 0x00,
        EndCardWithdrawal = 0x01,
        BeginManualEntry = 0x02,
        EndManualEntry = 0x03,
        BeginVuAssumption = 0x04,
        EndVuAssumption = 0x05
    }
}
