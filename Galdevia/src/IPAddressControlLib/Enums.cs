/*
 * Internal enums that give the direction and selection arguments of the CedeFocusHandler delegate.
 */
namespace IPAddressControlLib
{
    internal enum Direction
    {
        Forward = 0,
        Backward = 1,
    }

    internal enum Selection
    {
        None = 0,
        All = 1,
    }
}
