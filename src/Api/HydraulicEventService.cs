/*
 * Reads hydraulic events for a subtree of the area hierarchy, marks events as archived on request,
 * and describes the data table that shows them. The definitions attached to areas are read once in
 * the constructor and reused for every table layout, so this instance does not see definitions
 * added to the store later. Event lookup fetches combined events for the whole time range first.
 * It then keeps only those whose area is the root or one of the descendants returned by the
 * rights-filtered hierarchy query, and wraps each in a ClientHydraulicEvent.
 */
using Microsoft.Extensions.Logging;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.SpecializedRepositories;
using HydraulicEventDefinitionBase = FendaVia.Influx.Entities.HydraulicEvent.HydraulicEventDefinitionBase;
using PredefinedHydraulicEventDefinition = FendaVia.Influx.Entities.HydraulicEvent.PredefinedHydraulicEventDefinition;
using HydraulicEvent = FendaVia.Influx.SpecializedRepositories.HydraulicEvent;

namespace FendaVia.Influx.HydraulicEvent.Api;

public class HydraulicEventService : IHydraulicEventService
{
    private readonly IExecutionEntityStore executionEntityStore;
    private readonly IHydraulicEventManager hydraulicEventManager;
    private readonly IHierarchyService hierarchyService;
    private readonly IInfluxContext influxContext;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly ILogger<HydraulicEventService> logger;
    /// <summary>
    /// Only definitions with IsAttachedToArea get table columns, while ClientHydraulicEvent formats
    /// values for all definitions in the store.
    /// </summary>
    private readonly IReadOnlyCollection<HydraulicEventDefinitionBase> definitionsAttachedToArea;

    public HydraulicEventService(IExecutionEntityStore executionEntityStore,
        IHydraulicEventManager hydraulicEventManager, IHierarchyService hierarchyService,
        IInfluxContext influxContext, Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<HydraulicEventService> logger)
    {
        this.executionEntityStore = executionEntityStore;
        this.hydraulicEventManager = hydraulicEventManager;
        this.hierarchyService = hierarchyService;
        this.influxContext = influxContext;
        this.configuration = configuration;
        this.logger = logger;

        definitionsAttachedToArea = executionEntityStore.GetEntities<HydraulicEventDefinitionBase>()
            .Where(d => d.IsAttachedToArea)
            .ToReadOnlyCollection();
    }

    public IEnumerable<ClientHydraulicEvent> GetHydraulicEventsOnHierarchy(DateTime startTime, DateTime endTime, Guid hierarchyEntityId)
    {
        ValidationHelper.IsUtcDateTime(startTime);
        ValidationHelper.IsUtcDateTime(endTime);

        var truncatedStartDate = startTime.TruncateMillisecond();
        var truncatedEndDate = endTime.TruncateMillisecond();

        var hydraulicEvents = hydraulicEventManager.GetCombinedHydraulicEvents(truncatedStartDate, truncatedEndDate);

        // This returns before the root entity is resolved, so an unknown hierarchyEntityId throws
        // only when the range holds events.
        if (hydraulicEvents.Length == 0)
        {
            return [];
        }

        // A hash set gives a constant-time membership test for each event's area.
        var areaIds = GetDescendantsUsingDefaultHierarchyAndRightsFilterIncludingRoot(hierarchyEntityId)
            .Select(x => x.Id)
            .ToHashSet();

        var clientHydraulicEvents = new List<ClientHydraulicEvent>();

        foreach (var hydraulicEvent in hydraulicEvents)
        {
            var area = executionEntityStore.GetEntity(hydraulicEvent.AreaId);
            // Events are fetched for all areas and filtered here by membership in the root's
            // subtree, which includes the root itself; an event whose area is gone is left out.
            if (area == null || !areaIds.Contains(area.Id))
            {
                continue;
            }

            // The current simulation's id is the default: events saved under any other simulation
            // id are shown as archived with a link.
            clientHydraulicEvents.Add(new ClientHydraulicEvent(hydraulicEvent, area, influxContext.Simulation.Id, executionEntityStore, configuration));
        }

        return clientHydraulicEvents;
    }

    /// <summary>
    /// Loads the event, stores the simulation id and saves it. Any exception from the load or save
    /// is logged with both ids and rethrown, so the caller sees the failure.
    /// </summary>
    public void SetHydraulicEventAsArchived(Guid hydraulicEventId, int simulationId)
    {
        try
        {
            var hydraulicEvent = hydraulicEventManager.GetHydraulicEvent(hydraulicEventId);
            hydraulicEvent.SimulationId = simulationId;
            hydraulicEventManager.SaveHydraulicEvent(hydraulicEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Hydraulic Event : Couldn't set hydraulicEvent ({hydraulicEventId}) to archived (SimulationId = {simulationId})");
            throw;
        }
    }

    /// <summary>
    /// The call order fixes the column order: area, start, end, predefined values, rain values,
    /// configurable values, then the archive link.
    /// </summary>
    public DataTable GetDataTable()
    {
        var table = new DataTable();

        AddGeneralHeaderToTable(table);
        AddPredefinedDefinitionValuesHeaderToTable(table);
        AddRainDefinitionValuesHeaderToTable(table);
        AddConfigurableDefinitionValuesHeaderToTable(table);
        AddArchiveColumnsToTable(table);

        return table;
    }

    private static void AddGeneralHeaderToTable(DataTable table)
    {
        // Shows the short area name and puts the full name in the tooltip.
        table.Columns.Add(new DatatableColumn()
            .WithType(DatatableColumnType.LocalizedString)
            .WithField(nameof(ClientHydraulicEvent.AreaName))
            .WithHeaderName(HydraulicEventResources.HydraulicEventDataTable_Area)
            .WithTooltipField(nameof(ClientHydraulicEvent.AreaFullName)));

        table.Columns.Add(new DatatableColumn().WithType(DatatableColumnType.DateTime)
            .WithField(nameof(ClientHydraulicEvent.StartTime))
            .WithHeaderName(HydraulicEventResources.HydraulicEventDataTable_StartDate));

        table.Columns.Add(new DatatableColumn().WithType(DatatableColumnType.DateTime)
            .WithField(nameof(ClientHydraulicEvent.EndTime))
            .WithHeaderName(HydraulicEventResources.HydraulicEventDataTable_EndDate));
    }

    private void AddPredefinedDefinitionValuesHeaderToTable(DataTable table)
    {
        // Higher Order values come first.
        foreach (var definition in definitionsAttachedToArea.OfType<PredefinedHydraulicEventDefinition>()
                     .OrderByDescending(d => d.Order))
        {
            AddDefinitionValuesToTable(definition, table);
        }
    }

    private static void AddDefinitionValuesToTable(HydraulicEventDefinitionBase definition, DataTable table, DatatableColumnType datatableColumnType = DatatableColumnType.Quantity)
    {
        foreach (var valueKeyItem in definition.GetValueDefinitions())
        {
            AddDefinitionValueColumn(table, valueKeyItem, datatableColumnType);
        }
    }

    /// <summary>
    /// The field path matches a key of ClientHydraulicEvent.Values; for example, key
    /// Rain_Event_Accumulation gives Values.Rain_Event_Accumulation. The pair's Value is the header
    /// text.
    /// </summary>
    private static void AddDefinitionValueColumn(DataTable table, KeyValuePair<string, string> valueKeyItem, DatatableColumnType datatableColumnType = DatatableColumnType.Quantity)
    {
        table.Columns.Add(
            new DatatableColumn().WithType(datatableColumnType)
                .WithField($"{nameof(ClientHydraulicEvent.Values)}.{valueKeyItem.Key}")
                .WithHeaderName(valueKeyItem.Value));
    }

    private void AddRainDefinitionValuesHeaderToTable(DataTable table)
    {
        // Only the first rain definition is used; with none, the table gets no rain columns.
        // HydraulicEventRainDefinitionValidator reports a configuration with none.
        var rainDefinition = definitionsAttachedToArea.OfType<HydraulicEventRainDefinition>().FirstOrDefault();
        if (rainDefinition == null)
        {
            return;
        }

        foreach (var valueKeyItem in rainDefinition.GetValueDefinitions())
        {
            // Accumulation is shown as a quantity with unit, the dry period as a duration, and
            // every other rain value as a plain scalar.
            switch (valueKeyItem.Key)
            {
                case "Rain_Event_Accumulation":
                    AddDefinitionValueColumn(table, valueKeyItem);
                    break;
                case "Rain_Event_Dry_Period":
                    AddDurationColumnsToTable(table, valueKeyItem);
                    break;
                default:
                    AddDefinitionValueColumn(table, valueKeyItem, DatatableColumnType.Scalar);
                    break;
            }
        }
    }

    private void AddDurationColumnsToTable(DataTable table, KeyValuePair<string, string> valueKeyItem)
    {
        // The column shows the whole entry but reads the duration in seconds from its value
        // sub-field.
        var column = new DatatableDurationColumn().WithDurationInSecondsField($"{nameof(ClientHydraulicEvent.Values)}.{valueKeyItem.Key}.value");
        table.Columns.Add(column.WithType(DatatableColumnType.Duration)
            .WithField($"{nameof(ClientHydraulicEvent.Values)}.{valueKeyItem.Key}")
            .WithHeaderName(valueKeyItem.Value));
    }

    private void AddConfigurableDefinitionValuesHeaderToTable(DataTable table)
    {
        // Value definitions from all configurable definitions are flattened and sorted by header
        // text, so columns are not grouped by definition.
        var valueDefinitions = definitionsAttachedToArea.OfType<ConfigurableDefinition>()
            .SelectMany(d => d.GetValueDefinitions())
            .OrderBy(v => v.Value);
        foreach (var valueKeyItem in valueDefinitions)
        {
            AddDefinitionValueColumn(table, valueKeyItem);
        }
    }

    private static void AddArchiveColumnsToTable(DataTable table)
    {
        // The link target is ArchivedUri, which stays null for rows that are not archived. The
        // shown text is Archived.displayValue, camel-cased to match the serialized property name.
        var hyperlinkColumn = new DatatableHyperlinkColumn().WithUriField(nameof(ClientHydraulicEvent.ArchivedUri));
        table.Columns.Add(
            hyperlinkColumn.WithType(DatatableColumnType.HyperLink)
                .WithField($"{nameof(ClientHydraulicEvent.Archived)}.{nameof(ClientHydraulicEvent.Archived.DisplayValue).ToCamelCase()}")
                .WithHeaderName(HydraulicEventResources.HydraulicEventDataTable_Archived));
    }

    /// <summary>
    /// The root is added as it is, ahead of the descendants, so it is included even though only the
    /// descendant query applies the rights filter. An id that is not in the store throws
    /// ArgumentException.
    /// </summary>
    private IList<EntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilterIncludingRoot(Guid rootEntityId)
    {
        var rootEntity = executionEntityStore.GetEntity(rootEntityId);
        if (rootEntity == null)
        {
            throw new ArgumentException("Hierarchy entity not found", nameof(rootEntityId));
        }

        var descendants = new List<EntityBase> { rootEntity };
        descendants.AddRange(hierarchyService.GetDescendantsUsingDefaultHierarchyAndRightsFilter(rootEntityId));

        return descendants;
    }
}
