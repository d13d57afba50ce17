using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ScriptingEngine
{
    /// <summary>
    /// Identifica la tipizzazione di un EntityProperty.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/influx/scripting/1.0.0")]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), "EntityType")]
    public class EntityTypeDefinition : EntityPropertyBase
    {
        /// <summary>
        /// Tipo completo del riferimento all'entità.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), "TypeName")]
        public string TypeName { get; set; }
    }
}
