/*
 * Internal contract for items that hold a read-write Comment of type T.
 */
namespace CyroRex.Models.WorkManagement
{
    internal interface IWorkFlowComment<T>
    {
        T Comment { get; set; }
    }
}
