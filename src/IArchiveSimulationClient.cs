using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.Configuration.Abstractions;
using Lordetro.Em2s.Application.Web.API;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
/// Client that sends hydraulic events to the simulation service for archiving, one response for
/// each event sent.
/// </summary>
public interface IArchiveSimulationClient
{
    /// <summary>
    ///     Sends the hydraulic events to the simulation service to archive them
    /// </summary>
    /// <param name="apiKey">simulation api service key</param>
    /// <param name="hydraulicEvents">the hydraulic events to archive</param>
    /// <returns>a list of results, one for each hydraulic event</returns>
    List<ArchiveHydraulicEventResponse> ArchiveHydraulicEvents(string url, string apiKey,
        List<OfflineSimulationHydraulicEvent> hydraulicEvents);
}
