/*
 * Enumerates device kinds, each pinned to an explicit int value starting at zero.
 */
namespace HIUpdater
{
    public enum DeviceType : int
    {
        DUMMY = 0,
        HISENS_LIGHT = 1,
    }
}
