using FendaVia.Em2s;
using System.Runtime.Serialization;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Base class for the EntityGenerator.  The Entity Generator tool must be used to create all the entities.  The
    /// definition files are located in the "Entities\EntityGenerator" folder of the product.  After generating entities,
    /// open the properties of the generated files and remove all "app.ruleset" references and related code analysis files/folders.
    /// </summary>
    [DataContract(Namespace = Consts.DataContractNamespace, Name = "EntityGeneratorHack")]
    public abstract class EntityGeneratorHack : InfluxEntity
    {
        /// <summary>
        /// A property that is part of the hack to fix some generated code from the Entity Generator.  This
        /// property is NOT used.
        /// </summary>
        [DataMember]
        [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.HydraulicEventSetting))]
        public Entities.HydraulicEventSetting HydraulicEventSetting { get; set; }
    }
}
