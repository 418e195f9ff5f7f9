using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Influx.HydraulicEvent.Entities;

namespace FendaVia.Influx.HydraulicEvent.Configuration
{
    /// <summary>
    /// Provides extension methods to the <see cref="AreaAttachedSeriesPredefinedDefinition"/>
    /// for quick access by the product.
    /// </summary>
    public static class AreaAttachedSeriesPredefinedDefinitionExtension
    {
        /// <summary>
        /// Wastewater discharged volume definition in a <paramref name="entities"/> set if it exists.
        /// </summary>
        /// <param name="entities">Read only entity collection</param>
        public static AreaAttachedSeriesPredefinedDefinition GetWasteWaterDischargedVolumeDefinition(this ReadOnlyEntitySet entities)
        {
            // The mnemonic is the fixed identifier of the predefined definition; null is returned
            // when it is absent, and SingleOrDefault throws if two definitions share it.
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == Consts.WasteWaterDischargedVolumeDefinitionId);
        }

        /// <summary>
        /// Storage tank definition in a <paramref name="entities"/> set if it exists.
        /// </summary>
        /// <param name="entities">Read only entity collection</param>
        public static AreaAttachedSeriesPredefinedDefinition GetStorageTankStoragePercentageDefinition(this ReadOnlyEntitySet entities)
        {
            // The lookup matches on a fixed mnemonic, not a display name, so renaming the
            // definition does not break it; null is returned when it is absent.
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == Consts.StorageTankStoragePercentageDefinitionId);
        }

        /// <summary>
        /// Sewerage Service network definition in a <paramref name="entities"/> set if it exists.
        /// </summary>
        /// <param name="entities">Read only entity collection</param>
        public static AreaAttachedSeriesPredefinedDefinition GetSewerStoragePercentageDefinition(this ReadOnlyEntitySet entities)
        {
            // The same rule applies here: exact mnemonic match, null if absent, and an exception
            // if the mnemonic is duplicated.
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == Consts.SewerStoragePercentageDefinitionId);
        }

        /// <summary>
        /// This materialises every predefined definition on each call, so each lookup above is a
        /// full scan of the entity set.
        /// </summary>
        private static IReadOnlyList<AreaAttachedSeriesPredefinedDefinition> GetExistingAreaEventDefinitions(ReadOnlyEntitySet entities)
        {
            return entities.OfType<AreaAttachedSeriesPredefinedDefinition>()
                           .ToReadOnlyCollection();
        }
    }
}
