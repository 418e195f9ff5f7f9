/*
 * Runs detection over the test data and checks the parent events that come out: how samples are
 * grouped by area, which values are attached, and how the detection, closing and prolongation
 * durations and the rain definition shape the results. Each test edits the JSON data before the
 * host starts. It then reads the results in two ways: `GetEventsAsync` returns the listed parent
 * events, and `Stored` reads the repository directly, which also returns the child events linked
 * by `ParentId`. `Describe` turns a listed event into "Area HH:mm-HH:mm" so whole lists can be
 * compared in one assertion.
 */
using System.Text.Json.Nodes;
using FendaVia.Influx.Execution;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.SpecializedRepositories;
using Microsoft.Extensions.DependencyInjection;
using StoredEvent = FendaVia.Influx.SpecializedRepositories.HydraulicEvent;

namespace HydraulicEvent.Tests;

public class DetectionTests
{
    /// <summary>
    /// Id of the configurable definition, which also serves as its key in an event's "values".
    /// </summary>
    internal const string Level = "c0000000-0000-0000-0000-000000000001";

    /// <summary>
    /// An event with no end time shows "open", e.g. "North 11:00-open".
    /// </summary>
    internal static string Describe(JsonNode e) => $"{e["areaName"]} {(DateTime)e["startTime"]:HH:mm}-{((DateTime?)e["endTime"])?.ToString("HH:mm") ?? "open"}";

    /// <summary>
    /// Queries over the whole `DateTime` range for one area, so the result holds every stored
    /// record of that area, children included.
    /// </summary>
    private static IReadOnlyList<StoredEvent> Stored(TestHost host, string area) => host.App.Services.GetRequiredService<IHydraulicEventRepository>()
        .Get(new HydraulicEventQuery { StartDate = DateTime.MinValue, EndDate = DateTime.MaxValue, AreaId = Guid.Parse(area) });

    /// <summary>Sets the samples of an area's series from the hour of the day; null is a missing sample.</summary>
    private static void SetSamples(JsonNode data, int area, string tag, Func<double, double?> value)
    {
        // `area` is an index into the data's "areas" array; each sample is a pair of timestamp and
        // value.
        foreach (var sample in data["areas"][area]["series"].AsArray().Single(s => (string)s["tag"] == tag)["samples"].AsArray())
        {
            // The function gets the time of day in hours, e.g. 09:30 gives 9.5; a null result
            // leaves the sample missing.
            sample[1] = value(((DateTime)sample[0]).TimeOfDay.TotalHours);
        }
    }

    [Fact]
    public async Task ManualRunFindsGroupsAndValuesTheEventsOfEachArea()
    {
        await using var host = await TestHost.StartAsync();

        Assert.False((bool)(await host.DetectAsync())["faulted"]);

        var events = await host.GetEventsAsync();
        // The parents come newest first; each groups the child events of one area.
        Assert.Equal(["North 09:00-10:30", "South 07:00-10:00", "North 01:00-05:00"], events.Select(Describe));
        var north = events[2]["values"];
        Assert.Equal(3600, (double)north["VolumeOfSewerNetworkSpilledFlow"]["value"]);
        Assert.Equal(0.9, (double)north["MaximumBranchFillingPercentage"]["value"]);
        Assert.Equal(12.5, (double)north["Rain_Event_Accumulation"]["value"]);
        Assert.Equal("1 year", (string)north["Rain_Event_Return_Period"]["displayValue"]);
        Assert.Equal(3, (double)events[1]["values"][Level]["value"]);
        Assert.Equal(7200, (double)events[1]["values"]["VolumeOfSewerNetworkSpilledFlow"]["value"]);
        // The oldest North group has three children, and each child's reference values come from a
        // single definition.
        var children = Stored(host, TestHost.North).Where(e => e.ParentId == Guid.Parse((string)events[2]["id"])).ToList();
        Assert.Equal(3, children.Count);
        Assert.All(children, c => Assert.Single(c.ReferenceValues.Select(v => v.DefinitionId).Distinct()));
    }

    [Fact]
    public async Task DisabledRainDefinitionAddsNoRainButKeepsTheOtherEvents()
    {
        await using var host = await TestHost.StartAsync(d => d["entities"]["HydraulicEventRainDefinition"][0]["Enabled"] = false);

        Assert.False((bool)(await host.DetectAsync())["faulted"]);

        var events = await host.GetEventsAsync();
        // Without rain, the oldest North group starts at 02:00 instead of 01:00, so the rain was
        // what pulled its start back.
        Assert.Equal(["North 09:00-10:30", "South 07:00-10:00", "North 02:00-05:00"], events.Select(Describe));
        Assert.DoesNotContain(events, e => e["values"].AsObject().Any(v => v.Key.StartsWith("Rain_Event_") && v.Value["value"] != null));
        var rain = host.App.Services.GetRequiredService<IExecutionEntityStore>().GetEntities<HydraulicEventRainDefinition>().Single();
        // Neither area has a stored record that was produced by, or refers to, the rain
        // definition.
        Assert.DoesNotContain(Stored(host, TestHost.North).Concat(Stored(host, TestHost.South)), e => e.DefinitionId == rain.Id || e.ReferenceValues.Any(v => v.DefinitionId == rain.Id));
    }

    [Fact]
    public async Task ScheduledRunDetectsOverTheLastPeriodAndABackwardRangeFaults()
    {
        await using var host = await TestHost.StartAsync();

        // Run without options, the task picks its own recent period, which the log reports in UTC.
        Assert.False((bool)(await host.RunTaskAsync("DetectionTask"))["faulted"]);
        Assert.Contains(host.Logs, l => l.StartsWith("Information: Start detection between") && l.Contains("(Utc)"));
        // That period lies outside the data day, so the data day still lists no events.
        Assert.Empty(await host.GetEventsAsync());

        // An end before its start makes the run fault, with a message about the value.
        var backward = await host.DetectAsync(start: "2026-06-02T00:00:00Z", end: "2026-06-01T00:00:00Z");
        Assert.True((bool)backward["faulted"]);
        Assert.StartsWith("The value must be greater than", (string)backward["message"]);
    }

    [Fact]
    public async Task DetectionAndClosingDurationsDecideTheEvents()
    {
        // The storage tank spike at 11:00 lasts 30 min, less than the 1 h detection duration; the spill
        // stops for 30 min at 09:00, within the 1 h closing duration.
        await using var host = await TestHost.StartAsync(d => SetSamples(d, 1, "VolumeOfSewerNetworkSpilledFlow", h => h is >= 8 and < 9 or >= 9.5 and < 11 ? 0.5 : 0));
        await host.DetectAsync();

        var north = Stored(host, TestHost.North);
        Assert.DoesNotContain(north, e => e.ReferenceValues.Any(v => v.ValueIdentifier == "MaximumStorageTankFillingPercentage") && e.ParentId != null);
        var spills = north.Where(e => e.ParentId != null && e.ReferenceValues.Any(v => v.ValueIdentifier == "VolumeOfSewerNetworkSpilledFlow")).Select(e => (e.StartDate.Hour, e.EndDate?.Hour));
        // The two spill runs come out as one child event from 08:00 to 11:00.
        Assert.Equal([(8, 11)], spills);
    }

    [Fact]
    public async Task ProlongationLimitGroupsTheEventsOfAnArea()
    {
        // A limit of five hours bridges the four-hour gap between 05:00 and 09:00.
        await using var host = await TestHost.StartAsync(d => d["entities"]["DetectionTask"][0]["ProlongationLimit"] = "05:00:00");
        await host.DetectAsync();

        var north = await host.GetEventsAsync(TestHost.North);
        Assert.Equal(["North 01:00-10:30"], north.Select(Describe));
        // The single group holds the three earlier children and the one from 09:00.
        Assert.Equal(4, Stored(host, TestHost.North).Count(e => e.ParentId == Guid.Parse((string)north[0]["id"])));
    }

    [Fact]
    public async Task RainOnlyGroupIsKeptOnlyWithAListedReturnPeriodAndAnUnknownOneIsLeftEmpty()
    {
        // Three hosts in turn: an unknown return period label, the data as it is, and a listed
        // label.
        await using (var unknown = await TestHost.StartAsync(d => d["areas"][1]["rainEvents"][0]["returnPeriod"]["label"] = "2 years"))
        {
            await unknown.DetectAsync();
            var north = (await unknown.GetEventsAsync(TestHost.North))[1];
            Assert.Equal("North 01:00-05:00", Describe(north));
            // The group is kept, but its return period value is empty.
            Assert.Null(north["values"]["Rain_Event_Return_Period"]["value"]);
        }

        await using (var unlisted = await TestHost.StartAsync())
        {
            await unlisted.DetectAsync();
            // As the data stands, the South rain-only group at 20:00 does not appear.
            Assert.Equal(["South 07:00-10:00"], (await unlisted.GetEventsAsync(TestHost.South)).Select(Describe));
        }

        await using var listed = await TestHost.StartAsync(d => d["areas"][2]["rainEvents"][0]["returnPeriod"]["label"] = "10 years");
        await listed.DetectAsync();
        var south = await listed.GetEventsAsync(TestHost.South);
        // With the label changed to "10 years", the rain-only group is kept and lists first.
        Assert.Equal(["South 20:00-21:00", "South 07:00-10:00"], south.Select(Describe));
        Assert.Equal("10 years", (string)south[0]["values"]["Rain_Event_Return_Period"]["displayValue"]);
    }

    [Fact]
    public async Task SecondRunReplacesTheStoredEvents()
    {
        await using var host = await TestHost.StartAsync();
        await host.DetectAsync();
        var first = Stored(host, TestHost.North).Select(e => e.Id).ToList();

        // A second run over one hour inside the oldest North group.
        await host.DetectAsync("2026-06-01T03:00:00Z", "2026-06-01T04:00:00Z");

        var second = Stored(host, TestHost.North);
        Assert.Equal(first.Count, second.Count);
        // The total stays the same while four records get new ids, and the listed events read as
        // before.
        Assert.Equal(4, second.Count(e => !first.Contains(e.Id)));
        Assert.Equal(["North 09:00-10:30", "North 01:00-05:00"], (await host.GetEventsAsync(TestHost.North)).Select(Describe));
    }

    [Fact]
    public async Task EventStillOnAtTheEndOfTheDataIsOpen()
    {
        await using var host = await TestHost.StartAsync(d =>
        {
            // A ten-minute limit keeps the tank event from joining the earlier groups.
            d["entities"]["DetectionTask"][0]["ProlongationLimit"] = "00:10:00";
            // From 11:00 the tank fill stays at 0.95 until the data ends, so the event never
            // closes.
            SetSamples(d, 1, "MaximumStorageTankFillingPercentage", h => h >= 11 ? 0.95 : 0.2);
        });
        await host.DetectAsync();

        var open = (await host.GetEventsAsync(TestHost.North))[0];
        Assert.Equal("North 11:00-open", Describe(open));
        // The single child also has a null end date.
        Assert.Null(Assert.Single(Stored(host, TestHost.North), e => e.ParentId == Guid.Parse((string)open["id"])).EndDate);
    }
}
