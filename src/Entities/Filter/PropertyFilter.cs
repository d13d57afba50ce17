namespace FendaVia.Influx.ScriptingEngine.Entities.Filter
{
    using FendaVia.Em2s;
    using FendaVia.Influx.Entities;
    using FendaVia.Influx.ScriptingEngine.Api;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public class PropertyFilter : INestedFilter
    {
        private readonly Regex valueMatches;
        public PropertyFilter(EntityProperty property)
        {
            this.Property = property;
            // The value is matched whole; each * is a wildcard for any run of characters, and
            // everything else is literal. For example, "Bld*" matches "Bld-2" but not "aBld".
            this.valueMatches = new Regex("^" + Regex.Escape(this.Property.Value).Replace(@"\*", ".*") + "$", RegexOptions.NonBacktracking);
        }

        public INestedFilter? NextLevelFilter { get; set; }
        public EntityProperty Property { get; private set; }

        public INestedFilter Clone()
        {
            var cloned = new PropertyFilter(this.Property);
            if (this.NextLevelFilter != null)
            {
                cloned.NextLevelFilter = this.NextLevelFilter.Clone();
            }

            return cloned;
        }

        public bool IsAccepted(EntityBase entity)
        {
            // A dotted name follows nested properties, so "Position.X" reads Position and then X.
            var propertyParts = this.Property.Name.Split(".");
            string? value = GetPropertyValue(entity, propertyParts);
            if (value == null)
            {
                return false;
            }

            return DoesMatchValue(value);
        }

        public void SetLastLevelFilter(INestedFilter lastLevelFilter)
        {
            INestedFilter level = this;
            while (level.NextLevelFilter != null)
            {
                level = level.NextLevelFilter;
            }

            // Appends at the end of the chain, so the given filter becomes the deepest level.
            level.NextLevelFilter = lastLevelFilter;
        }

        private bool DoesMatchValue(string value)
        {
            return this.valueMatches.IsMatch(value);
        }

        /// <summary>
        /// Given an <see cref="EntityBase"/> and a collection of its properties to extract, will return the value as a <see cref="string"/> of the deepest one
        /// </summary>
        /// <param name="entity">Entity from which to get property</param>
        /// <param name="propertyParts">Properties to extract following the chain</param>
        /// <returns>A string representing the property value</returns>
        /// <example>Retrieving the position from a <see cref="EntityBase"/> would give : myEntity["Position","X"] and the 'X' value as string will be return</example>
        private string? GetPropertyValue(object? entity, string[] propertyParts)
        {
            if (entity == null)
            {
                return null;
            }

            var propertyName = propertyParts[0];
            PropertyInfo? property = entity.GetType().GetProperty(propertyName);
            if (property is null)
            {
                // An unknown CLR property falls back to the entity's extended static parameters,
                // looked up by exact name.
                return entity is EntityBase entityBase ? SearchExtendedPropertiesValue(entityBase, propertyName)?.Value : null;
            }
            
            var nextEntity = property.GetValue(entity);


            if (propertyParts.Length == 1)
            {
                // Only string values can match; a non-string final property gives null, and the
                // entity is rejected.
                return nextEntity as string;
            }

            return this.GetPropertyValue(nextEntity, propertyParts.Skip(1).ToArray());
        }

        private StaticParameter? SearchExtendedPropertiesValue(EntityBase entity, string propertyName)
        {
            var extendedProperties = entity.AttachedProperty<ExtendedStaticParameters>();
            if (extendedProperties == null)
            {
                return null;
            }
            return extendedProperties.Parameters.FirstOrDefault(param => param.Name == propertyName);
        }
    }
}
