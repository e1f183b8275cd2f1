using System;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// A report's or budget's timing that also times applying its commands to the workbook; a
    /// later summary for the same id brings the command count and time into the fetch timing.
    /// </summary>
    public abstract class CommandsPerformanceSummaryBase : PerformanceSummaryBase
    {
        private DateTime _commandsStartTime = DateTime.MinValue;

        [JsonProperty(Order = 10)]
        public int? NumOfCommands { get; set; }

        [JsonProperty(Order = 11)]
        public double? CommandsTime { get; set; }

        public void StartCommandsPerformance()
        {
            _commandsStartTime = DateTime.UtcNow;
        }

        public void StopCommandsPerformance()
        {
            CommandsTime = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_commandsStartTime).TotalSeconds, 2);
        }

        internal override void Update(PerformanceSummaryBase other)
        {
            base.Update(other);
            if (other is CommandsPerformanceSummaryBase withCommands)
            {
                if (withCommands.NumOfCommands != null)
                    NumOfCommands = withCommands.NumOfCommands;
                if (withCommands.CommandsTime != null)
                    CommandsTime = withCommands.CommandsTime;
            }
        }
    }
}
