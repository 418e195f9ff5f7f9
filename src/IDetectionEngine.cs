/*
 * Contract that computes hydraulic event changes between two dates, given the current time and a
 * prolongation limit.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Entities.HydraulicEvent;

namespace FendaVia.Influx.HydraulicEvent;

public interface IDetectionEngine
{
    HydraulicEventComputationChanges Compute(DateTime startDate, DateTime endDate, DateTime currentTime, TimeSpan prolongationLimit);
}
