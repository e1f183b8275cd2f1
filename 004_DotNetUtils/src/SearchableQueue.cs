/*
 * Keeps a FIFO queue, shared across threads through one lock, whose keys can be looked up without
 * scanning the queue. Every method takes the same lock object. Enqueue and Dequeue keep a key set
 * in step with the queue, so Exists answers from the set.
 */
using System.Collections.Generic;
using DotNetUtils.Interfaces;

namespace DotNetUtils
{
    public class SearchableQueue<T> where T:ISearchableItem 
    {
        #region Fields

        private readonly HashSet<string> _index;
        private readonly Queue<T> _queue;
        private readonly object _lock = new object();

        #endregion Fields

        public SearchableQueue()
        {
            _queue = new Queue<T>();
            // Keys compare case-insensitively, so Exists("job1") finds an item keyed "JOB1".
            _index = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
        }

        #region Methods

        /// <summary>
        /// Peek and Dequeue throw InvalidOperationException on an empty queue, as Queue&lt;T&gt;
        /// does. Another thread may dequeue between an IsEmpty check and this call.
        /// </summary>
        public T Peek()
        {
            lock (_lock)
            {
                return _queue.Peek();
            }
        }

        public T Dequeue()
        {
            lock (_lock)
            {
                var item = _queue.Dequeue();
                _index.Remove(item.GetKey());
                return item;
            }
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _index.Add(item.GetKey());
                _queue.Enqueue(item);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _queue.Clear();
                _index.Clear();
            }
        }

        public int Count()
        {
            lock (_lock)
            {
                return _queue.Count;
            }
        }

        public bool IsEmpty()
        {
            lock (_lock)
            {
                return _queue.Count == 0;
            }
        }

        public bool Exists(string key)
        {
            lock (_lock)
            {
                return _index.Contains(key);
            }
        }

        #endregion Methods
    }
}
