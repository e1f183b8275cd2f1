using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The scenario cycle of a version: the cycle, the one before it and the planning scenario.
    /// </summary>
    [DataContract]
    public class CycleValues
    {
        [DataMember(Name = "scenario_cycle")]
        public string ScenarioCycle { get; set; }

        [DataMember(Name = "prev_scenario_cycle")]
        public string PrevScenarioCycle { get; set; }

        [DataMember(Name = "planning_scenario")]
        public string PlanningScenario { get; set; }
    }
}
