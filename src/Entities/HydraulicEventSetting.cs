#pragma warning disable 1591
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.HydraulicEvent.Entities
{
    /// <summary>
    /// This <see cref="InfluxAttachedProperty{T}"/> works with a <see cref="FendaVia.Influx.RainArea"/> to activate HydraulicEvent on this area.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/influx/hydraulicevents/1.0.0")]
    [LocalizableDisplayName(typeof(HydraulicEventResources), "HydraulicEventSetting")]
    public class HydraulicEventSetting : InfluxAttachedProperty<RainArea>
    {
        /// <summary>
        /// Creates a new instance of an <see cref="HydraulicEventSetting"/>.
        /// </summary>
        public HydraulicEventSetting()
        {
            // Hydraulic events stay off for an area until this setting is turned on explicitly.
            Enable = false;
        }

        /// <summary>
        /// Determines whether this hydraulic event setting is enabled.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydraulicEventResources), "Enable")]
        public bool Enable { get; set; }
    }
}
