/*
 * Two range modes with explicit values, Workbench 0 and Distance 1.
 */
namespace GearHeim
{
    public enum RangeMode
    {
        Workbench = 0,
        Distance = 1
    }
}
