/*
 * Checks the web API behind the event list and its data table: which parent events it serves for
 * an area and a time range, how values are shaped and displayed, how it answers a missing or
 * unknown entity, and which columns it describes and in what order. `Resolves` checks that each
 * column's field paths exist in a real listed event, so the columns and the event JSON stay in
 * line with each other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace HydraulicEvent.Tests;

public class WebApiTests
{
    /// <summary>Resolves a column field in a listed event: the first name camel-cased, the others as they are.</summary>
    private static bool Resolves(JsonNode listedEvent, string field)
    {
        // E.g. "Values.Rain_Event_Dry_Period.value" walks "values" and then
        // "Rain_Event_Dry_Period", and checks that the object reached has the key "value".
        var names = field.Split('.');
        names[0] = char.ToLowerInvariant(names[0][0]) + names[0][1..];
        foreach (var name in names[..^1])
        {
            // A missing step turns into null, so the method then returns false instead of
            // throwing.
            listedEvent = listedEvent?[name];
        }
        // A single name such as "AreaFullName" is looked up on the event itself, as
        // "areaFullName".
        return listedEvent is JsonObject parent && parent.ContainsKey(names[^1]);
    }

    [Fact]
    public async Task EventListServesTheParentEventsOfAnAreaAndTheAreasBelowIt()
    {
        await using var host = await TestHost.StartAsync();
        await host.DetectAsync();

        Assert.Equal(["North 09:00-10:30", "South 07:00-10:00", "North 01:00-05:00"], (await host.GetEventsAsync()).Select(DetectionTests.Describe));
        // The South area lists only its own event, while the root lists both areas.
        Assert.Equal(["South 07:00-10:00"], (await host.GetEventsAsync(TestHost.South)).Select(DetectionTests.Describe));
        Assert.Empty(await host.GetEventsAsync(start: "2026-05-01T00:00:00Z", end: "2026-05-02T00:00:00Z"));

        // Index 1 is the earlier North group, 01:00-05:00, which carries rain values.
        var north = (await host.GetEventsAsync(TestHost.North))[1];
        Assert.Equal("Network/North", (string)north["areaFullName"]);
        Assert.Equal("No", (string)north["archived"]["displayValue"]);
        Assert.Null(north["archivedUri"]);
        var values = north["values"];
        Assert.Equal(["Rain_Event_Accumulation", "Rain_Event_Return_Period", "Rain_Event_Dry_Period", DetectionTests.Level,
            "VolumeOfSewerNetworkSpilledFlow", "MaximumBranchFillingPercentage", "MaximumStorageTankFillingPercentage"], values.AsObject().Select(v => v.Key));
        Assert.Equal("mm", (string)values["Rain_Event_Accumulation"]["quantityDisplaySymbol"]);
        Assert.Equal("1 year", (string)values["Rain_Event_Return_Period"]["displayValue"]);
        // The dry period is shown as a time span of two days.
        Assert.Equal("2.00:00:00", (string)values["Rain_Event_Dry_Period"]["displayValue"]);
        Assert.Equal("90 %", $"{values["MaximumBranchFillingPercentage"]["displayValue"]} {values["MaximumBranchFillingPercentage"]["quantityDisplaySymbol"]}");
        // The configurable level did not fire for this event, so both its value and its display
        // are null.
        Assert.Null(values[DetectionTests.Level]["value"]);
        Assert.Null(values[DetectionTests.Level]["displayValue"]);
    }

    [Fact]
    public async Task EventListRefusesAMissingEntityAndFailsOnAnUnknownOne()
    {
        await using var host = await TestHost.StartAsync();

        var missing = await host.Client.PostAsJsonAsync("api/hydraulicEvents/getAllEvents", new { startTime = "2026-06-01T00:00:00Z", endTime = "2026-06-02T00:00:00Z" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        // A request without "entityId" is refused with 400 and a plain-text message.
        Assert.Equal("A valid entity identifier is expected to get hydraulic events", await missing.Content.ReadAsStringAsync());

        var unknown = Guid.NewGuid().ToString();
        // An unknown id gives an empty list while no events exist, but 500 once detection has
        // stored some.
        Assert.Empty(await host.GetEventsAsync(unknown));
        await host.DetectAsync();
        var withEvents = await host.Client.PostAsJsonAsync("api/hydraulicEvents/getAllEvents", new { startTime = "2026-06-01T00:00:00Z", endTime = "2026-06-02T00:00:00Z", entityId = unknown });
        Assert.Equal(HttpStatusCode.InternalServerError, withEvents.StatusCode);
    }

    [Fact]
    public async Task DataTableListsTheColumnsInTheModulesOrderAndEachFieldResolves()
    {
        await using var host = await TestHost.StartAsync();
        await host.DetectAsync();
        var listedEvent = (await host.GetEventsAsync())[0];

        var columns = (await (await host.Client.PostAsync("api/hydraulicEvents/getDatatable", null)).Content.ReadFromJsonAsync<JsonNode>())["columns"].AsArray();

        Assert.Equal(
            ["LocalizedString Area", "DateTime Start date UTC", "DateTime End date UTC", "Quantity % DE REMPLISSAGE DU BASSIN",
             "Quantity % REMPLISSAGE EN H+05MIN -1 H (SENSEURS)", "Quantity VOLUME REJETÉ PAR LE DO (SENSEURS)", "Quantity Cumul",
             "Duration Dry period", "Scalar Return period", "Quantity High level", "HyperLink Archived"],
            columns.Select(c => $"{c["type"]} {c["headerName"]}"));
        Assert.Equal("AreaFullName", (string)columns[0]["tooltipField"]);
        // The dry period column takes its seconds from the event's value, and the Archived column
        // takes its link from "ArchivedUri".
        Assert.Equal("Values.Rain_Event_Dry_Period.value", (string)columns[7]["durationInSecondsField"]);
        Assert.Equal("ArchivedUri", (string)columns[10]["uriField"]);
        // Every column's "field", and each of the extra field names it sets, must resolve in the
        // listed event.
        Assert.All(columns, c => Assert.True(Resolves(listedEvent, (string)c["field"]), (string)c["field"]));
        Assert.All(new[] { "tooltipField", "durationInSecondsField", "uriField" }.SelectMany(f => columns.Select(c => (string)c[f]).OfType<string>()),
            f => Assert.True(Resolves(listedEvent, f), f));
    }

    [Fact]
    public async Task ConfigurableColumnsAreSortedByHeader()
    {
        await using var host = await TestHost.StartAsync(d =>
        {
            // Adds a second configurable definition, copied from the first with a new id and name.
            var another = d["entities"]["ConfigurableDefinition"][0].DeepClone();
            another["Id"] = "c0000000-0000-0000-0000-000000000002";
            another["Name"] = "Another level";
            d["entities"]["ConfigurableDefinition"].AsArray().Add(another);
        });

        var columns = (await (await host.Client.PostAsync("api/hydraulicEvents/getDatatable", null)).Content.ReadFromJsonAsync<JsonNode>())["columns"].AsArray();

        // After the nine fixed columns, the configurable columns are sorted by header, whatever
        // their order in the data, and "Archived" stays last.
        Assert.Equal(["Another level", "High level", "Archived"], columns.Skip(9).Select(c => (string)c["headerName"]));
    }
}
