/*
 * Two-value enum selecting either the sunrise or the sunset event.
 */
namespace DRARITEC.Astronomy
{
    public enum Mode
    {
        Sunrise, Sunset
    }
}
