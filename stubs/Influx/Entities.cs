// Stand-in of the drainage platform that loads the module (not the real platform): areas, attached
// properties, the rain classification, conditions, the hydraulic event definition bases and task settings.
using System.Globalization;
using System.Text.Json.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx
{
    public abstract class InfluxEntity : EntityBase
    {
    }

    public interface IArea
    {
        Guid Id { get; }

        T GetAttachedProperty<T>() where T : class;

        ScalarTimeSeries GetAttachedScalarTimeSeries(string tag);
    }

    public class RainArea : Entities.Area
    {
    }

    public abstract class InfluxAttachedProperty<T> where T : IArea
    {
    }

    public abstract class InfluxEntityTask : InfluxEntity
    {
    }

    public class InfluxSchedulerConfiguration
    {
        public bool Enable { get; set; }

        public PeriodSpan Period { get; set; }
    }

    public enum PeriodSpanUnit
    {
        Hours,
        Day
    }

    public class PeriodSpan(int value, PeriodSpanUnit unit)
    {
        public int Value { get; } = value;

        public PeriodSpanUnit Unit { get; } = unit;

        public TimeSpan TimeSpan => Unit == PeriodSpanUnit.Day ? TimeSpan.FromDays(Value) : TimeSpan.FromHours(Value);
    }

    public static class WebServiceValidationHelper
    {
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}

namespace FendaVia.Influx.Entities
{
    public class Area : InfluxEntity, IArea
    {
        private readonly Dictionary<Type, object> attachedProperties = [];

        public T GetAttachedProperty<T>() where T : class => attachedProperties.GetValueOrDefault(typeof(T)) as T;

        public void SetAttachedProperty(object property) => attachedProperties[property.GetType()] = property;

        public ScalarTimeSeries GetAttachedScalarTimeSeries(string tag)
            => ServiceProvider.GetService(typeof(IExecutionEntityStore)) is IExecutionEntityStore store
                ? store.GetEntities<ScalarTimeSeries>().SingleOrDefault(s => s.Parent == this && s.Tag == tag)
                : null;
    }

    public class RainSetting : InfluxAttachedProperty<RainArea>
    {
        public RainClassification Classification { get; set; }
    }

    public class RainClassification : InfluxEntity
    {
        public ReturnPeriodClassification ReturnPeriod { get; set; }
    }

    public class ReturnPeriodClassification
    {
        /// <summary>The return periods, shortest first.</summary>
        public List<ReturnPeriodInput> Inputs { get; set; } = [];
    }

    public class ReturnPeriodInput
    {
        public string Label { get; set; }
    }

    [JsonPolymorphic]
    [JsonDerivedType(typeof(ConfigurationConditionGreater), "Greater")]
    public abstract class ConfigurationCondition
    {
        public abstract bool IsConditionVerified(double value);
    }

    public class ConfigurationConditionGreater : ConfigurationCondition
    {
        public double Threshold { get; set; }

        public override bool IsConditionVerified(double value) => value > Threshold;
    }
}

namespace FendaVia.Influx.Entities.HydraulicEvent
{
    public abstract class HydraulicEventDefinitionBase : InfluxEntity
    {
        [ConfigurationPersistable]
        public bool Enabled { get; set; }

        [ConfigurationPersistable]
        public Quantity Quantity { get; set; }

        public abstract bool IsAttachedToArea { get; }

        public abstract IDictionary<string, ClientFormattedDoubleValue> GetFormattedValues(IList<HydraulicEventValue> values, bool formatForOffline = false);

        /// <summary>The value keys of the definition, with their headers.</summary>
        public abstract IDictionary<string, string> GetValueDefinitions();

        /// <summary>Formats in the quantity's display unit, in the invariant culture offline, and in the user's culture otherwise.</summary>
        protected FormattedDataSample GetFormattedDataSample(DataSample<double> dataSample, bool formatForOffline)
        {
            var text = (dataSample.Value * (Quantity?.DisplayConfiguration?.DisplayUnit?.Factor ?? 1)).ToString("0.###", formatForOffline ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
            return new FormattedDataSample(dataSample.Value, text, text);
        }
    }

    /// <summary>A definition that detects events from a trigger series and values them from a reference series.</summary>
    public abstract class HydraulicEventDefinition : HydraulicEventDefinitionBase
    {
        [ConfigurationPersistable]
        public System.Collections.ObjectModel.Collection<ConfigurationCondition> Conditions { get; set; } = [];

        [ConfigurationPersistable]
        public TimeSpan DetectionDuration { get; set; }

        [ConfigurationPersistable]
        public TimeSpan ClosingDuration { get; set; }

        [ConfigurationPersistable]
        public AggregationFunction AggregationMethod { get; set; }

        [ConfigurationPersistable]
        public string SingleValueName { get; set; }

        [ConfigurationPersistable]
        public virtual string SingleValueIdentifier { get; set; }

        public abstract ScalarTimeSeries GetReferenceTimeSeries(Guid areaId);

        public abstract HydraulicEventTriggerAndReferenceTimeSeries GetAreaSourceAndReferenceTimeSeries(IHierarchyService hierarchyService, Guid areaId);

        public HydraulicEventValue BuildValueWithIdentifier(double value) => new(Id, value, SingleValueIdentifier);

        public override IDictionary<string, string> GetValueDefinitions() => new Dictionary<string, string> { { SingleValueIdentifier, SingleValueName } };

        public override IDictionary<string, ClientFormattedDoubleValue> GetFormattedValues(IList<HydraulicEventValue> values, bool formatForOffline = false)
        {
            var value = values.SingleOrDefault(v => v.ValueIdentifier == SingleValueIdentifier);
            return new Dictionary<string, ClientFormattedDoubleValue>
            {
                { SingleValueIdentifier, value == null ? null : new ClientFormattedDoubleValue(GetFormattedDataSample(value.ReferenceValue.ToRawDataSample(), formatForOffline)) }
            };
        }
    }

    public abstract class PredefinedHydraulicEventDefinition : HydraulicEventDefinition
    {
        [ConfigurationPersistable]
        public int Order { get; set; }
    }

    public class HydraulicEventTriggerAndReferenceTimeSeries
    {
        public ScalarTimeSeries TriggerTimeSeries { get; set; }

        public ScalarTimeSeries ReferenceTimeSeries { get; set; }

        public Guid AreaId { get; set; }
    }
}

namespace FendaVia.Influx.TimeSeries
{
    public static class InfluxDataSampleHelper
    {
        /// <summary>Max: the largest value; Curve: the time integral (trapezoids, value × seconds); null without samples.</summary>
        public static double? AggregateDataSamples(AggregationFunction function, IEnumerable<DataSample<double>> dataSamples)
        {
            var samples = dataSamples.OrderBy(s => s.Time).ToList();
            if (samples.Count == 0)
            {
                return null;
            }

            return function switch
            {
                AggregationFunction.Max => samples.Max(s => s.Value),
                AggregationFunction.Curve => samples.Zip(samples.Skip(1), (a, b) => (a.Value + b.Value) / 2 * (b.Time - a.Time).TotalSeconds).Sum(),
                _ => throw new NotSupportedException($"Aggregation {function} is not supported")
            };
        }
    }
}
