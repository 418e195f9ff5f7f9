/*
 * Serves two POST endpoints under api/hydraulicEvents. One returns the events of a hierarchy
 * entity's subtree for a time range, newest start first. The other returns the column layout of
 * the table those events fill.
 */
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.Client;
using static FendaVia.Influx.WebServiceValidationHelper;

namespace FendaVia.Influx.HydraulicEvent.Api;

[Route("api/hydraulicEvents")]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class HydraulicEventController : ControllerBase
{
    private readonly IHydraulicEventService hydraulicEventService;

    public HydraulicEventController(IHydraulicEventService hydraulicEventService)
    {
        this.hydraulicEventService = hydraulicEventService;
    }

    [HttpPost]
    [Route("getAllEvents")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult<IEnumerable<ClientHydraulicEvent>> GetHydraulicEvents(
        [FromBody] WebDataSamplesQuery query)
    {
        IsNotNull(query, nameof(query));
        // EntityId is the subtree root; without it there is nothing to filter areas by, so the
        // call gets a 400.
        if (!query.EntityId.HasValue)
        {
            return BadRequest("A valid entity identifier is expected to get hydraulic events");
        }

        // Sorting by start time happens here; the service returns events in the manager's order.
        return Ok(hydraulicEventService.GetHydraulicEventsOnHierarchy(query.StartTime, query.EndTime, query.EntityId.Value).OrderByDescending(x => x.StartTime));
    }

    [HttpPost]
    [Route("getDatatable")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult<DataTable> GetDataTable()
    {
        // The layout takes no input, so it does not depend on the request.
        return Ok(hydraulicEventService.GetDataTable());
    }
}
