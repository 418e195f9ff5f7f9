// Stand-in of the drainage platform that loads the module (not the real platform): entities, validation
// helpers, quantities, time series samples and the small extensions that the module calls.
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s
{
    public abstract class EntityBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Mnemonic { get; set; }

        public EntityBase Parent { get; set; }

        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Joins the names from the root of the hierarchy down to this entity.</summary>
        public string GetFullName() => Parent == null ? Name : $"{Parent.GetFullName()}/{Name}";

        protected virtual void OnSave(IEntitySavingContext context) { }

        protected virtual void OnValidate(IObjectValidationContext context) { }

        protected virtual void OnValidate(IConfigurationVersionObjectValidationContext context) { }

        protected virtual void OnInitializeSimulation(SimulationInitializationContext context) { }

        internal void Save(IEntitySavingContext context) => OnSave(context);

        internal void Validate<TContext>(TContext context) where TContext : IObjectValidationContext, IConfigurationVersionObjectValidationContext
        {
            OnValidate((IObjectValidationContext)context);
            OnValidate((IConfigurationVersionObjectValidationContext)context);
        }

        internal void InitializeSimulation(SimulationInitializationContext context) => OnInitializeSimulation(context);
    }

    public class SimulationInitializationContext
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class LocalizableDisplayNameAttribute : Attribute
    {
        public LocalizableDisplayNameAttribute(Type resourceType, string resourceName)
        {
        }
    }

    public class ReadOnlyEntitySet(IEnumerable<EntityBase> entities) : IEnumerable<EntityBase>
    {
        public IEnumerator<EntityBase> GetEnumerator() => entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum AggregationFunction
    {
        None,
        Max,
        Curve
    }

    public class Quantity
    {
        public string Name { get; set; }

        public QuantityDisplayConfiguration DisplayConfiguration { get; set; }
    }

    public class QuantityDisplayConfiguration
    {
        public Unit DisplayUnit { get; set; }
    }

    public class Unit
    {
        public string Symbol { get; set; }

        /// <summary>What a stored value is multiplied by to show it in this unit: 100 shows a fraction of 0.9 as 90 %.</summary>
        public double Factor { get; set; } = 1;
    }

    /// <summary>Checks that throw on a broken rule.</summary>
    public static class ValidationHelper
    {
        public static void IsNotNull<T>(this T value, string name = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        public static void AllItemsAreNotNull<T>(this IEnumerable<T> values, string name = null)
        {
            if (values.Any(v => v is null))
            {
                throw new ArgumentException("The collection holds a null item", name ?? "values");
            }
        }

        public static void IsUtcDateTime(this DateTime value, string name = null)
        {
            if (value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException($"The date {value:o} must be a UTC date", name ?? "value");
            }
        }

        public static void IsGreaterThan<T>(this T value, T other, string name = null) where T : IComparable<T>
        {
            if (value.CompareTo(other) <= 0)
            {
                throw new ArgumentOutOfRangeException(name ?? "value", value, $"The value must be greater than {other}");
            }
        }

        public static void IsGreaterOrEqualThan<T>(this T value, T other, string name = null) where T : IComparable<T>
        {
            if (value.CompareTo(other) < 0)
            {
                throw new ArgumentOutOfRangeException(name ?? "value", value, $"The value must be greater than or equal to {other}");
            }
        }
    }

    public static class DateTimeHelper
    {
        public static DateTime UtcNowInSeconds => DateTime.UtcNow.TruncateMillisecond();
    }

    public static class Em2sExtensions
    {
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> items) => items.ToList().AsReadOnly();

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        public static IEnumerable<TResult> SelectNonNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) where TResult : class
            => items.Select(selector).Where(r => r != null);

        /// <summary>The index of the first item that matches, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        public static DateTime TruncateMillisecond(this DateTime date) => new(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond, date.Kind);

        public static string ToUIString(this TimeSpan duration) => duration.ToString("c", CultureInfo.InvariantCulture);

        public static string ToCamelCase(this string name) => JsonNamingPolicy.CamelCase.ConvertName(name);

        public static DataSample<double> ToRawDataSample(this double value) => new() { Value = value };

        /// <summary>Creates a trace source of that name that writes to the console.</summary>
        public static TraceSource Create(this string name)
        {
            var source = new TraceSource(name, SourceLevels.Information);
            source.Listeners.Add(new ConsoleTraceListener());
            return source;
        }

        public static void TraceWarning(this TraceSource source, string format, params object[] args) => source.TraceEvent(TraceEventType.Warning, 0, format, args);

        public static void TraceError(this TraceSource source, string format, params object[] args) => source.TraceEvent(TraceEventType.Error, 0, format, args);
    }
}

namespace FendaVia.Em2s.TimeSeries
{
    public class DataSample<T>
    {
        public DateTime Time { get; set; }

        public T Value { get; set; }

        /// <summary>A sample whose value is missing in the data.</summary>
        public bool IsMissing { get; set; }

        public bool IsValid { get; set; } = true;

        public DataSample<T> AtDate(DateTime time)
        {
            Time = time;
            return this;
        }
    }

    public static class DataSampleExtensions
    {
        public static bool IsNotMissing<T>(this DataSample<T> sample) => !sample.IsMissing;
    }

    /// <summary>A series attached to an area (its parent) under a tag.</summary>
    public class ScalarTimeSeries : EntityBase
    {
        public string Tag { get; set; }

        public List<DataSample<double>> Samples { get; set; } = [];

        public IEnumerable<DataSample<double>> GetDataSamples(DateTime startDate, DateTime endDate)
            => Samples.Where(s => s.Time >= startDate && s.Time <= endDate).OrderBy(s => s.Time);
    }
}
