/*
 * Ordinals 0–15 index both devices' house code tables, and lookups cast indexes back.
 */
namespace Belrovel.HomeAutomation.X10
{
    public enum X10HouseCode : int
    {
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P
    }
}
