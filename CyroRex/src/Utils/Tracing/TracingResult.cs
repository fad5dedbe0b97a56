/*
 * Trace outcomes, numbered implicitly from Success = 0 to Undefined = 4.
 */
namespace CyroRex.Utils.Tracing
{
    public enum TracingResult : int
    {
        Success = 0,
        TiePoint,
        StartAndStopAreSame,
        NoStartFound,
        Undefined
    }
}
