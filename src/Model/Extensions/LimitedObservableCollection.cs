using System.Collections.ObjectModel;

namespace HyperDeck.Model.Extensions
{
    /// <summary>
    /// An observable collection that keeps at most a set number of items, dropping the oldest.
    /// Add may be called from several threads.
    /// </summary>
    public class LimitedObservableCollection<T>
    {
        private readonly int limit;
        private readonly ObservableCollection<T> items = new ObservableCollection<T>();

        public LimitedObservableCollection(int limit)
        {
            this.limit = limit;
            Items = new ReadOnlyObservableCollection<T>(items);
        }

        /// <summary>
        /// Read-only view of the items, oldest first
        /// </summary>
        public ReadOnlyObservableCollection<T> Items { get; private set; }

        public void Add(T item)
        {
            lock (items)
            {
                if (items.Count >= limit)
                    items.RemoveAt(0);
                items.Add(item);
            }
        }
    }
}
