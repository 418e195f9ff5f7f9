/*
 * Checks what happens when the host starts with the module loaded: task registration, the
 * automatic creation of missing definitions, validation warnings that let the host run and errors
 * that stop it, and the configurator tree and forms written to the log. It also checks the default
 * dates a manual run offers. Some tests avoid the web host altogether: they call the module's
 * `Starting` on a bare entity store, or run the predefined-definition validator with a small
 * context that collects errors. `Predefined` builds the JSON of one predefined definition, so
 * tests can put chosen definitions into the data.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Execution;
using FendaVia.Influx.HydraulicEvent;
using FendaVia.Influx.HydraulicEvent.Configuration;
using FendaVia.Influx.HydraulicEvent.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace HydraulicEvent.Tests;

public class StartTests
{
    /// <summary>
    /// `Name` is "Data " followed by the tag, which lets a test tell definitions taken from the
    /// data apart from ones created at start-up. `conditions` sets how many "Greater 0.5"
    /// conditions there are, so 0 or 2 can be used to provoke validation errors.
    /// </summary>
    internal static JsonObject Predefined(string mnemonic, string tag, int conditions = 1) => new()
    {
        ["Name"] = $"Data {tag}",
        ["Mnemonic"] = mnemonic,
        ["Enabled"] = true,
        ["TriggerAttachedTimeSeriesTag"] = tag,
        ["ReferenceAttachedTimeSeriesTag"] = tag,
        ["SingleValueIdentifier"] = tag,
        ["AggregationMethod"] = "Max",
        ["DetectionDuration"] = "01:00:00",
        ["ClosingDuration"] = "01:00:00",
        ["Conditions"] = new JsonArray(Enumerable.Range(0, conditions).Select(_ => (JsonNode)new JsonObject { ["$type"] = "Greater", ["Threshold"] = 0.5 }).ToArray())
    };

    [Fact]
    public async Task HostLoadsTheModuleAndRegistersBothTasksWithoutValidationMessages()
    {
        await using var host = await TestHost.StartAsync();

        Assert.NotNull(host.App);
        Assert.Contains("Information: Client module: HydraulicEventModule", host.Logs);
        Assert.Contains(host.Logs, l => l.StartsWith("Information: Task registered: Task for detecting hydraulic events") && l.Contains("(DetectionTask)"));
        Assert.Contains(host.Logs, l => l.StartsWith("Information: Task registered: Archive of hydraulic event (ArchiveHydraulicEventTask)"));
        Assert.DoesNotContain(host.Logs, l => l.Contains("Validation"));
    }

    [Fact]
    public async Task AutoConfigurationCreatesTheDefinitionsOnlyWhenMissing()
    {
        // With the rain definition removed from the data, start-up provides the three predefined
        // definitions in this mnemonic order, plus one rain definition named from the resources.
        await using (var empty = await TestHost.StartAsync(d => d["entities"].AsObject().Remove("HydraulicEventRainDefinition")))
        {
            var store = empty.App.Services.GetRequiredService<IExecutionEntityStore>();
            Assert.Equal(
                [Consts.WasteWaterDischargedVolumeDefinitionId, Consts.SewerStoragePercentageDefinitionId, Consts.StorageTankStoragePercentageDefinitionId],
                store.GetEntities<AreaAttachedSeriesPredefinedDefinition>().Select(d => d.Mnemonic));
            Assert.Equal(HydraulicEventResources.HydraulicEventRainDefinition, Assert.Single(store.GetEntities<HydraulicEventRainDefinition>()).Name);
        }

        // When all three predefined definitions are present in the data, they are kept as given:
        // every name still starts with "Data ", and the rain keeps the name "Rain" from the data.
        await using var full = await TestHost.StartAsync(d => d["entities"]["AreaAttachedSeriesPredefinedDefinition"] = new JsonArray(
            Predefined(Consts.WasteWaterDischargedVolumeDefinitionId, Consts.WasteWaterDischargedVolumeTimeSeriesTag),
            Predefined(Consts.SewerStoragePercentageDefinitionId, Consts.SewerStoragePercentageTimeSeriesTag),
            Predefined(Consts.StorageTankStoragePercentageDefinitionId, Consts.StorageTankStoragePercentageTimeSeriesTag)));
        var definitions = full.App.Services.GetRequiredService<IExecutionEntityStore>().GetEntities<FendaVia.Influx.Entities.HydraulicEvent.HydraulicEventDefinitionBase>();
        Assert.All(definitions.OfType<AreaAttachedSeriesPredefinedDefinition>(), d => Assert.StartsWith("Data ", d.Name));
        Assert.Equal(3, definitions.OfType<AreaAttachedSeriesPredefinedDefinition>().Count());
        Assert.Equal("Rain", Assert.Single(definitions.OfType<HydraulicEventRainDefinition>()).Name);
    }

    [Fact]
    public async Task ValidationWarningsAreLoggedAndTheHostGoesOn()
    {
        await using var host = await TestHost.StartAsync(d =>
        {
            // "100 years" gives an unknown-period warning, and the missing Url gives an archive
            // warning; neither stops the host.
            d["entities"]["HydraulicEventRainDefinition"][0]["ReturnPeriods"] = new JsonArray("1 year", "100 years");
            d["entities"]["ArchiveHydraulicEventTask"][0].AsObject().Remove("Url");
        });

        Assert.NotNull(host.App);
        Assert.Equal(
            ["Warning: Validation warning: HydraulicEventRainDefinition 'Rain': Return period unknown",
             "Warning: Validation warning: ArchiveHydraulicEventTask '': The simulation url has not been set. Can't archive hydraulic event series"],
            host.Logs.Where(l => l.Contains("Validation")));
    }

    [Fact]
    public async Task ValidationErrorsAreLoggedAndStopTheHost()
    {
        await using var host = await TestHost.StartAsync(d =>
        {
            d["entities"]["AreaAttachedSeriesPredefinedDefinition"] = new JsonArray(
                Predefined(Consts.WasteWaterDischargedVolumeDefinitionId, Consts.WasteWaterDischargedVolumeTimeSeriesTag, conditions: 0),
                Predefined(Consts.SewerStoragePercentageDefinitionId, Consts.SewerStoragePercentageTimeSeriesTag, conditions: 2));
            // Without "SourceTimeSeries", the configurable definition's reference is reported as
            // not set.
            d["entities"]["ConfigurableDefinition"][0].AsObject().Remove("SourceTimeSeries");
        });

        // `App` stays null when the configuration has errors, which `TestHost` allows for.
        Assert.Null(host.App);
        Assert.Equal(
            ["Error: Validation error: ConfigurableDefinition 'High level': Reference 1 of 'High level' is not set",
             "Error: Validation error: AreaAttachedSeriesPredefinedDefinition 'Data VolumeOfSewerNetworkSpilledFlow': The condition 'Data VolumeOfSewerNetworkSpilledFlow' must be greater than",
             "Error: Validation error: AreaAttachedSeriesPredefinedDefinition 'Data MaximumBranchFillingPercentage': The condition 'Data MaximumBranchFillingPercentage' must be greater than"],
            host.Logs.Where(l => l.Contains("Validation")));
        Assert.Contains("Error: The configuration has 3 error(s): it is not activated", host.Logs);
        // No task is registered once activation is refused.
        Assert.DoesNotContain(host.Logs, l => l.Contains("Task registered"));
    }

    [Fact]
    public async Task ConfiguratorTreeAndFormsAreLogged()
    {
        await using var host = await TestHost.StartAsync();

        Assert.Equal(
            ["Configurator node 'Hydraulic event' under 'System': container in the advanced section",
             "Configurator node 'Hydraulic events' under 'Hydraulic event': DetectionTask, creation denied, deletion denied",
             "Configurator node 'Hydraulic events' under 'Hydraulic event': ArchiveHydraulicEventTask, creation denied, deletion denied",
             "Configurator node 'Predefined events' under 'Hydraulic event': PredefinedHydraulicEventDefinition, creation denied, deletion denied",
             "Configurator node 'Configurable event definition' under 'Hydraulic event': ConfigurableDefinition, creation allowed, deletion allowed",
             "Configurator node 'Rain detection' under 'Hydraulic event': HydraulicEventRainDefinition, creation denied, deletion denied"],
            host.Logs.Where(l => l.Contains("Configurator node")).Select(l => l["Information: ".Length..]));
        Assert.Contains("Information: Configurator form AreaAttachedSeriesPredefinedDefinition: shown [Enabled, Conditions, DetectionDuration, ClosingDuration], "
            + "read-only [AggregationMethod, Quantity, TriggerAttachedTimeSeriesTag, ReferenceAttachedTimeSeriesTag], hidden [Parent, Mnemonic]", host.Logs);
        Assert.Equal(5, host.Logs.Count(l => l.Contains("Configurator form")));
    }

    [Fact]
    public async Task ManualRunDefaultsEndAtTheClientMidnight()
    {
        await using var host = await TestHost.StartAsync();
        // The expected values assume the host's client time zone is Europe/Paris.
        var paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");
        // Converts now to Paris time, keeps the date at local midnight, and converts that back to
        // UTC.
        var midnight = TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTime(DateTime.UtcNow, paris).Date, paris);

        var detection = await host.Client.GetFromJsonAsync<JsonNode>("api/tasks/DetectionTask/options");
        var archive = await host.Client.GetFromJsonAsync<JsonNode>("api/tasks/ArchiveHydraulicEventTask/options");

        // Detection offers the last hour before that midnight; archiving offers the span from
        // midnight until now.
        Assert.Equal(midnight.AddHours(-1), (DateTime)detection["startDate"]);
        Assert.Equal(midnight, (DateTime)detection["endDate"]);
        Assert.Equal(midnight, (DateTime)archive["startDate"]);
        Assert.InRange(DateTime.UtcNow - (DateTime)archive["endDate"], TimeSpan.Zero, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void StartingRefusesAStoreWithoutExactlyOneRainDefinition()
    {
        // Only the module is exercised here, on an empty service provider and store, without the
        // web host.
        var services = new ServiceCollection().BuildServiceProvider();
        var store = new EntityStore(services);
        var context = new ExecutionApplicationModuleStartingContext(store, services);

        // With no rain definition, `Starting` throws with this message; with two it throws as
        // well, so exactly one is needed.
        Assert.Equal("Hydraulic event rain definition is not configured", Assert.Throws<InvalidOperationException>(() => new HydraulicEventModule().Starting(context)).Message);
        store.Add(new HydraulicEventRainDefinition());
        store.Add(new HydraulicEventRainDefinition());
        Assert.Throws<InvalidOperationException>(() => new HydraulicEventModule().Starting(context));
    }

    [Fact]
    public void ValidatorReportsEachMissingPredefinedDefinition()
    {
        // Only the storage tank definition is present, so the other two are reported missing.
        var context = new ValidationContext(new ReadOnlyEntitySet([new AreaAttachedSeriesPredefinedDefinition { Mnemonic = Consts.StorageTankStoragePercentageDefinitionId }]));

        new AreaPredefinedEventDefinitionValidator().Validate(context);

        // The errors come out in a fixed order: waste water first, then sewer storage.
        Assert.Equal([HydraulicEventResources.WasteWaterDischargedVolumeEventDefinitionNotFound, HydraulicEventResources.SewerStoragePercentageEventDefinitionNotFound], context.Errors);
    }

    /// <summary>
    /// Collects errors in a list; a warning throws, so any warning makes the test fail.
    /// </summary>
    private sealed class ValidationContext(ReadOnlyEntitySet entityStore) : IConfigurationVersionValidationContext
    {
        public ReadOnlyEntitySet EntityStore { get; } = entityStore;

        public List<string> Errors { get; } = [];

        public void AddError(string message) => Errors.Add(message);

        public void AddWarning(string message) => throw new InvalidOperationException(message);
    }
}
