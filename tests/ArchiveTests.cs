/*
 * Runs the archive task end to end against a simulation service started in-process, and checks
 * that the service's confirmation calls mark the events as archived. Each `Setup` points the host
 * and the service at each other's real addresses. Replies from the service are read back from the
 * host's log lines rather than from the service. Other tests check the faults for missing URL,
 * missing key or wrong key, the direct client refusing a repeated event, the confirmation endpoint
 * on its own, and how a run's date range limits what gets sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FendaVia.Influx.HydraulicEvent;
using Microsoft.AspNetCore.Builder;
using SimulationService;

namespace HydraulicEvent.Tests;

public class ArchiveTests
{
    /// <summary>
    /// Start of the data day, shared by both runs of the range test, which then vary only the end.
    /// </summary>
    private const string Range = "2026-06-01T00:00:00Z";

    /// <summary>The simulation service stand-in and the host, each pointing at the other.</summary>
    private sealed class Setup : IAsyncDisposable
    {
        /// <summary>
        /// Created last, because its settings need the service's address.
        /// </summary>
        public TestHost Host { get; private set; }

        public WebApplication Service { get; private set; }

        public HttpClient ServiceClient { get; private set; }

        /// <summary>
        /// The service always expects the key "test-key", while the host sends `apiKey`, so passing
        /// a different value makes the service refuse the host's calls.
        /// </summary>
        public static async Task<Setup> StartAsync(string apiKey = "test-key", Action<JsonNode> editData = null)
        {
            // Port 0 makes the service take a free port, which is read back from `Urls` once it
            // has started.
            var setup = new Setup { Service = SimulationServiceApp.Build(["--urls", "http://127.0.0.1:0", "--ApiKey", "test-key"]) };
            await setup.Service.StartAsync();
            // The trailing slash lets relative paths such as "hydraulic-events-archives" be
            // appended to the base address instead of replacing its last segment.
            setup.ServiceClient = new HttpClient { BaseAddress = new Uri(setup.Service.Urls.First() + "/") };
            setup.Host = await TestHost.StartAsync(editData, new() { ["Simulation:BaseUrl"] = setup.ServiceClient.BaseAddress.ToString(), ["Simulation:ApiKey"] = apiKey });
            // The host's address is only known after the host has started, so it is written into
            // the running service's configuration afterwards; the service uses it to post its
            // confirmations back.
            setup.Service.Configuration["PlatformUrl"] = setup.Host.Client.BaseAddress.ToString();
            return setup;
        }

        /// <summary>
        /// Log lines the host writes for each reply from the service, in the order they arrived.
        /// </summary>
        public string[] Answers => Host.Logs.Where(l => l.Contains("Simulation app response")).ToArray();

        /// <summary>
        /// Stops the host before the service, so the host is no longer calling a service that is
        /// already gone.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Host.DisposeAsync();
            await Service.StopAsync();
        }
    }

    [Fact]
    public async Task ArchiveSendsTheClosedEventsAndTheServiceConfirmsThem()
    {
        await using var setup = await Setup.StartAsync();
        await setup.Host.DetectAsync();
        // Ids in the order the event list returns them.
        var ids = (await setup.Host.GetEventsAsync()).Select(e => (string)e["id"]).ToArray();

        Assert.False((bool)(await setup.Host.RunTaskAsync("ArchiveHydraulicEventTask"))["faulted"]);

        // The replies arrive in the reverse of the listed order, one per closed event.
        Assert.Equal(ids.Reverse().Select(id => $"Information: Simulation app response : Archiving of the hydraulic event '{id}' starts"), setup.Answers);
        JsonArray events = null;
        // Confirmations come back from the service on their own, after the task has returned, so
        // the list is polled up to 100 times at 100 ms (about ten seconds) until every event reads
        // "Yes".
        for (var i = 0; i < 100 && (events == null || events.Any(e => (string)e["archived"]["displayValue"] != "Yes")); i++)
        {
            await Task.Delay(100);
            events = await setup.Host.GetEventsAsync();
        }
        foreach (var archived in events)
        {
            // Each archived URI points into the service's archive resource and is fetched back to
            // compare it with the listed event.
            Assert.StartsWith(setup.ServiceClient.BaseAddress + "hydraulic-events-archives/10", (string)archived["archivedUri"]);
            var stored = await setup.ServiceClient.GetFromJsonAsync<JsonNode>((string)archived["archivedUri"]);
            Assert.Equal((string)archived["id"], (string)stored["Id"]);
            Assert.Equal((DateTime)archived["endTime"], (DateTime)stored["EndDate"]);
        }

        // A second run sends nothing again: the reply count stays at the three of the first run.
        await setup.Host.RunTaskAsync("ArchiveHydraulicEventTask");
        Assert.Equal(3, setup.Answers.Length);
    }

    [Fact]
    public async Task ConfirmationMarksTheEventArchived()
    {
        await using var host = await TestHost.StartAsync();
        await host.DetectAsync();
        // The service is not running here; the test posts the confirmation itself, as the service
        // would.
        var id = (string)(await host.GetEventsAsync(TestHost.South))[0]["id"];

        (await host.Client.PostAsJsonAsync($"api/external/hydraulicEvents/{id}", new { simulationId = 42 })).EnsureSuccessStatusCode();

        var south = (await host.GetEventsAsync(TestHost.South))[0];
        Assert.Equal("Yes", (string)south["archived"]["displayValue"]);
        // The posted simulation id, 42, becomes the last segment of the archived URI.
        Assert.Equal("http://127.0.0.1:5081/hydraulic-events-archives/42", (string)south["archivedUri"]);
    }

    [Fact]
    public async Task ConfirmationOfAnUnknownEventFailsAndIsLogged()
    {
        await using var host = await TestHost.StartAsync();
        var id = Guid.NewGuid();

        // A fresh GUID matches no stored event.
        var response = await host.Client.PostAsJsonAsync($"api/external/hydraulicEvents/{id}", new { simulationId = 7 });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The failure is logged with the event id and the simulation id that was posted.
        Assert.Contains($"Error: Hydraulic Event : Couldn't set hydraulicEvent ({id}) to archived (SimulationId = 7)", host.Logs);
    }

    [Fact]
    public async Task ArchiveFaultsWithoutUrlOrSimulationSettings()
    {
        // Removing "Url" from the archive task entity gives one fault; an empty
        // "Simulation:ApiKey" setting below gives another, with its own message.
        await using (var noUrl = await TestHost.StartAsync(d => d["entities"]["ArchiveHydraulicEventTask"][0].AsObject().Remove("Url")))
        {
            Assert.Equal("the simulation url is not defined", (string)(await noUrl.RunTaskAsync("ArchiveHydraulicEventTask"))["message"]);
        }

        await using var noKey = await TestHost.StartAsync(settings: new() { ["Simulation:ApiKey"] = "" });
        Assert.Equal("Simulation settings in appsettings are not correctly configured", (string)(await noKey.RunTaskAsync("ArchiveHydraulicEventTask"))["message"]);
    }

    [Fact]
    public async Task ArchiveWithAWrongKeyFaults()
    {
        await using var setup = await Setup.StartAsync(apiKey: "wrong-key");
        await setup.Host.DetectAsync();

        var run = await setup.Host.RunTaskAsync("ArchiveHydraulicEventTask");

        Assert.True((bool)run["faulted"]);
        // The service's 401 status is carried in the fault message, and no reply line is logged.
        Assert.Contains("401", (string)run["message"]);
        Assert.Empty(setup.Answers);
    }

    [Fact]
    public async Task EventSentTwiceIsRefused()
    {
        await using var setup = await Setup.StartAsync();
        // An event built in memory and sent straight through `ArchiveSimulationClient`, bypassing
        // the host and its task.
        var hydraulicEvent = new OfflineSimulationHydraulicEvent { Id = Guid.NewGuid(), StartDate = DateTime.UtcNow.AddHours(-1), EndDate = DateTime.UtcNow, ReferenceValues = [] };
        var client = new ArchiveSimulationClient();
        var url = setup.ServiceClient.BaseAddress + "hydraulic-events-archives";

        // `ArchiveHydraulicEvents` returns one result per event sent; the first send succeeds.
        Assert.True(Assert.Single(client.ArchiveHydraulicEvents(url, "test-key", [hydraulicEvent])).Success);
        // The same event sent again gets a failed result that carries its id and a message naming
        // the earlier simulation.
        var again = Assert.Single(client.ArchiveHydraulicEvents(url, "test-key", [hydraulicEvent]));

        Assert.False(again.Success);
        Assert.Equal(hydraulicEvent.Id, again.Id);
        Assert.StartsWith("The hydraulic event is already archived as simulation", again.ErrorMessage);
    }

    [Fact]
    public async Task ArchiveSendsOnlyTheEventsOfTheRangeAndNothingWithoutEvents()
    {
        await using var setup = await Setup.StartAsync();
        // Before any detection there are no events in the range, so nothing is sent and no reply
        // is logged.
        await setup.Host.RunTaskAsync("ArchiveHydraulicEventTask", new { startDate = Range, endDate = "2026-06-02T00:00:00Z" });
        Assert.Empty(setup.Answers);

        await setup.Host.DetectAsync();
        // The list comes newest first, so index 2 is the earliest group, North 01:00-05:00.
        var first = (string)(await setup.Host.GetEventsAsync())[2]["id"];
        // Ending the range at 06:00 leaves out the groups that start at 07:00 and 09:00, so only
        // that one event is sent.
        await setup.Host.RunTaskAsync("ArchiveHydraulicEventTask", new { startDate = Range, endDate = "2026-06-01T06:00:00Z" });

        Assert.Equal([$"Information: Simulation app response : Archiving of the hydraulic event '{first}' starts"], setup.Answers);
    }
}
