/*
 * Starts the host with the hydraulic event module on a copy of data.json that the test may edit,
 * and gives tests HTTP helpers and the list of log lines. `StartAsync` writes the edited data to a
 * temporary file, builds the app with that file's path, and deletes the file again once `Build`
 * returns. `App` and `Client` stay null when `Build` returns null, which happens when validation
 * errors refuse the configuration. The host is also its own logger provider: every logger it hands
 * out writes "Level: message" into the one shared `Logs` queue, which tests then search.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FendaVia.Influx.HydraulicEvent;
using Lordetro.Em2s.Application.Web.API;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HydraulicEvent.Tests;

/// <summary>Starts the stand-in host with the module as example/ does, on example/data.json changed by the test.</summary>
internal sealed class TestHost : IAsyncDisposable, ILoggerProvider
{
    /// <summary>
    /// Entity ids of the areas in the data; the root, the default for `GetEventsAsync`, lists the
    /// events of both areas.
    /// </summary>
    public const string Root = "a0000000-0000-0000-0000-000000000001";
    public const string North = "a0000000-0000-0000-0000-000000000002";
    public const string South = "a0000000-0000-0000-0000-000000000003";

    /// <summary>
    /// A concurrent queue, because requests and background work can log from several threads at
    /// once.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    public WebApplication App { get; private set; }

    public HttpClient Client { get; private set; }

    public static async Task<TestHost> StartAsync(Action<JsonNode> editData = null, Dictionary<string, string> settings = null)
    {
        var data = JsonNode.Parse(File.ReadAllText("data.json"));
        editData?.Invoke(data);
        // `Build` gets the file's path as an argument; the file is deleted as soon as `Build`
        // returns.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, data.ToJsonString());
        var host = new TestHost();
        // Port 0 makes the host take a free port, read back from `Urls`.
        host.App = InfluxHost.Build(new HydraulicEventModule(), [path, "--urls", "http://127.0.0.1:0"], builder =>
        {
            builder.Logging.AddProvider(host);
            // The in-memory settings are added after the defaults, so they override values such as
            // "Simulation:ApiKey".
            builder.Configuration.AddInMemoryCollection(settings ?? []);
        });
        File.Delete(path);
        if (host.App != null)
        {
            await host.App.StartAsync();
            host.Client = new HttpClient { BaseAddress = new Uri(host.App.Urls.First()) };
        }
        return host;
    }

    /// <summary>Runs a task through the task screen API and answers whether it faulted and with what message.</summary>
    public async Task<JsonNode> RunTaskAsync(string task, object options = null)
    {
        // Without options the request has no body, which lets the task fall back to its own
        // default dates.
        var response = await Client.PostAsync($"api/tasks/{task}/run", options == null ? null : JsonContent.Create(options));
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The defaults cover the day that the data holds.
    /// </summary>
    public Task<JsonNode> DetectAsync(string start = "2026-06-01T00:00:00Z", string end = "2026-06-02T00:00:00Z")
        => RunTaskAsync("DetectionTask", new { startDate = start, endDate = end });

    public async Task<JsonArray> GetEventsAsync(string entityId = Root, string start = "2026-06-01T00:00:00Z", string end = "2026-06-02T00:00:00Z")
    {
        var response = await Client.PostAsJsonAsync("api/hydraulicEvents/getAllEvents", new { startTime = start, endTime = end, entityId });
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync()).AsArray();
    }

    public async ValueTask DisposeAsync()
    {
        // `App` is null when start-up was refused, and then there is nothing to stop.
        if (App != null)
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }

    /// <summary>
    /// Each category gets a new collector, but all of them write to the same queue.
    /// </summary>
    ILogger ILoggerProvider.CreateLogger(string categoryName) => new Collector(Logs);

    void IDisposable.Dispose() { }

    private sealed class Collector(ConcurrentQueue<string> logs) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => logs.Enqueue($"{logLevel}: {formatter(state, exception)}");
    }
}
