/*
 * Axis selectors with explicit consecutive values 12, 13 and 14.
 */
namespace WintabDN
{
    internal enum EAxisDimension
    {
        AXIS_X = 12,
        AXIS_Y = 13,
        AXIS_Z = 14
    }
}
