/*
 * Byte codes for the card type in a slot; 0x00 means none.
 */
namespace VUOverviewParsingUtilities
{
    public enum CardType : byte
    {
        NoCard = 0x00,
        DriverCard = 0x01,
        WorkshopCard = 0x02,
        ControlCard = 0x03,
        CompanyCard = 0x04
    }
}
