// Stand-in for C5's HashSet<T>: System.Collections.Generic.HashSet<T> with the Find and FindOrAdd the add-in calls.
namespace C5
{
    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
        // True when an equal item is in the set; item is then replaced by the stored one.
        public bool Find(ref T item)
        {
            if (!TryGetValue(item, out var stored))
                return false;
            item = stored;
            return true;
        }

        // As Find; an item not found is added.
        public bool FindOrAdd(ref T item)
        {
            if (Find(ref item))
                return true;
            Add(item);
            return false;
        }
    }
}
