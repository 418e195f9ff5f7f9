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
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == "98B389E5-0E59-4E3F-BDEE-43D5ED4DDEE5");
        }

        /// <summary>
        /// Storage tank definition in a <paramref name="entities"/> set if it exists.
        /// </summary>
        /// <param name="entities">Read only entity collection</param>
        public static AreaAttachedSeriesPredefinedDefinition GetStorageTankStoragePercentageDefinition(this ReadOnlyEntitySet entities)
        {
            // The lookup matches on a fixed mnemonic, not a display name, so renaming the
            // definition does not break it; null is returned when it is absent.
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == "9C4F1CDF-C5BA-4AD2-9F06-37295B4D871C");
        }

        /// <summary>
        /// Sewerage Service network definition in a <paramref name="entities"/> set if it exists.
        /// </summary>
        /// <param name="entities">Read only entity collection</param>
        public static AreaAttachedSeriesPredefinedDefinition GetSewerStoragePercentageDefinition(this ReadOnlyEntitySet entities)
        {
            // The same rule applies here: exact mnemonic match, null if absent, and an exception
            // if the mnemonic is duplicated.
            return GetExistingAreaEventDefinitions(entities).SingleOrDefault(e => e.Mnemonic == "62988D28-4F2B-4FD2-9E38-034A242CDE74");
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
