/*
 * Record kinds for tracing database entries, with explicit int values 0 to 3.
 */
namespace CyroRex.Utils.Tracing
{
    public enum TracingDatabaseRecordType : int
    {
        Device = 0,
        Line = 1,
        InterestingFeature = 2,
        Undefined = 3
    }
}
