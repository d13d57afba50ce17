namespace FendaVia.Influx.ScriptingEngine
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using FendaVia.Em2s;
    using FendaVia.Em2s.Configuration;

    /// <summary>
    /// Definition of a generic entity configuration property
    /// </summary>
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), "EntityPropertyBase")]
    public abstract class EntityPropertyBase
    {
        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(Properties))]
        internal List<EntityPropertyBase> Properties { get; set; }
    }
}
