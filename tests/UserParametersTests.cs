/*
 * Checks that the client's start of the day is the most recent local midnight, returned in UTC. In
 * summer Paris is UTC+2, so 02:30 UTC is 04:30 local and midnight falls at 22:00 UTC the day
 * before. In winter Paris is UTC+1, so 23:30 UTC is 00:30 local the next day and midnight falls at
 * 23:00 UTC the same day.
 */
using FendaVia.Influx.HydraulicEvent;
using Lordetro.Em2s.Application.Web.API.Settings;
using Microsoft.Extensions.Configuration;

namespace HydraulicEvent.Tests;

public class UserParametersTests
{
    [Theory]
    [InlineData("2026-07-01T02:30:00Z", "2026-06-30T22:00:00Z")]
    [InlineData("2026-01-15T23:30:00Z", "2026-01-15T23:00:00Z")]
    public void ClientStartOfTheDayIsTheLastClientMidnightInUtc(string now, string expected)
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["TimeZone"] = "Europe/Paris" }).Build();
        var helper = new HydraulicEventUserParametersHelper(new ClientTimeZoneService(), new ApplicationSettingsService(settings));

        var start = helper.GetClientStartOfTheDay(DateTime.Parse(now).ToUniversalTime());

        Assert.Equal(DateTime.Parse(expected).ToUniversalTime(), start);
        // The result must be marked as UTC, not just hold the right clock time.
        Assert.Equal(DateTimeKind.Utc, start.Kind);
    }
}
