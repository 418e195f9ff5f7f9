/*
 * Checks a configuration version for the three predefined area event definitions: waste water
 * discharged volume, storage tank storage percentage and sewer storage percentage. It adds one
 * error for each missing definition. The checks run independently, so a version missing several
 * gets several errors rather than stopping at the first.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using static FendaVia.Influx.HydraulicEvent.Configuration.AreaAttachedSeriesPredefinedDefinitionExtension;

namespace FendaVia.Influx.HydraulicEvent.Configuration;

internal class AreaPredefinedEventDefinitionValidator : IConfigurationVersionValidator
{
    public void Validate(IConfigurationVersionValidationContext context)
    {
        if (context.EntityStore.GetWasteWaterDischargedVolumeDefinition() == null)
        {
            context.AddError(HydraulicEventResources.WasteWaterDischargedVolumeEventDefinitionNotFound);
        }

        if (context.EntityStore.GetStorageTankStoragePercentageDefinition() == null)
        {
            context.AddError(HydraulicEventResources.StorageTankStoragePercentageEventDefinitionNotFound);
        }

        if (context.EntityStore.GetSewerStoragePercentageDefinition() == null)
        {
            context.AddError(HydraulicEventResources.SewerStoragePercentageEventDefinitionNotFound);
        }
    }
}
