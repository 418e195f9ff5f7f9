/*
 * Turns a stored hydraulic event into a row for the client data table. The constructor copies the
 * dates, area names and archive id, then builds one formatted value for each value key of every
 * hydraulic event definition in the execution store. It marks the row archived when its simulation
 * id differs from the given default. For archived rows it also builds a link from the Simulation
 * configuration section. The data table columns built by HydraulicEventService point into Values
 * by these same keys, as Values.<key>.
 */
using Microsoft.Extensions.Configuration;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.Entities.Reservoirs;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.Configuration;
using HydraulicEventDefinitionBase = FendaVia.Influx.Entities.HydraulicEvent.HydraulicEventDefinitionBase;

namespace FendaVia.Influx.HydraulicEvent.Api;

public class ClientHydraulicEvent : DataTableRow
{
    private const string HydraulicEventsArchivePath = "hydraulic-events-archives/";

    public ClientHydraulicEvent() { }

    /// <summary>
    /// The area is passed in separately because the event only carries an area id. The
    /// defaultSimulationId alone decides whether the event counts as archived, and configuration is
    /// read only when it does.
    /// </summary>
    public ClientHydraulicEvent(Influx.SpecializedRepositories.HydraulicEvent hydraulicEvent, EntityBase area, int defaultSimulationId,
        IExecutionEntityStore executionEntityStore, IConfiguration configuration)
    {
        ValidationHelper.IsNotNull(hydraulicEvent);
        ValidationHelper.IsNotNull(executionEntityStore);
        ValidationHelper.IsNotNull(area);

        Id = hydraulicEvent.Id.ToString();
        StartTime = hydraulicEvent.StartDate;
        EndTime = hydraulicEvent.EndDate;
        ArchiveId = hydraulicEvent.SimulationId;
        AreaName = area.Name;
        AreaFullName = area.GetFullName();
        // Built with formatForOffline left false, so each value carries its definition's display
        // unit symbol.
        Values = GetClientFormattedDoubleValues(hydraulicEvent, executionEntityStore);
        FillArchivedField(hydraulicEvent, defaultSimulationId, configuration);
    }

    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public IDictionary<string, ClientHydraulicEventFormattedDoubleValue> Values { get; set; }
    public int? ArchiveId { get; set; }
    public ClientFormattedDoubleValue Archived { get; set; }
    public string AreaName { get; set; }
    public string AreaFullName { get; set; }
    public string ArchivedUri { get; set; }

    /// <summary>
    /// BaseUrl is joined to the archive path by plain string concatenation, so any separator must
    /// already be at its end. The id is then resolved relative to a base ending in '/', which
    /// appends it: simulation 42 gives &lt;BaseUrl&gt;hydraulic-events-archives/42. A missing
    /// section or empty BaseUrl throws, and for archived events that exception leaves the
    /// constructor.
    /// </summary>
    private static string GetArchivedUri(int simulationId, IConfiguration configuration)
    {
        var simulationSettings = configuration.GetSection("Simulation").Get<SimulationSettings>();

        if (simulationSettings == null || string.IsNullOrEmpty(simulationSettings.BaseUrl))
        {
            throw new InvalidOperationException("Simulation settings in appsettings are not correctly configured");
        }

        var simulationBaseUrl = new Uri(simulationSettings.BaseUrl + HydraulicEventsArchivePath);
        return new Uri(simulationBaseUrl, simulationId.ToString()).ToString();
    }

    private void FillArchivedField(Influx.SpecializedRepositories.HydraulicEvent hydraulicEvent, int defaultSimulationId, IConfiguration configuration)
    {
        // With default 7, an event with id 7 or no id reads No, while id 12 reads Yes and gets a
        // link.
        var isArchived = hydraulicEvent.SimulationId.HasValue && hydraulicEvent.SimulationId.Value != defaultSimulationId;
        var displayValue = isArchived ? HydraulicEventResources.BoolDisplayValue_Yes : HydraulicEventResources.BoolDisplayValue_No;
        // Numeric 1 or 0 for sorting and filtering, with the same localized text as both formatted
        // and display value.
        Archived = new ClientFormattedDoubleValue((isArchived ? 1 : 0), displayValue, displayValue);

        if (isArchived)
        {
            // isArchived already implies SimulationId has a value.
            ArchivedUri = GetArchivedUri(hydraulicEvent.SimulationId!.Value, configuration);
        }
    }

    /// <summary>
    /// For each definition, it picks the event's reference values carrying that definition's id and
    /// lets the definition produce keyed formatted values from them. A null formatted value becomes
    /// an empty entry, so the key still exists for the table column. When formatForOffline is true,
    /// the flag is passed on and no unit symbol is attached.
    /// </summary>
    public static Dictionary<string, ClientHydraulicEventFormattedDoubleValue> GetClientFormattedDoubleValues(Influx.SpecializedRepositories.HydraulicEvent hydraulicEvent, IExecutionEntityStore executionEntityStore, bool formatForOffline = false)
    {
        var values = new Dictionary<string, ClientHydraulicEventFormattedDoubleValue>();
        var definitions = executionEntityStore.GetEntities<HydraulicEventDefinitionBase>();

        foreach (var definition in definitions)
        {
            var definitionValues = hydraulicEvent.ReferenceValues.Where(v => v.DefinitionId == definition.Id).ToList();
            string? quantityDisplayedSymbol = null;
            if (!formatForOffline)
            {
                // Null if the definition has no quantity, display configuration or display unit.
                quantityDisplayedSymbol = definition.Quantity?.DisplayConfiguration?.DisplayUnit?.Symbol;
            }

            values.AddRange(definition.GetFormattedValues(definitionValues, formatForOffline)
                .Select(v => new KeyValuePair<string, ClientHydraulicEventFormattedDoubleValue>(v.Key, v.Value == null ? ClientHydraulicEventFormattedDoubleValue.CreateEmpty() : new ClientHydraulicEventFormattedDoubleValue(v.Value!, quantityDisplayedSymbol))));
        }

        return values;
    }
}

/// <summary>
/// Copies the value, formatted value and display value of a base formatted value and adds the unit
/// symbol shown beside it.
/// </summary>
public class ClientHydraulicEventFormattedDoubleValue : ClientFormattedDoubleValue
{
    public ClientHydraulicEventFormattedDoubleValue(ClientFormattedDoubleValue formattedDoubleValue, string? quantityDisplayedSymbol) : base(formattedDoubleValue.Value, formattedDoubleValue.FormattedValue, formattedDoubleValue.DisplayValue)
    {
        QuantityDisplaySymbol = quantityDisplayedSymbol;
    }

    public string? QuantityDisplaySymbol { get; set; }

    public static ClientHydraulicEventFormattedDoubleValue CreateEmpty()
    {
        // An empty base value with no unit symbol, used where a definition yields no value for a
        // key.
        return new ClientHydraulicEventFormattedDoubleValue(ClientFormattedDoubleValue.CreateEmpty(), null);
    }
}
