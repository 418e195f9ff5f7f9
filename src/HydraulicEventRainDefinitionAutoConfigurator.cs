/*
 * Ensures that the configuration version holds a rain definition. When none is found, it creates
 * an enabled one named from the resources, with the Precipitation quantity.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.HydraulicEvent.Entities;
using System.Linq;
using FendaVia.Influx.AutoConfigurators;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Creates unique rain definition if it does not exist yet.
    /// </summary>
    public class HydraulicEventRainDefinitionAutoConfigurator : IConfigurationVersionAutoConfigurator
    {
        /// <inheritdoc />
        public void Configure(IAutoConfigurationVersionContext context)
        {
            // SingleOrDefault returns null when no rain definition exists and throws when the
            // entities already hold more than one.
            var hydraulicEventRainDefinition = context.Entities.OfType<HydraulicEventRainDefinition>().SingleOrDefault();
            if(hydraulicEventRainDefinition == null)
            {
                hydraulicEventRainDefinition = new HydraulicEventRainDefinition
                {
                    Name = HydraulicEventResources.HydraulicEventRainDefinition,
                    Enabled = true
                };

                var precipitationQuantity = context.GetQuantity(StandardQuantities.Precipitation);
                // The exception is thrown before AddEntity, so a missing quantity leaves the
                // context without a half-built definition.
                if (precipitationQuantity == null)
                {
                    throw new System.InvalidOperationException("Quantity 'Precipitation' not found");
                }
                hydraulicEventRainDefinition.Quantity = precipitationQuantity;

                context.AddEntity(hydraulicEventRainDefinition);
            }
        }
    }
}
