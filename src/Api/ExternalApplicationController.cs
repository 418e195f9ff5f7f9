/*
 * Exposes one POST endpoint under api/external that confirms a hydraulic event was archived. The
 * event's guid from the route and SimulationId from the body are handed to the service, which
 * stores that id on the event.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FendaVia.Influx.WebService.Api;
using static FendaVia.Influx.WebServiceValidationHelper;

namespace FendaVia.Influx.HydraulicEvent.Api;

[Route("api/external")]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class ExternalApplicationController : ControllerBase
{
    private readonly IHydraulicEventService hydraulicEventService;
    private readonly ILogger<ExternalApplicationController> logger;

    public ExternalApplicationController(IHydraulicEventService hydraulicEventService, ILogger<ExternalApplicationController> logger)
    {
        this.hydraulicEventService = hydraulicEventService;
        this.logger = logger;
    }

    [HttpPost]
    [Route("hydraulicEvents/{hydraulicEventId:guid}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult SetArchiveId(
        Guid hydraulicEventId,
        [FromBody] SetHydraulicEventToArchivedQuery query)
    {
        // Logging happens before the null check and uses query?.SimulationId, so a call with a
        // missing body is still recorded.
        logger.LogInformation($"Hydraulic Event : Receipt of hydraulic event archiving confirmation (hydraulicEventId = {hydraulicEventId}) (SimulationId = {query?.SimulationId})");
        IsNotNull(query, nameof(query));
        // The service logs and rethrows any failure, so Ok is reached only after the event was
        // saved.
        hydraulicEventService.SetHydraulicEventAsArchived(hydraulicEventId, query.SimulationId);

        return Ok();
    }
}
