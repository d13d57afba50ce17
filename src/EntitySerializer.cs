/*
 * Turns entities from the store into a JSON array by assembling the text by hand.
 * SerializeEntities first walks each given entity's subtree with the filters, building proxy trees
 * that keep only accepted entities and their accepted descendants. SerializeEntitiesProxies then
 * wraps each proxy's fragments in braces. SerializeEntity, SerializeProperty and SerializeObject
 * call each other, each yielding comma-joinable "name":value pieces and lowering queryDepth at
 * every nested entity, reference, collection or object. A set of entity Ids tracks the current
 * path so that reference cycles end in an empty object, and branches get copies of it so siblings
 * do not block each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;

namespace FendaVia.Influx.ScriptingEngine
{
    public class EntitySerializer
    {
        /// <summary>
        /// Supplies the per-type property metadata that decides which members are written and how.
        /// </summary>
        private readonly IModelMetadata modelMetadata;
        private readonly IEntityStore entityStore;
        private readonly JsonSerializerSettings jsonSerializerSettings;

        public EntitySerializer(
            IModelMetadata modelMetadata,
            IEntityStore entityStore
            )
        {
            this.modelMetadata = modelMetadata;
            this.entityStore = entityStore;
            this.jsonSerializerSettings = new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeHtml // il metodo di default non preserva i caratteri speciali.
            };
        }

        /// <summary>
        /// Entry point. entities are the roots to search, entityFilters select which entities
        /// appear, and queryDepth bounds both which results are kept and how far references,
        /// collections and children are expanded.
        /// </summary>
        public virtual string SerializeEntities(
            List<EntityBase> entities,
            bool includeChildren,
            IEnumerable<INestedFilter> entityFilters,
            int queryDepth)
        {
            // Only top-level proxies are cut by depth; their Children lists are not. Example: with
            // queryDepth 1, a rejected root with an accepted child (depth 1) and, under another
            // rejected child, an accepted grandchild (depth 2) yields only the child.
            List<EntityBaseSerializerProxy> filteredProxies = entities.SelectMany(entity => this.GetFilteredChildren(entity, entityFilters)).Where(proxy => proxy.Depth <= queryDepth).ToList();
            return this.SerializeEntitiesProxies(filteredProxies, includeChildren, queryDepth);
        }

        /// <summary>
        /// Writes a JSON array with one object per proxy, and an empty list gives "[]". Every
        /// object after the first is prefixed with a comma.
        /// </summary>
        protected string SerializeEntitiesProxies(
            IReadOnlyList<EntityBaseSerializerProxy> entitiesProxies,
            bool includeChildren,
            int queryDepth
            )
        {
            var sb = new StringBuilder();

            sb.Append('[');

            bool isFirstEntity = true;
            foreach (var entityProxy in entitiesProxies)
            {
                // Each top-level object starts a fresh visited set, so an entity reached from two
                // roots is written in full both times.
                var visited = new HashSet<Guid>();

                // Scrittura del separatore di oggetti sulla collezione serializzata
                if (isFirstEntity)
                {
                    sb.Append('{');
                    isFirstEntity = false;
                }
                else
                {
                    sb.Append(",{");
                }

                sb.AppendJoin(",", this.SerializeEntity(entityProxy, includeChildren, queryDepth, visited));

                sb.Append('}');
            }
            sb.Append(']');

            return sb.ToString();
        }

        /// <summary>
        /// Null stands for the store root, and every store entity is returned. Siblings are sorted
        /// by Name, which fixes their output order; an override changes what the tree walk in
        /// GetFilteredChildren sees.
        /// </summary>
        protected virtual IReadOnlyList<EntityBase> GetChildren(EntityBase entity)
        {
            if (entity == null)
            {
                return entityStore.Entities.OrderBy(e => e.Name).ToList();
            }
            return entityStore.GetChildren<EntityBase>(entity).OrderBy(e => e.Name).ToList();
        }

        /// <summary>
        /// Returns the accepted entities at or below entity, with depth counted from the starting
        /// root. An accepted entity becomes one proxy whose Children are the accepted entities
        /// found below it. A rejected entity adds nothing itself but passes up its children's
        /// results, so accepted descendants skip rejected levels. Example: A rejected, its child B
        /// accepted, B's child C rejected and C's child D accepted gives [B at depth 1] with
        /// B.Children = [D at depth 3].
        /// </summary>
        private List<EntityBaseSerializerProxy> GetFilteredChildren(EntityBase entity, IEnumerable<IEntityFilter> entityFilters, int currentDepth = 0)
        {
            if (entity.Filter(entityFilters))
            {
                //Found a matching entity
                EntityBaseSerializerProxy newProxy = new EntityBaseSerializerProxy(entity, currentDepth);
                List<EntityBaseSerializerProxy> newProxyChildren = this.GetChildren(newProxy.Entity).SelectMany(e => this.GetFilteredChildren(e, entityFilters, currentDepth + 1)).ToList();
                newProxy.Children.AddRange(newProxyChildren);
                return new List<EntityBaseSerializerProxy>() { newProxy };
            }
            else
            {
                //Recurse
                var directChildren = this.GetChildren(entity);
                List<EntityBaseSerializerProxy> returnValue = new List<EntityBaseSerializerProxy>();
                foreach (var child in directChildren)
                {
                    returnValue.AddRange(this.GetFilteredChildren(child, entityFilters, currentDepth + 1));
                }
                return returnValue;
            }

        }

        /// <summary>
        /// Yields the comma-joinable fragments of one entity object without the outer braces, which
        /// callers add. Because this is an iterator, the null check throws only when enumeration
        /// starts. At queryDepth 0 only the header fields and scalar properties are written; each
        /// higher level also expands references, collections, time-series mappings and, if
        /// includeChildren is set, the proxy's children.
        /// </summary>
        private IEnumerable<string> SerializeEntity(EntityBaseSerializerProxy entityProxy, bool includeChildren, int queryDepth, HashSet<Guid> visited)
        {
            if (visited == null)
            {
                throw new NotSupportedException("The list of visited nodes can't be null");
            }

            // An Id already on the current path yields a single empty fragment, so the caller
            // writes {} instead of recursing forever through a reference cycle.
            if (visited.Contains(entityProxy.Entity.Id))
            {
                yield return string.Empty;
                yield break;
            }

            visited.Add(entityProxy.Entity.Id);

            var type = entityProxy.Entity.GetType();
            var metadata = this.modelMetadata.GetTypeMetadata(type);

            // Serializzo preventivamente alcune proprietà degli oggetti in modo pulito perché devono essere messe per prime nel JSON

            yield return JsonConvert.SerializeObject(new JProperty("type", type.FullName), jsonSerializerSettings);
            // A null Name, Description or Mnemonic is written as a JSON null rather than left out,
            // unlike regular properties, which are skipped when null.
            yield return JsonConvert.SerializeObject(new JProperty("id", entityProxy.Entity.Id), jsonSerializerSettings);
            yield return JsonConvert.SerializeObject(new JProperty("name", entityProxy.Entity.Name), jsonSerializerSettings);
            yield return JsonConvert.SerializeObject(new JProperty("description", entityProxy.Entity.Description), jsonSerializerSettings);
            yield return JsonConvert.SerializeObject(new JProperty("mnemonic", entityProxy.Entity.Mnemonic), jsonSerializerSettings);

            //Elenco le proprietà da escludere dalla serializzazione
            var excludeProperties = new string[] {
                "Id",
                "Name",
                "Description",
                "Mnemonic",
                "Parent",
                "ParentReference",
                "VersionId"
            };

            // Leaving out the header fields keeps them from being written twice. Only members with
            // a non-blank DataMemberName are considered, and these are always serialized without
            // children.
            var entityProperties = metadata.Properties
                .Where(p => !string.IsNullOrWhiteSpace(p.DataMemberName) && !excludeProperties.Contains(p.Name))
                .SelectMany(property => this.SerializeProperty(
                    entityProxy.Entity,
                    queryDepth,
                    false,
                    property,
                    visited))
                .ToList();

            // All property fragments go out as one joined string, and skipping it when empty keeps
            // the caller's join from leaving a trailing comma.
            if (entityProperties.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendJoin(",", entityProperties);
                yield return sb.ToString();
            }

            // Children and time-series mappings need queryDepth of at least 1; at 0 nothing below
            // this point is written.
            if (queryDepth > 0)
            {
                //Serializzo eventuali mapping su timeseries
                if (entityProxy.Entity is InfluxEntity influxEntity)
                {
                    var mappings = influxEntity.GetAttachedScalarTimeSeriesMappings();
                    foreach (var mapping in mappings)
                    {
                        //Prepare del Tag
                        var propertyName = mapping.Tag.ToCamelCase();

                        //Serializzo solo se mappato
                        if (mapping.TimeSeries != null)
                        {
                            //Prepare delle referenze ed eventuali modifiche sul query-depth
                            var timeseriesVisited = new HashSet<Guid>();
                            // The copy lets the time series see the current path for cycle checks
                            // while keeping its own visits out of sibling branches.
                            timeseriesVisited.AddRange(visited);

                            var sb = new StringBuilder();
                            // Each mapped time series becomes a nested object keyed by the
                            // camel-cased tag; tags with no time series are left out.
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{{", propertyName);
                            //La timeseries è serializzata usando sempre queryDepth=0, tanto la proprietà ScalarTimeSeries si becca ID e Name della timeseries usando la proprietà definita sull'entità-timeseries.
                            sb.AppendJoin(",", this.SerializeEntity(new EntityBaseSerializerProxy(mapping.TimeSeries), false, 0, timeseriesVisited));
                            sb.Append('}');
                            yield return sb.ToString();
                        }
                    }
                }

                // Children come from the proxy tree built by GetFilteredChildren, so only accepted
                // entities appear and rejected levels in between are skipped.
                if (includeChildren)
                {
                    var children = entityProxy.Children;

                    if (children.Count > 0)
                    {
                        var sb = new StringBuilder();
                        sb.Append("\"children\":[");
                        bool isFirst = true;
                        foreach (var child in children)
                        {
                            var childrenVisited = new HashSet<Guid>();
                            // Each child gets its own copy of the path, so an entity shared by two
                            // siblings is serialized under both.
                            childrenVisited.AddRange(visited);

                            sb.Append(isFirst ? "{" : ",{");
                            // queryDepth drops by one per level. With queryDepth 2 the root lists
                            // children at 1, those list their children at 0, and those write no
                            // children.
                            sb.AppendJoin(",", this.SerializeEntity(child, includeChildren, queryDepth - 1, childrenVisited));
                            sb.Append('}');
                            isFirst = false;
                        }
                        sb.Append(']');
                        yield return sb.ToString();
                    }
                }
            }

        }

        /// <summary>
        /// Serializes a value that is not an entity: a type fragment followed by its
        /// metadata-described properties, or only the type if there is no metadata. visited is
        /// passed on without copying, since no Ids are added to it along this path.
        /// </summary>
        private IEnumerable<string> SerializeObject(object objectValue, int queryDepth, HashSet<Guid> visited)
        {
            if (visited == null)
            {
                throw new NotSupportedException("The list of visited nodes can't be null");
            }

            var metadata = this.modelMetadata.GetTypeMetadata(objectValue.GetType());
            yield return JsonConvert.SerializeObject(new JProperty("type", objectValue.GetType().FullName), jsonSerializerSettings);

            var properties = from p in metadata?.Properties ?? Enumerable.Empty<PropertyMetadata>()
                             where !string.IsNullOrWhiteSpace(p?.DataMemberName)
                             select p;

            var entityProperties = properties
                .SelectMany(property => this.SerializeProperty(
                    objectValue,
                    queryDepth,
                    false,
                    property,
                    visited))
                .Where(p => p != null)
                .ToList();

            if (entityProperties?.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendJoin(",", entityProperties);
                yield return sb.ToString();
            }
        }

        /// <summary>
        /// Yields at most one "name":value fragment for one property, and a null value yields
        /// nothing. The branches are tested in order, so a reference is never treated as a
        /// collection or object. At queryDepth 0, references, collections and nested objects are
        /// all left out, while scalars and enums are still written.
        /// </summary>
        private IEnumerable<string> SerializeProperty(object objectValue, int queryDepth, bool includeChildren, PropertyMetadata property, HashSet<Guid> visited)
        {
            if (visited == null)
            {
                throw new NotSupportedException("The list of visited nodes can't be null");
            }

            var value = property.GetValue(objectValue);
            if (value != null)
            {
                var jsonPropertyName = property.DataMemberName.ToCamelCase();
                if (property.IsEntityReference)
                {
                    //Serializzo solo se ho un deth diverso da zero (il depth dell'entità)

                    if (queryDepth > 0)
                    {
                        // The referenced entity is written as a nested object one level shallower
                        // and without its children; a reference whose Instance is null is left
                        // out.
                        IEntityBase instance = ((IEntityReference)value).Instance;

                        if (instance != null)
                        {

                            //Prepare delle referenze ed eventuali modifiche sul query-depth
                            var itemVisited = new HashSet<Guid>();
                            itemVisited.AddRange(visited);

                            //Serializzo recuckle
                            var sb = new StringBuilder();
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{{", jsonPropertyName);
                            sb.AppendJoin(",", this.SerializeEntity(new EntityBaseSerializerProxy((EntityBase)instance), false, queryDepth - 1, itemVisited));
                            sb.Append('}');
                            yield return sb.ToString();
                        }
                    }
                }
                else if (property.Type.ClrType == typeof(Boolean))
                {
                    // Booleans are written as numbers: true becomes 1 and false becomes 0.
                    yield return JsonConvert.SerializeObject(new JProperty(jsonPropertyName, (bool)value ? 1 : 0), jsonSerializerSettings);
                }
                else if (property.Type.ClrType == typeof(Int32) || property.Type.ClrType == typeof(Double) || property.Type.ClrType == typeof(String))
                {
                    yield return JsonConvert.SerializeObject(new JProperty(jsonPropertyName, value), jsonSerializerSettings);
                }
                else if (property.Type.ClrType.IsEnum)
                {
                    // Enums are written as their ToString text, which is the member name for a
                    // defined value.
                    yield return JsonConvert.SerializeObject(new JProperty(jsonPropertyName, value.ToString()), jsonSerializerSettings);
                }
                else if (queryDepth > 0 && ReflectionTools.IsEntityCollection(property.Type.ClrType))
                {
                    // Unresolved references are dropped first, so a collection with no resolved
                    // items is left out entirely rather than written as an empty array.
                    var items = new List<IEntityReference>();
                    foreach (IEntityReference item in (IEnumerable)value)
                    {
                        if (item.Instance != null)
                        {
                            items.Add(item);
                        }
                    }
                    if (items.Count > 0)
                    {
                        //Serializzo solo se ho un deth diverso da zero (il depth dell'entità)
                        var sb = new StringBuilder();
                        sb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":[", jsonPropertyName);
                        bool isFirst = true;
                        foreach (var item in items)
                        {
                            //Prepare delle referenze ed eventuali modifiche sul query-depth
                            var itemVisited = new HashSet<Guid>();
                            itemVisited.AddRange(visited);

                            //Serializzo recuckle
                            sb.Append(isFirst ? "{" : ",{");
                            // includeChildren is whatever the caller passed, and both callers in
                            // this class pass false.
                            sb.AppendJoin(",", this.SerializeEntity(new EntityBaseSerializerProxy((EntityBase)item.Instance), includeChildren, queryDepth - 1, itemVisited));
                            sb.Append('}');
                            isFirst = false;
                        }
                        sb.Append(']');
                        yield return sb.ToString();
                    }
                }
                else if (queryDepth > 0 && ReflectionTools.IsCollection(property.Type.ClrType))
                {
                    // A value that is not an ICollection, or is empty, is left out. Null items are
                    // kept as empty objects {} so array positions are preserved.
                    var valueCollection = value as ICollection;
                    if (valueCollection != null && valueCollection.Count > 0)
                    {
                        //Serializzo solo se ho un deth diverso da zero (il depth dell'entità)
                        var sb = new StringBuilder();
                        sb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":[", jsonPropertyName);
                        bool isFirst = true;
                        foreach (var item in valueCollection)
                        {
                            sb.Append(isFirst ? "{" : ",{");
                            if (item != null)
                            {
                                sb.AppendJoin(",", this.SerializeObject(item, queryDepth - 1, visited));
                            }
                            sb.Append('}');
                            isFirst = false;
                        }
                        sb.Append(']');
                        yield return sb.ToString();
                    }
                }
                else
                {
                    if (queryDepth > 0)
                    {
                        //Serializzo solo se ho un deth diverso da zero (il depth dell'entità)
                        var sb = new StringBuilder();
                        sb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{{", jsonPropertyName);
                        // Any other type is expanded through SerializeObject as a nested object
                        // one level shallower.
                        sb.AppendJoin(",", this.SerializeObject(value, queryDepth - 1, visited));
                        sb.Append('}');
                        yield return sb.ToString();
                    }
                }
            }
        }
    }
}
