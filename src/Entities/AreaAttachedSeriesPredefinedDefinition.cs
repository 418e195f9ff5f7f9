/*
 * A predefined event definition that reads its trigger and reference time series from series
 * attached to an area under two configured tags. Both lookups find the area in the execution
 * entity store by id. GetReferenceTimeSeries throws when the area is missing.
 * GetAreaSourceAndReferenceTimeSeries instead returns null when the area or either series is
 * missing. Validation accepts only a definition with exactly one condition, and that condition
 * must be a greater-than condition.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Influx.HydraulicEvent.Entities;

/// <summary>
/// Represents an hydraulic event predefined definition attached to each target.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/hydraulicevents/1.0.0", Name = "AreaAttachedSeriesPredefinedDefinition")]
[LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.AreaPredefinedEventDefinition))]
public class AreaAttachedSeriesPredefinedDefinition : PredefinedHydraulicEventDefinition
{
    /// <summary>
    ///   Gets or sets the trigger time series tag.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.TriggerAttachedTimeSeriesTag))]
    [Required]
    public string TriggerAttachedTimeSeriesTag { get; set; }

    /// <summary>
    ///   Gets or sets the reference time series tag.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.ReferenceAttachedTimeSeriesTag))]
    [Required]
    public string ReferenceAttachedTimeSeriesTag { get; set; }

    /// <inheritdoc />
    public override bool IsAttachedToArea => true;


    /// <inheritdoc />
    public override ScalarTimeSeries GetReferenceTimeSeries(Guid areaId)
    {
        // The area is looked up fresh from the execution entity store on every call, not cached on
        // the definition.
        var entityStore = ServiceProvider.GetService<IExecutionEntityStore>();
        // SingleOrDefault throws if more than one area carries this id, and it gives null when
        // none does.
        var area = entityStore.Entities.OfType<IArea>().SingleOrDefault(a => a.Id == areaId);
        if (area == null)
        {
            // A missing area is an error here, whereas the combined trigger-and-reference lookup
            // returns null in the same case.
            throw new InvalidOperationException($"Area '{areaId}' not found");
        }

        // Only the reference tag is used; the trigger tag plays no part in this method.
        return area.GetAttachedScalarTimeSeries(ReferenceAttachedTimeSeriesTag);
    }


    /// <inheritdoc />
    public override HydraulicEventTriggerAndReferenceTimeSeries GetAreaSourceAndReferenceTimeSeries(IHierarchyService hierarchyService, Guid areaId)
    {
        var entityStore = ServiceProvider.GetService<IExecutionEntityStore>();
        var area = entityStore.Entities.OfType<IArea>().SingleOrDefault(e => e.Id == areaId);
        if (area == null)
        {
            return null;
        }

        // Both tags are resolved against the same area, so the trigger and reference series always
        // belong to one area.
        var triggerTimeSeries = area.GetAttachedScalarTimeSeries(TriggerAttachedTimeSeriesTag);
        var referenceTimeSeries = area.GetAttachedScalarTimeSeries(ReferenceAttachedTimeSeriesTag);
        // Both series are required, so if either tag has no attached series, the area yields null
        // rather than a half-filled result.
        if (triggerTimeSeries == null || referenceTimeSeries == null)
        {
            return null;
        }

        // AreaId is copied from the found area, whose id equals the requested areaId.
        return new HydraulicEventTriggerAndReferenceTimeSeries
        {
            TriggerTimeSeries = triggerTimeSeries,
            ReferenceTimeSeries = referenceTimeSeries,
            AreaId = area.Id
        };
    }

    /// <inheritdoc />
    protected override void OnValidate(IObjectValidationContext context)
    {
        // Base validation runs first, so its errors are kept alongside the condition check below.
        base.OnValidate(context);
        // The error is raised for zero conditions, for two or more, or for a single condition of
        // any other type; the message includes the definition's Name.
        if (Conditions.Count != 1 || Conditions[0] is not ConfigurationConditionGreater)
        {
            context.AddError(string.Format(HydraulicEventResources.ConditionGreaterRequired, Name));
        }
    }
}
