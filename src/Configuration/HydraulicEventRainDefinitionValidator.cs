/*
 * Adds an error when the configuration's entity store has no rain definition; with two or more,
 * SingleOrDefault throws instead of adding an error.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.HydraulicEvent.Entities;

namespace FendaVia.Influx.HydraulicEvent.Configuration;

public class HydraulicEventRainDefinitionValidator : IConfigurationVersionValidator
{
    public void Validate(IConfigurationVersionValidationContext context)
    {
        if (context.EntityStore.OfType<HydraulicEventRainDefinition>().SingleOrDefault() == null)
        {
            context.AddError(HydraulicEventResources.RainDefinitionNotFound);
        }
    }
}
