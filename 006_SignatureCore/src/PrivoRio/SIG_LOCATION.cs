/*
 * Lists four placements; TopRight is the zero, default value.
 */
namespace PrivoRio
{
    public enum SIG_LOCATION
    {
        TopRight, TopLeft, BottomRight, BottomLeft
    }
}
