using System.Collections.ObjectModel;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// An ObservableCollection whose changes may come from several threads: sources raise data on
    /// their own threads, so every change is made under one lock.
    /// </summary>
    public class SynchronizedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object syncRoot = new object();

        protected override void InsertItem(int index, T item)
        {
            lock (syncRoot)
            {
                base.InsertItem(index, item);
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (syncRoot)
            {
                base.RemoveItem(index);
            }
        }

        protected override void SetItem(int index, T item)
        {
            lock (syncRoot)
            {
                base.SetItem(index, item);
            }
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            lock (syncRoot)
            {
                base.MoveItem(oldIndex, newIndex);
            }
        }

        protected override void ClearItems()
        {
            lock (syncRoot)
            {
                base.ClearItems();
            }
        }
    }
}
