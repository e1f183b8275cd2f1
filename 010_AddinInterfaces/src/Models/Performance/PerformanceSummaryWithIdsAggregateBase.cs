/*
 * Collects timing entries keyed by Id. AddOrUpdate stores the first entry seen for an Id and
 * merges later ones into it through Update, so the stored instance gathers values from several
 * sources. Items stays empty until Stop. Stop calls SetTotal on each stored entry, then lists the
 * entries by TotalTime with the longest first and sets Count.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public abstract class PerformanceSummaryWithIdsAggregateBase<T> : IPerformanceSummary where T : PerformanceSummaryBase
    {
        private ConcurrentDictionary<int, T> _idToItemsMap { get; set; } = new ConcurrentDictionary<int, T>();

        public virtual List<T> Items { get; set; } = new List<T>();

        public double? TotalTime { get; set; }

        public int Count { get; set; }

        public T GetById(int id)
        {
            if (_idToItemsMap.TryGetValue(id, out var item))
            {
                return item;
            }

            // default(T) is null here because T is a class; AddOrUpdate relies on that to detect a
            // new Id.
            return default(T);
        }

        public void AddOrUpdate(T item)
        {
            // Entries without an Id cannot be keyed, so they are dropped.
            if (!item.Id.HasValue)
                return;

            var relevantSummaryForId = GetById(item.Id.Value);
            if (relevantSummaryForId == null)
            {
                _idToItemsMap.TryAdd(item.Id.Value, item);
            }
            else
            {
               relevantSummaryForId.Update(item);
            }
        }

        public void AddMany(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                AddOrUpdate(item);
            }
        }
        
        protected System.DateTime _startTime = System.DateTime.MinValue;

        public virtual void Start()
        {
            // Both the map and the list are cleared, so entries from a previous run do not carry
            // over.
            _idToItemsMap.Clear();
            Items.Clear();
            _startTime = System.DateTime.UtcNow;
        }

        public virtual void Stop()
        {
            TotalTime = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_startTime).TotalSeconds, 2);

            foreach (var item in _idToItemsMap.Values)
            {
                item.SetTotal();
            }

            Items = _idToItemsMap.Values.OrderByDescending(i => i.TotalTime)?.ToList();
            Count = Items.Count;
        }
        
        public virtual void Cancel()
        {
            _startTime = System.DateTime.MinValue;
        }
    }
}
