// Working replacement for the part of the C5 collections library that Diskache uses, which is
// not served here: a priority queue ordered by a comparer, whose items can be found, replaced and
// deleted through handles. Only the members Diskache calls are here.
using System;
using System.Collections.Generic;

namespace C5
{
    /// <summary>
    /// Names one item in a priority queue. A handle whose item was deleted may be added again.
    /// </summary>
    public interface IPriorityQueueHandle<T>
    {
    }

    public interface IPriorityQueue<T>
    {
        bool Find(IPriorityQueueHandle<T> handle, out T item);
    }

    /// <summary>
    /// A binary heap: the least item by the comparer is at the root.
    /// </summary>
    public class IntervalHeap<T> : IPriorityQueue<T>
    {
        sealed class Handle : IPriorityQueueHandle<T>
        {
            public IntervalHeap<T> Heap;
            public int Index;
        }

        readonly List<(T item, Handle handle)> nodes;
        readonly IComparer<T> comparer;

        public IntervalHeap(int capacity, IComparer<T> comparer)
        {
            this.nodes = new List<(T, Handle)>(capacity);
            this.comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        public int Count => this.nodes.Count;

        public bool IsEmpty => this.nodes.Count == 0;

        /// <summary>
        /// Adds the item under the given handle, or under a new one when the handle is null. A
        /// handle that still names an item in a queue is refused.
        /// </summary>
        public bool Add(ref IPriorityQueueHandle<T> handle, T item)
        {
            var itemHandle = handle == null ? new Handle() : handle as Handle;
            if (itemHandle == null || itemHandle.Heap != null)
                throw new ArgumentException("Handle is in use or not of this kind of queue", nameof(handle));
            itemHandle.Heap = this;
            itemHandle.Index = this.nodes.Count;
            this.nodes.Add((item, itemHandle));
            this.SiftUp(itemHandle.Index);
            handle = itemHandle;
            return true;
        }

        public T DeleteMin()
        {
            if (this.IsEmpty)
                throw new InvalidOperationException("Priority queue is empty");
            return this.RemoveAt(0);
        }

        public T Delete(IPriorityQueueHandle<T> handle) => this.RemoveAt(this.IndexOf(handle));

        /// <summary>
        /// Puts the item in place of the handle's item and returns the one replaced.
        /// </summary>
        public T Replace(IPriorityQueueHandle<T> handle, T item)
        {
            var index = this.IndexOf(handle);
            var old = this.nodes[index].item;
            this.nodes[index] = (item, this.nodes[index].handle);
            this.SiftDown(this.SiftUp(index));
            return old;
        }

        public bool Find(IPriorityQueueHandle<T> handle, out T item)
        {
            var found = handle is Handle itemHandle && itemHandle.Heap == this;
            item = found ? this.nodes[((Handle)handle).Index].item : default(T);
            return found;
        }

        int IndexOf(IPriorityQueueHandle<T> handle)
        {
            if (!(handle is Handle itemHandle) || itemHandle.Heap != this)
                throw new ArgumentException("Handle does not name an item of this queue", nameof(handle));
            return itemHandle.Index;
        }

        T RemoveAt(int index)
        {
            var removed = this.nodes[index];
            var last = this.nodes.Count - 1;
            this.Swap(index, last);
            this.nodes.RemoveAt(last);
            if (index < last)
                this.SiftDown(this.SiftUp(index));
            removed.handle.Heap = null;
            return removed.item;
        }

        int SiftUp(int index)
        {
            while (index > 0 && this.Less(index, (index - 1) / 2)) {
                this.Swap(index, (index - 1) / 2);
                index = (index - 1) / 2;
            }
            return index;
        }

        void SiftDown(int index)
        {
            while (true) {
                var least = index;
                for (var child = 2 * index + 1; child <= 2 * index + 2; child++)
                    if (child < this.nodes.Count && this.Less(child, least))
                        least = child;
                if (least == index)
                    return;
                this.Swap(index, least);
                index = least;
            }
        }

        bool Less(int a, int b) => this.comparer.Compare(this.nodes[a].item, this.nodes[b].item) < 0;

        void Swap(int a, int b)
        {
            var node = this.nodes[a];
            this.nodes[a] = this.nodes[b];
            this.nodes[b] = node;
            this.nodes[a].handle.Index = a;
            this.nodes[b].handle.Index = b;
        }
    }
}
