namespace FendaVia.Influx.HydraulicEvent;

    /// <summary>
    /// offline simulation hydraulic event message
    /// </summary>
[ExcludeFromCodeCoverage]
public record OfflineSimulationHydraulicEvent
{
    /// <summary>
    /// Gets the hydraulic event Id
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the event start date
    /// </summary>
    public DateTime StartDate { get; init; }

    /// <summary>
    /// Gets the the event end date
    /// </summary>
    public DateTime EndDate { get; init; }

    /// <summary>
    /// Gets the area id associate to the hydraulic event
    /// </summary>
    public Guid AreaId { get; init; }

    /// <summary>
    /// Gets the reference values
    /// </summary>
    public IList<OfflineSimulationHydraulicEventValue> ReferenceValues { get; init; }
}
