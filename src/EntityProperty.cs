namespace FendaVia.Influx.ScriptingEngine
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;

    using FendaVia.Em2s;
    using FendaVia.Em2s.Configuration;
    using FendaVia.Em2s.DataAnnotations;
    using FendaVia.Influx.Entities;

    /// <summary>
    /// Definition of another Entity properties of the same type
    /// </summary>
    /// <seealso cref="FendaVia.Influx.ScriptingEngine.EntityPropertyBase" />
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), "EntityProperty")]
    public class EntityProperty : EntityPropertyBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EntityProperty"/> class.
        /// </summary>
        public EntityProperty()
           : base()
        {
            // Properties starts as an empty list, so nested properties can be added without a null
            // check.
            this.Properties = new List<EntityPropertyBase>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityProperty"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value of the base type UsmSerializableValue</param>
        public EntityProperty(string name, string value)
            : this()
        {
            // this() runs first, so the list already exists here. Name and value are stored as
            // given; the Required and NotEmpty attributes are not checked by this constructor.
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(Name))]
        [Required]
        [NotEmpty]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value. Value of type UsmSerializableValue.
        /// </summary>
        /// <value>The value.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(Value))]
        [Required]
        [NotEmpty]
        [AllowStartingOrEndingWildCard]
        public string Value { get; set; }
    }
}
