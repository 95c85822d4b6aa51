/*
 * Ordinals index CM11A functionCodes, and received low nibbles cast straight back.
 */
namespace Belrovel.HomeAutomation.X10
{
    public enum X10Command
    {
        AllUnitsOff,
        AllLightsOn,
        TurnOn,
        TurnOff,
        Dim,
        Brighten,
        AllLightsOff
    }
}
