// Stand-in of the simulation service that archives hydraulic events (not the real service). It keeps
// the archived events in memory, gives each a new simulation id, and confirms each archive to the
// platform. Its port, key and the platform's address are in simulationservice.json.
using System.Collections.Concurrent;
using System.Text.Json;

namespace SimulationService;

public static class SimulationServiceApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "simulationservice.json"), optional: true).AddCommandLine(args);
        builder.Services.AddHttpClient();
        var app = builder.Build();
        var archives = new ConcurrentDictionary<int, JsonElement>();
        var simulationIds = new ConcurrentDictionary<Guid, int>();
        var lastSimulationId = 1000;

        app.MapPost("/hydraulic-events-archives", (HttpContext http, JsonElement[] hydraulicEvents, IHttpClientFactory clients, ILogger<WebApplication> logger) =>
        {
            var apiKey = app.Configuration["ApiKey"];
            if (string.IsNullOrEmpty(apiKey) || http.Request.Headers["X-Api-Key"] != apiKey)
            {
                return Results.Unauthorized();
            }

            var stored = new List<(Guid Id, int SimulationId)>();
            var answers = new List<object>();
            foreach (var hydraulicEvent in hydraulicEvents)
            {
                var id = hydraulicEvent.GetProperty("Id").GetGuid();
                if (simulationIds.TryGetValue(id, out var existing))
                {
                    answers.Add(new { id, success = false, errorMessage = $"The hydraulic event is already archived as simulation {existing}" });
                    continue;
                }
                var simulationId = Interlocked.Increment(ref lastSimulationId);
                simulationIds[id] = simulationId;
                archives[simulationId] = hydraulicEvent.Clone();
                stored.Add((id, simulationId));
                answers.Add(new { id, success = true, errorMessage = (string)null });
            }

            // Each stored event is confirmed to the platform once the answer is sent.
            http.Response.OnCompleted(async () =>
            {
                var client = clients.CreateClient();
                foreach (var (id, simulationId) in stored)
                {
                    var response = await client.PostAsJsonAsync(new Uri(new Uri(app.Configuration["PlatformUrl"]), $"api/external/hydraulicEvents/{id}"), new { simulationId });
                    logger.LogInformation("Archive of hydraulic event {Id} as simulation {SimulationId} confirmed to the platform: {Status}", id, simulationId, (int)response.StatusCode);
                }
            });
            return Results.Ok(answers);
        });

        app.MapGet("/hydraulic-events-archives/{simulationId:int}", (int simulationId)
            => archives.TryGetValue(simulationId, out var hydraulicEvent) ? Results.Ok(hydraulicEvent) : Results.NotFound());
        return app;
    }
}
