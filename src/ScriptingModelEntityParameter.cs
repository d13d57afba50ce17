/*
 * Defines a scripting parameter that exports one referenced entity, plus related entities, as
 * JSON. The configured entity type names are resolved against the model metadata into type
 * filters. These filters, AddChildren and InspectionDepth drive EntitySerializer, starting from
 * the single referenced entity.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.ScriptingEngine.Entities;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;

namespace FendaVia.Influx.ScriptingEngine
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI),
        nameof(ScriptingEngineResourcesUI.ScriptingModelEntityParameter))]
    public class ScriptingModelEntityParameter : ScriptingModelParameter
    {
        public ScriptingModelEntityParameter()
        {
            EntityReference = new EntityReference<EntityBase>();
        }
        
        /// <summary>
        /// The reference itself is the persisted member, stored under the data member name Entity,
        /// while the public Entity property only reads and writes its Instance.
        /// </summary>
        [DataMember(Name = "Entity")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI),
            nameof(ScriptingEngineResourcesUI.EntityReference))]
        [Required]
        private EntityReference<EntityBase> EntityReference { get; set; }

        public EntityBase Entity
        {
            get => EntityReference.Instance;
            set => EntityReference.Instance = value;
        }

        /// <summary>
        /// Type names stored here are matched by name against metadata at serialization time;
        /// unknown names are reported by ScriptingModel validation.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.EntityTypes))]
        internal Collection<EntityTypeDefinition> EntityTypes { get; set; } =
            new Collection<EntityTypeDefinition>();

        public override string SerializeIntoJSON(ScriptingSerializationContext context)
        {
            // Each configured type name is matched to metadata types of the same Name and turned
            // into a filter on that type's CLR type. A name with no metadata match adds no filter,
            // and the filters are combined with OrFilters.
            var inspectionDepthFilter = new OrFilters(
                EntityTypes.SelectMany(type =>
                    context.ModelMetadata.Types.Where(metadataType => metadataType.Name == type.TypeName)
                        .SelectNonNull(t => new EntityTypeFilter(t.ClrType))));

            var serializer = new EntitySerializer(context.ModelMetadata, context.EntityStore);
            // The output must be a JSON array, because ScriptingModelParametersSerializer parses
            // it with JArray.Parse.
            return serializer.SerializeEntities(
                new List<EntityBase> {Entity},
                AddChildren,
                new List<INestedFilter> {inspectionDepthFilter},
                InspectionDepth);
        }
    }
}
