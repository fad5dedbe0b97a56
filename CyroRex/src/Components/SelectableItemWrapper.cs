/*
 * Pairs an item of any type with a plain IsSelected flag; neither property raises change
 * notifications.
 */
namespace CyroRex.Components
{
    public class SelectableItemWrapper<T>
    {
        public bool IsSelected { get; set; }
        public T Item { get; set; }
    }
}
