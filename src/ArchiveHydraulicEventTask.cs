/*
 * A scheduled task, enabled to run once a day by default, that sends hydraulic events to a
 * simulation service for archiving. A run checks the task's Url and the "Simulation" configuration
 * section, takes an optional date window from the run parameters, and asks the hydraulic event
 * manager for matching events. Each event becomes an OfflineSimulationHydraulicEvent through the
 * builder, and all of them are posted in one call to the archive client. Each returned response is
 * logged as a success or an error.
 */
namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
/// Task to archive hydraulic events
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/hydraulicevents/1.0.0")]
[LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.ArchiveHydraulicEventTaskName))]
public class ArchiveHydraulicEventTask : InfluxEntityTask, ITaskWithUserOptions
{
    /// <summary>
    /// Creates an instance of the task
    /// </summary>
    public ArchiveHydraulicEventTask()
    {
        InfluxScheduler = new InfluxSchedulerConfiguration()
        {
            Enable = true,
            Period = new PeriodSpan(1, PeriodSpanUnit.Day)
        };
    }
    /// <summary>
    /// Gets or sets the url where to archive hydraulic events
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.SimulationUrl))]
    public string Url { get; set; }

    /// <summary>
    /// Gets or sets the influx scheduler configuration.
    /// </summary>
    [ConfigurationPersistable]
    [DataMember]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.Scheduler))]
    [Required]
    public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

    /// <inheritdoc/>
    [ExcludeFromCodeCoverage]
    public void Execute(IInfluxTaskExecutionContext context)
    {
        context.IsNotNull();
        // The archiving work itself lives in ExecuteTask and is passed to this helper as a
        // callback rather than run directly.
        TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(
            this,
           context,
           _ => ExecuteTask(context));
    }

    /// <inheritdoc/>
    public void ExecuteTask(IInfluxTaskExecutionContext context)
    {
        context.IsNotNull();
        // This is checked before any service is resolved, so a missing Url fails the run, whereas
        // OnValidate only warns about it.
        if (string.IsNullOrWhiteSpace(Url))
        {
            throw new InvalidOperationException("the simulation url is not defined");
        }

        var logger = context.ServiceProvider.GetService<ILogger<ArchiveHydraulicEventTask>>();
        var hydraulicEventManager = context.ServiceProvider.GetService<IHydraulicEventManager>();
        var archiveSimulationClient = context.ServiceProvider.GetService<IArchiveSimulationClient>();
        var simulationSettings = context.ServiceProvider.GetService<IConfiguration>().GetSection("Simulation").Get<SimulationSettings>();
        // Both ApiKey and BaseUrl are required, because the key is sent with the request and
        // BaseUrl is the base that Url is resolved against below.
        if (simulationSettings == null
             || string.IsNullOrEmpty(simulationSettings.ApiKey)
             || string.IsNullOrEmpty(simulationSettings.BaseUrl))
        {
            throw new InvalidOperationException("Simulation settings in appsettings are not correctly configured");
        }

        // Both dates stay null unless the run was started with HydraulicEventRunUserParameters,
        // and nulls are passed unchanged to the event query.
        var (startDate, endDate) = GetDates(context);

        if (startDate != null && endDate != null)
        {
            logger.LogInformation("Start archiving between {StartDate}({StartDateKind}) and {EndDate}({EndDateKind})", startDate, startDate.Value.Kind, endDate, endDate.Value.Kind);
        }

        var hydraulicEvents = hydraulicEventManager.GetHydraulicEventsToArchive(startDate, endDate);
        // When there are no events, no request is sent and no responses are logged.
        if (!hydraulicEvents.Any())
        {
            return;
        }

        var archiveUri = new Uri(new Uri(simulationSettings.BaseUrl), Url);
        var hydraulicEventMessages = new List<OfflineSimulationHydraulicEvent>();
        foreach (var hydraulicEvent in hydraulicEvents)
        {
            // The builder reads EndDate.Value, so an event with no end date cannot be converted,
            // and the run stops before anything is sent.
            hydraulicEventMessages.Add(OfflineSimulationHydraulicEventBuilder.CreateOfflineSimulationHydraulicEvent(hydraulicEvent, context.EntityStore));
        }

        // All events go out in a single request, and the returned list is logged entry by entry
        // without being matched back to the events that were sent.
        var responses = archiveSimulationClient.ArchiveHydraulicEvents(archiveUri.AbsoluteUri, simulationSettings.ApiKey, hydraulicEventMessages);
        LogResponse(logger, responses);
    }

    /// <inheritdoc/>
    public TaskUserParameters GetUserRunDefaultOptions()
    {
        var clientTimeZoneService = ServiceProvider.GetService<IClientTimeZoneService>();
        var appSettingsService = ServiceProvider.GetService<IApplicationSettingsService>();
        var userParameterHelper = new HydraulicEventUserParametersHelper(clientTimeZoneService, appSettingsService);

        // For a manual run, the default window runs from the start of the current day in the
        // client's time zone up to the present.
        return new HydraulicEventRunUserParameters
        {
            StartDate = userParameterHelper.GetClientStartOfTheDay(DateTime.UtcNow),
            EndDate = DateTimeHelper.UtcNowInSeconds
        };
    }

    /// <inheritdoc/>
    protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
    {
        base.OnValidate(context);
        // This is only a warning, so a configuration without a Url is accepted and fails later,
        // when ExecuteTask runs.
        if (string.IsNullOrWhiteSpace(Url))
        {
            context.AddWarning(HydraulicEventResources.SimulationUrlNotSet);
        }
    }
    private (DateTime?, DateTime?) GetDates(IInfluxTaskExecutionContext context)
    {
        DateTime? startDate = null;
        DateTime? endDate = null;

        // Any other parameter type, or no parameters at all, leaves the window open at both ends.
        if (context.Parameters is HydraulicEventRunUserParameters runUserParameter)
        {
            startDate = runUserParameter.StartDate;
            endDate = runUserParameter.EndDate;
        }
        return (startDate, endDate);
    }
    private void LogResponse(ILogger<ArchiveHydraulicEventTask> logger, List<ArchiveHydraulicEventResponse> responses)
    {
        foreach (var response in responses)
        {
            if (response.Success)
            {
                logger.LogInformation($"Simulation app response : Archiving of the hydraulic event '{response.Id}' starts");
            }
            else
            {
                logger.LogError(
                    $"Simulation app response : Archiving of the hydraulic event '{response.Id}' encountered an error : {response.ErrorMessage} ");
            }
        }
    }
}
