namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
/// offline simulation hydraulic event value
/// </summary>
[ExcludeFromCodeCoverage]
public class OfflineSimulationHydraulicEventValue
{
    /// <summary>
    /// Create an instance of offline simulation hydraulic event builder
    /// </summary>
    public OfflineSimulationHydraulicEventValue()
    {
    }

    /// <summary>
    /// creates an instance of offline simulation hydraulic event builder
    /// </summary>
    /// <param name="hydraulicEventValue">hydraulic value</param>
    /// <param name="clientFormattedDoubleValue">associated client formatted value</param>
    public OfflineSimulationHydraulicEventValue(HydraulicEventValue hydraulicEventValue, ClientFormattedDoubleValue clientFormattedDoubleValue)
    {
        DefinitionId = hydraulicEventValue.DefinitionId;
        ValueIdentifier = hydraulicEventValue.ValueIdentifier;
        ReferenceValue = hydraulicEventValue.ReferenceValue;
        // The display value is null when no client value was found; the raw reference value is
        // always copied.
        ReferenceDisplayValue = clientFormattedDoubleValue?.DisplayValue;
    }
    /// <summary>
    /// Gets the definition id of the reference value as it is presented to the user.
    /// </summary>
    public Guid DefinitionId { get; init; }
    /// <summary>
    /// Gets the identifier of the deduced value to which the reference value is associated
    /// </summary>
    public string ValueIdentifier { get; init; }
    /// <summary>
    /// Gets the reference value
    /// </summary>
    public double ReferenceValue { get; init; }
    /// <summary>
    /// Gets the reference display value
    /// </summary>
    public string ReferenceDisplayValue { get; init; }
}
