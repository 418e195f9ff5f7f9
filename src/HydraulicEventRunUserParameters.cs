using System.Runtime.Serialization;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   User parameters to run detection of hydraulic events.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/hydraulicevents/1.0.0")]
public class HydraulicEventRunUserParameters : TaskUserParameters
{
    /// <summary>
    ///   Gets or sets the start date.
    /// </summary>
    [DataMember]
    public DateTime StartDate { get; set; }

    /// <summary>
    ///   Gets or sets the end date.
    /// </summary>
    [DataMember]
    public DateTime EndDate { get; set; }
}
