/*
 * Turns a tree of entity property definitions into a flat list of nested filters, one for each
 * root-to-leaf path. Each node becomes one or more leaf filters. Below the root, each of these is
 * set as the last level of a clone of the parent's path. Recursion then continues into the child
 * properties for every resulting path. For example, if a type name matches two metadata types and
 * the node has one child property, the result is two filters, one through each type.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Em2sExtensions.Metadata;

namespace FendaVia.Influx.ScriptingEngine.Entities.Filter;

public static class FilterFactory
{
    public static IReadOnlyList<INestedFilter> BuildFilters(EntityPropertyBase entityProperty, INestedFilter? currentFilter, IModelMetadata modelMetadata)
    {
        var filters = new List<INestedFilter>();
        List<INestedFilter> thisFilters = FilterFromEntityPropertyBase(entityProperty, modelMetadata).ToList();
        if (currentFilter != null)
        {
            thisFilters = thisFilters
                .Select(filter =>
                {
                    var clone = currentFilter.Clone();
                    clone.SetLastLevelFilter(filter);
                    return clone;
                })
                .ToList();
            // A nested node with no child properties ends its path here and returns its extended
            // clones.
            if (entityProperty.Properties == null || entityProperty.Properties.Count == 0)
            {
                return thisFilters;
            }
        }
        if (entityProperty.Properties is not null && entityProperty.Properties.Any())
        {
            foreach (var property in entityProperty.Properties)
            {
                foreach (var thisFilter in thisFilters)
                {
                    filters.AddRange(BuildFilters(property, thisFilter, modelMetadata));
                }
            }
        }
        else
        {
            filters.AddRange(thisFilters);
        }

        return filters;
    }

    private static IReadOnlyList<INestedFilter> FilterFromEntityPropertyBase(EntityPropertyBase entityProperty, IModelMetadata modelMetadata)
    {
        if (entityProperty is EntityProperty property)
        {
            return [new PropertyFilter(property)];
        }

        if (entityProperty is EntityTypeDefinition typeDefinition)
        {
            // Every metadata type whose name matches gives one type filter. If nothing matches,
            // the list is empty and that branch adds no filters.
            return modelMetadata.Types.Where(t => t.Name == typeDefinition.TypeName)
                .SelectNonNull(t => new EntityTypeFilter(t.ClrType)).ToList();
        }

        // Any other kind of property definition is rejected.
        throw new NotSupportedException();
    }
}
