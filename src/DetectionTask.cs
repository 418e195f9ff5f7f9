/*
 * Runs hydraulic event detection over a time window and passes the resulting changes to the
 * hydraulic event manager. The constructor turns the scheduler on with a one-hour period by
 * default. Execute wraps ExecuteTask in TaskExecutionHelper. ExecuteTask gets the detection
 * engine, logger and manager from the context's services. By default it looks back one scheduler
 * period from the context's current time, unless user run parameters supply both bounds.
 * GetUserRunDefaultOptions builds those parameters as one period that ends at the client's local
 * midnight, expressed in UTC.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using Lordetro.Em2s.Application.Web.API.Settings;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   The detection task.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/hydraulicevents/1.0.0", Name = "DetectionTask")]
[LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.DetectionTask))]
[ExcludeFromCodeCoverage]
public class DetectionTask : InfluxEntityTask, ITaskWithUserOptions
{
    /// <summary>
    ///  Initializes a new instance of the <see cref="DetectionTask" /> class.
    /// </summary>
    public DetectionTask()
    {
        // The default window reaches back one period from the current time, so with this one-hour
        // period a run at 10:00 examines 09:00 to 10:00.
        InfluxScheduler = new InfluxSchedulerConfiguration
        {
            Enable = true,
            Period = new PeriodSpan(1, PeriodSpanUnit.Hours)
        };
    }

    /// <summary>
    ///  Gets or sets a value indicating whether to use the influx scheduler system.
    /// </summary>
    [ConfigurationPersistable]
    [DataMember]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.Scheduler))]
    [Required]
    public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

    /// <summary>
    ///  Gets or sets the prolongation limit.
    /// </summary>
    [ConfigurationPersistable]
    [DataMember]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.ProlongationLimit))]
    [Required]
    public TimeSpan ProlongationLimit { get; set; }

    /// <summary>
    ///  Executes the task.
    /// </summary>
    /// <param name="context">Execution context.</param>
    [ExcludeFromCodeCoverage]
    public void Execute(IInfluxTaskExecutionContext context)
    {
        ValidationHelper.IsNotNull(context);
        // The helper's callback argument is ignored, and the outer context is what gets passed on
        // to ExecuteTask.
        TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(this, context, _ =>
        {
            ExecuteTask(context);
        });
    }

    /// <summary>
    ///   Executes the task.
    /// </summary>
    /// <param name="context">Execution context.</param>
    public void ExecuteTask(IInfluxTaskExecutionContext context)
    {
        ValidationHelper.IsNotNull(context);
        var detectionEngine = context.ServiceProvider.GetService<IDetectionEngine>();
        var logger = context.ServiceProvider.GetService<ILogger<DetectionTask>>();
        var hydraulicEventManager = context.ServiceProvider.GetService<IHydraulicEventManager>();
        // The default window is one scheduler period ending at the context's current time; for
        // example, CurrentTime 10:00 with a 1-hour period gives 09:00 to 10:00.
        var startComputationDate = context.CurrentTime.Add(-InfluxScheduler.Period.TimeSpan);
        var endComputationDate = context.CurrentTime;
        // When user parameters are present, both bounds come from them and the scheduler period
        // plays no part in the window.
        if (context.Parameters is HydraulicEventRunUserParameters userParameters)
        {
            startComputationDate = userParameters.StartDate;
            endComputationDate = userParameters.EndDate;
        }

        // The Kind is logged because these dates can come from the context or from user
        // parameters, and the two may differ in Kind.
        logger.LogInformation($"Start detection between {startComputationDate}({startComputationDate.Kind}) and {endComputationDate}({endComputationDate.Kind})");
        // The current time is passed separately from the window end, so the engine still sees the
        // real time when a user picks a past window.
        var computationChanges = detectionEngine.Compute(startComputationDate, endComputationDate, context.CurrentTime, ProlongationLimit);
        // Deletions and additions from the same computation go to the manager together in a single
        // call.
        hydraulicEventManager.SynchronizeHydraulicEvents(computationChanges.GetEventsToDelete(), computationChanges.EventsToAdd);
    }

    /// <inheritdoc />
    public TaskUserParameters GetUserRunDefaultOptions()
    {
        // There is no execution context here, so services come from the entity's own
        // ServiceProvider.
        var clientTimeZoneService = ServiceProvider.GetService<IClientTimeZoneService>();
        var applicationSettings = ServiceProvider.GetService<IApplicationSettingsService>();
        var helper = new HydraulicEventUserParametersHelper(clientTimeZoneService, applicationSettings);
        // The end is today's local midnight converted to UTC. For example, with a UTC+2 zone and
        // 10:00 UTC now, local midnight is 22:00 UTC of the previous day, so a one-hour period
        // gives 21:00 to 22:00.
        var endDate = helper.GetClientStartOfTheDay(DateTime.UtcNow);
        return new HydraulicEventRunUserParameters
        {
            StartDate = endDate.Add(-InfluxScheduler.Period.TimeSpan),
            EndDate = endDate
        };
    }
}
