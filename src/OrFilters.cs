using FendaVia.Em2s;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.ScriptingEngine
{
    /// <summary>
    /// Implementazione di un <see cref="IEntityFilter"/> che permette di creare dei filtri composti di tipo OR tra più filtri.
    /// </summary>
    public class OrFilters : INestedFilter, IEntityFilter
    {
        private readonly IEnumerable<IEntityFilter> filters;

        /// <summary>
        /// Costruttore di <see cref="OrFilters"/>.
        /// </summary>
        /// <param name="filters"></param>
        public OrFilters(IEnumerable<IEntityFilter> filters)
        {
            ValidationHelper.IsNotNull(filters, null);
            this.filters = filters;
        }

        /// <summary>
        /// Costruttore di <see cref="OrFilters"/>.
        /// </summary>
        /// <param name="filters"></param>
        public OrFilters(params IEntityFilter[] filters)
        {
            ValidationHelper.IsNotNull(filters, null);
            this.filters = filters;
        }

        /// <inheritdoc/>
        public INestedFilter NextLevelFilter { get; set; }

        /// <inheritdoc/>
        public INestedFilter Clone()
        {
            // Nested filters are cloned, and members that are plain IEntityFilter are shared with
            // the clone. NextLevelFilter is dropped from the clone.
            var clonedFilters = new List<IEntityFilter>();

            foreach (var filter in this.filters)
            {
                if (filter is INestedFilter nestedFilter)
                {
                    clonedFilters.Add((IEntityFilter)nestedFilter.Clone());
                }
                else
                {
                    clonedFilters.Add(filter);
                }
            }

            return new OrFilters(clonedFilters);
        }

        /// <summary>
        /// True se l'entità è accettata
        /// </summary>
        /// <param name="entity">Entità</param>
        /// <returns>True se la entità è accettata dal filtro</returns>
        public bool IsAccepted(EntityBase entity)
        {
            // A null or empty list accepts every entity. Otherwise one accepting member is enough,
            // and evaluation stops at the first member that accepts.
            return this.filters == null || !this.filters.Any() || this.filters.Any(filter => filter.IsAccepted(entity));
        }

        /// <inheritdoc/>
        public void SetLastLevelFilter(INestedFilter lastLevelFilter)
        {
        }
    }
}
