/*
 * States a geodatabase can be in: OK, Corrupt, Locked or Delete.
 */
namespace CyroRex.Models
{
    public enum GeodatabaseStatus
    {
        OK,
        Corrupt,
        Locked,
        Delete
    }
}
