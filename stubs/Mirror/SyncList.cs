// Stand-in for Mirror's SyncList<T>: a list that reports each change through OnChange (host mode: no wire).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        /// <summary>(operation, index, item): the new item for add and insert, the old one for set and remove.</summary>
        public Action<Operation, int, T> OnChange;
        readonly List<T> items = new List<T>();

        public int Count => items.Count;
        /// <summary>
        /// Always false in this stub, so every change is allowed; in Mirror, IsReadOnly is true
        /// where the list may not be written, such as on a client, and changes made there throw.
        /// </summary>
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => items[index];
            set
            {
                T old = items[index];
                if (EqualityComparer<T>.Default.Equals(old, value)) return;
                items[index] = value;
                OnChange?.Invoke(Operation.OP_SET, index, old);
            }
        }

        public void Add(T item)
        {
            items.Add(item);
            OnChange?.Invoke(Operation.OP_ADD, items.Count - 1, item);
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            OnChange?.Invoke(Operation.OP_INSERT, index, item);
        }

        public void RemoveAt(int index)
        {
            T old = items[index];
            items.RemoveAt(index);
            OnChange?.Invoke(Operation.OP_REMOVEAT, index, old);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            items.Clear();
            OnChange?.Invoke(Operation.OP_CLEAR, -1, default);
        }

        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void CopyTo(T[] array, int index) => items.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
