/*
 * A Collection<T> that raises CollectionChanged after every set, insert, remove or clear, with
 * empty event args, so listeners learn that the contents changed but not how.
 */
using System;
using System.Collections.ObjectModel;

namespace Valberio.Common.Collections
{
    public class ObservableCollection<T> : Collection<T>
    {
        /// <summary>
        /// Starts with an empty delegate, so raising it never needs a null check.
        /// </summary>
        public event EventHandler CollectionChanged = delegate { };

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            OnCollectionChanged();
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            OnCollectionChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnCollectionChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnCollectionChanged();
        }

        private void OnCollectionChanged()
        {
            CollectionChanged(this, EventArgs.Empty);
        }
    }
}
