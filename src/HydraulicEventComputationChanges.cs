using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   Represents the changes of a hydraulic event computation.
/// </summary>
public class HydraulicEventComputationChanges
{
    /// <summary>
    /// The list holds distinct ids only. All additions go through AddEventToDelete, which skips any
    /// id that is already present.
    /// </summary>
    private readonly IList<Guid> eventIdsToDelete = new List<Guid>();

    /// <summary>
    ///   Events to add.
    /// </summary>
    public IList<SpecializedRepositories.HydraulicEvent> EventsToAdd { get; set; } = new List<SpecializedRepositories.HydraulicEvent>();

    /// <summary>
    ///  Add events to delete.
    /// </summary>
    /// <param name="eventIds">Ids of events to delete.</param>
    public void AddEventsToDelete(IEnumerable<Guid> eventIds)
    {
        foreach (var eventId in eventIds)
        {
            AddEventToDelete(eventId);
        }
    }

    /// <summary>
    ///  Add events to delete.
    /// </summary>
    /// <param name="eventIds">Ids of events to delete.</param>
    public void AddEventsToDelete(params Guid[] eventIds)
    {
        foreach (var eventId in eventIds)
        {
            AddEventToDelete(eventId);
        }
    }

    /// <summary>
    ///  Gets the events to delete.
    /// </summary>
    public IList<Guid> GetEventsToDelete()
    {
        // This returns the live list rather than a copy, so changes made by the caller affect this
        // instance.
        return eventIdsToDelete;
    }


    private void AddEventToDelete(Guid eventId)
    {
        // The check is a linear search, so adding n ids costs O(n²). This is acceptable only for
        // small batches.
        if (!eventIdsToDelete.Contains(eventId))
        {
            eventIdsToDelete.Add(eventId);
        }
    }
}
