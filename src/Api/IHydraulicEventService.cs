/*
 * Declares a contract for reading hydraulic events for one hierarchy entity within a time window,
 * marking an event as archived, and returning a data table.
 */
using FendaVia.Influx.Client;

namespace FendaVia.Influx.HydraulicEvent.Api;

public interface IHydraulicEventService
{
    IEnumerable<ClientHydraulicEvent> GetHydraulicEventsOnHierarchy(DateTime startTime, DateTime endTime, Guid hierarchyEntityId);

    void SetHydraulicEventAsArchived(Guid hydraulicEventId, int simulationId);

    DataTable GetDataTable();
}
