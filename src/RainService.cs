/*
 * Turns stored rain events for an area and window into hydraulic events tied to the single
 * configured rain definition. Both dates are checked to be UTC, with the end not before the start.
 * With no rain definition configured, an empty list comes back. Otherwise each rain event is
 * mapped with a new id, the current simulation id, and reference values the definition computes
 * using the first rain classification. GetRainClassification throws when none exists.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   Represents the rain service.
/// </summary>
public class RainService : IRainService
{


    /// <summary>
    /// The constructor stores the repository, entity store and influx context that GetRainEvents
    /// and GetRainClassification use.
    /// </summary>
    private readonly IRainEventRepository rainEventRepository;
    private readonly IExecutionEntityStore entityStore;
    private readonly IInfluxContext influxContext;

    /// <summary>
    ///   Initializes a new instance of the <see cref="RainService" /> class.
    /// </summary>
    public RainService(IRainEventRepository rainEventRepository, IExecutionEntityStore entityStore, IInfluxContext influxContext)
    {
        this.rainEventRepository = rainEventRepository;
        this.entityStore = entityStore;
        this.influxContext = influxContext;
    }

    /// <inheritdoc />
    public IEnumerable<SpecializedRepositories.HydraulicEvent> GetRainEvents(DateTime startDate, DateTime endDate, Guid areaId)
    {
        // Both bounds must be UTC, and an end equal to the start is allowed.
        ValidationHelper.IsUtcDateTime(startDate);
        ValidationHelper.IsUtcDateTime(endDate);
        ValidationHelper.IsGreaterOrEqualThan(endDate, startDate);

        var hydraulicEvents = new List<SpecializedRepositories.HydraulicEvent>();
        // SingleOrDefault throws if more than one rain definition exists.
        var rainEventDefinition = entityStore.GetEntities<HydraulicEventRainDefinition>().SingleOrDefault();
        if (rainEventDefinition == null)
        {
            return hydraulicEvents;
        }

        // The query passes the area and window to the repository, which selects the matching rain
        // events.
        var rainEvents = rainEventRepository.GetRainEvents(new RainEventQuery(areaId, startDate, endDate));
        foreach (var rainEvent in rainEvents)
        {
            // A new Guid is made on every call, so repeated calls for the same rain event give
            // different ids; AreaId comes from the rain event's EntityId.
            hydraulicEvents.Add(new SpecializedRepositories.HydraulicEvent
            {
                Id = Guid.NewGuid(),
                DefinitionId = rainEventDefinition.Id,
                StartDate = rainEvent.StartTime,
                EndDate = rainEvent.EndTime,
                ReferenceValues = rainEventDefinition.GetValuesFromRainEvent(rainEvent, GetRainClassification()),
                SimulationId = influxContext.Simulation.Id,
                AreaId = rainEvent.EntityId
            });
        }

        return hydraulicEvents;
    }

    /// <inheritdoc />
    public RainClassification GetRainClassification()
    {
        var rainClassifications = entityStore.GetEntities<RainClassification>();
        if (!rainClassifications.Any())
        {
            throw new InvalidOperationException("No rain classification found");
        }

        // When several classifications exist, the first in the store's enumeration order is used.
        return rainClassifications.First();
    }
}
