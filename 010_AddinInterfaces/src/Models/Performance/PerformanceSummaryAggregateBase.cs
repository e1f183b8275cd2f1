/*
 * Aggregates child timings in a list: Start clears the list and starts a clock, and Add appends
 * entries. Stop records the elapsed time, sorts the entries by TotalTime with the longest first,
 * and sets Count. Cancel only resets the clock and keeps the entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace AddinInterfaces.Models.Performance
{
    public class PerformanceSummaryAggregateBase<T> : IPerformanceSummary where T : IPerformanceSummary
    {
        private DateTime _startTime = DateTime.MinValue;

        public double? TotalTime { get; set; }

        public List<T> Items { get; set; } = new List<T>();
        public int Count { get; set; }

        public void Add(T item)
        {
            Items.Add(item);
        }

        public virtual void Start()
        {
            Items.Clear();
            _startTime = DateTime.UtcNow;
        }

        public virtual void Stop()
        {
            TotalTime = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_startTime).TotalSeconds, 2);
            Items = Items.OrderByDescending(i => i.TotalTime).ToList();
            Count = Items.Count;
        }

        public void Cancel()
        {
            _startTime = DateTime.MinValue;
        }
    }
}
