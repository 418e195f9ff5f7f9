// Stand-in of the drainage platform that loads the module (not the real platform): task contracts, the
// scheduler that runs the registered tasks, and the task screen's web API (options and manual runs).
using System.Text.Json;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FendaVia.Influx.Execution.TasksManagement
{
    public abstract class TaskUserParameters
    {
    }

    public interface ITaskWithUserOptions : IInfluxTask
    {
        TaskUserParameters GetUserRunDefaultOptions();
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IInfluxTask
    {
        void Execute(IInfluxTaskExecutionContext context);
    }

    public interface IInfluxTaskExecutionContext
    {
        IServiceProvider ServiceProvider { get; }

        IExecutionEntityStore EntityStore { get; }

        DateTime CurrentTime { get; }

        TaskUserParameters Parameters { get; }
    }

    public class InfluxTaskExecutionContext(IServiceProvider serviceProvider, TaskConfiguration configuration, TaskUserParameters parameters) : IInfluxTaskExecutionContext
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;

        public IExecutionEntityStore EntityStore { get; } = serviceProvider.GetRequiredService<IExecutionEntityStore>();

        public DateTime CurrentTime { get; } = DateTime.UtcNow;

        public TaskUserParameters Parameters { get; } = parameters;

        public TaskConfiguration Configuration { get; } = configuration;

        public Exception Fault { get; set; }
    }

    public class TaskConfiguration(InfluxSchedulerConfiguration scheduler)
    {
        public InfluxSchedulerConfiguration Scheduler { get; } = scheduler;

        public bool DisplayTraceOfStartAndEnd { get; set; }
    }

    public static class TaskExecutionHelper
    {
        /// <summary>Runs the body, traces its start and end, and catches and records a fault.</summary>
        public static void ExecuteModelAndSaveExecutionAndFaultTimeSeries(IInfluxTask task, IInfluxTaskExecutionContext context, Action<IInfluxTaskExecutionContext> body)
        {
            var logger = context.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(task.GetType().FullName);
            var execution = context as InfluxTaskExecutionContext;
            var trace = execution?.Configuration?.DisplayTraceOfStartAndEnd ?? true;
            if (trace)
            {
                logger.LogInformation("Task {Task} started at {Time:o}", task.GetType().Name, context.CurrentTime);
            }
            try
            {
                body(context);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Task {Task} faulted: {Message}", task.GetType().Name, e.Message);
                if (execution != null)
                {
                    execution.Fault = e;
                }
            }
            if (trace)
            {
                logger.LogInformation("Task {Task} ended", task.GetType().Name);
            }
        }
    }

    public interface ITaskRegistrationService
    {
        void RegisterTask(string name, IInfluxTask task, TaskConfiguration configuration);
    }

    /// <summary>Keeps the registered tasks and runs each enabled one once per scheduler period.</summary>
    public class InfluxTaskScheduler(IServiceProvider serviceProvider, ILogger<InfluxTaskScheduler> logger) : BackgroundService, ITaskRegistrationService
    {
        private readonly List<(string Name, IInfluxTask Task, TaskConfiguration Configuration)> tasks = [];

        public void RegisterTask(string name, IInfluxTask task, TaskConfiguration configuration)
        {
            tasks.Add((name, task, configuration));
            logger.LogInformation("Task registered: {Name} ({Type}), enabled {Enable}, every {Period}",
                name, task.GetType().Name, configuration.Scheduler.Enable, configuration.Scheduler.Period.TimeSpan);
        }

        public (IInfluxTask Task, TaskConfiguration Configuration) Find(string taskClassName)
        {
            var registered = tasks.SingleOrDefault(t => t.Task.GetType().Name == taskClassName);
            return (registered.Task, registered.Configuration);
        }

        /// <summary>Runs the task now and gives the fault it recorded, if any.</summary>
        public Exception Run(IInfluxTask task, TaskConfiguration configuration, TaskUserParameters parameters)
        {
            var context = new InfluxTaskExecutionContext(serviceProvider, configuration, parameters);
            lock (task)
            {
                task.Execute(context);
            }
            return context.Fault;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
            => Task.WhenAll(tasks.Where(t => t.Configuration.Scheduler.Enable).Select(t => Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(t.Configuration.Scheduler.Period.TimeSpan);
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    Run(t.Task, t.Configuration, null);
                }
            }, stoppingToken)));
    }
}

namespace FendaVia.Influx.WebService.Api
{
    [Route("api/tasks/{taskClassName}")]
    public class TasksController(InfluxTaskScheduler scheduler) : ControllerBase
    {
        [HttpGet("options")]
        public ActionResult GetOptions(string taskClassName)
            => scheduler.Find(taskClassName).Task is ITaskWithUserOptions task ? Ok(task.GetUserRunDefaultOptions()) : NotFound();

        /// <summary>Runs the task with the posted options, or with none, and answers whether it faulted.</summary>
        [HttpPost("run")]
        public async Task<ActionResult> Run(string taskClassName)
        {
            var (task, configuration) = scheduler.Find(taskClassName);
            if (task == null)
            {
                return NotFound();
            }

            var body = await new StreamReader(Request.Body).ReadToEndAsync();
            var parameters = string.IsNullOrWhiteSpace(body) || task is not ITaskWithUserOptions withOptions
                ? null
                : (TaskUserParameters)JsonSerializer.Deserialize(body, withOptions.GetUserRunDefaultOptions().GetType(), JsonSerializerOptions.Web);
            var fault = scheduler.Run(task, configuration, parameters);
            return Ok(new { task = taskClassName, faulted = fault != null, message = fault?.Message });
        }
    }
}
