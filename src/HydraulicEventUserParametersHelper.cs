using Lordetro.Em2s.Application.Web.API.Settings;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   Helper methods to manipulate user parameters.
/// </summary>
public class HydraulicEventUserParametersHelper
{
    private readonly IClientTimeZoneService clientTimeZoneService;
    private readonly IApplicationSettingsService applicationSettingsService;

    /// <summary>
    ///  Initializes a new instance of the <see cref="HydraulicEventUserParametersHelper"/> class.
    /// </summary>
    /// <param name="clientTimeZoneService">Client time zone service.</param>
    /// <param name="applicationSettingsService">Application settings service.</param>
    public HydraulicEventUserParametersHelper(IClientTimeZoneService clientTimeZoneService, IApplicationSettingsService applicationSettingsService)
    {
        this.clientTimeZoneService = clientTimeZoneService;
        this.applicationSettingsService = applicationSettingsService;
    }

    /// <summary>
    ///   Gets the client start time at midnight.
    /// </summary>
    /// <param name="now">Now.</param>
    /// <returns>The client start time at midnight.</returns>
    public DateTime GetClientStartOfTheDay(DateTime now)
    {
        var timeZone = applicationSettingsService.GetTimeZone().IanaTimeZone;
        var tz = clientTimeZoneService.GetWindowsTimeZoneInfoOrLocal(timeZone);
        // First the instant is moved into the client zone and truncated to the local date. That
        // local midnight is then mapped back to UTC. For example, 2:30 UTC in a UTC+2 zone is 4:30
        // local, so local midnight is 00:00, which is 22:00 UTC on the previous day.
        return TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTime(now, tz).Date, tz);
    }
}
