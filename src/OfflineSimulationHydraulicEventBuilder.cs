namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
/// offline simulation hydraulic event builder
/// </summary>
public static class OfflineSimulationHydraulicEventBuilder
{
    /// <summary>
    /// Creates a new instance of <see cref="OfflineSimulationHydraulicEvent" /> associated with a published hydraulic event.
    /// </summary>
    /// <param name="hydraulicEvent">the hydraulic event</param>
    /// <param name="executionEntityStore">the execution entity store</param>
    /// <returns>an offline simulation hydraulic event</returns>
    public static OfflineSimulationHydraulicEvent CreateOfflineSimulationHydraulicEvent(SpecializedRepositories.HydraulicEvent hydraulicEvent, IExecutionEntityStore executionEntityStore)
    {
        hydraulicEvent.IsNotNull();
        // The event must be closed, because its end date is read with Value below.
        hydraulicEvent.EndDate.IsNotNull();
        hydraulicEvent.ReferenceValues.IsNotNull();
        hydraulicEvent.ReferenceValues.AllItemsAreNotNull();
        executionEntityStore.IsNotNull();

        // The last argument is passed as true; the values are keyed by value identifier for the
        // lookup below.
        var clientValues = Api.ClientHydraulicEvent
            .GetClientFormattedDoubleValues(hydraulicEvent, executionEntityStore, true);

        var referenceValues = new List<OfflineSimulationHydraulicEventValue>();
        foreach (var referenceValue in hydraulicEvent.ReferenceValues)
        {
            // A reference value with no matching client value is still sent, with a null display
            // value, because TryGetValue leaves clientValue at its default.
            clientValues.TryGetValue(referenceValue.ValueIdentifier, out var clientValue);
            referenceValues.Add(new OfflineSimulationHydraulicEventValue(referenceValue, clientValue));
        }
        return new OfflineSimulationHydraulicEvent
        {
            Id = hydraulicEvent.Id,
            StartDate = hydraulicEvent.StartDate,
            EndDate = hydraulicEvent.EndDate.Value,
            AreaId = hydraulicEvent.AreaId,
            ReferenceValues = referenceValues
        };
    }
}
