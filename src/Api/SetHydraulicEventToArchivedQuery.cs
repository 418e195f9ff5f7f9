/*
 * Request body carrying the simulation id that an event was archived under.
 */
namespace FendaVia.Influx.HydraulicEvent.Api;

public class SetHydraulicEventToArchivedQuery
{
    public int SimulationId { get; set; }
}
