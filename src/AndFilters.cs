using FendaVia.Em2s;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.ScriptingEngine
{
    /// <summary>
    /// Implementazione di un <see cref="IEntityFilter"/> che permette di creare filtri composti tipo AND tra filtri.
    /// </summary>
    public class AndFilters : IEntityFilter
    {
        /// <summary>
        /// The sequence is stored as given, not copied, so later changes to a caller's collection
        /// change this filter's result.
        /// </summary>
        private readonly IEnumerable<IEntityFilter> filters;

        /// <summary>
        /// Costruttore di <see cref="AndFilters"/>.
        /// </summary>
        /// <param name="filters"></param>
        public AndFilters(IEnumerable<IEntityFilter> filters)
        {
            ValidationHelper.IsNotNull(filters, null);
            this.filters = filters;
        }

        /// <summary>
        /// Costruttore di <see cref="AndFilters"/>.
        /// </summary>
        /// <param name="filters"></param>
        public AndFilters(params IEntityFilter[] filters)
        {
            ValidationHelper.IsNotNull(filters, null);
            this.filters = filters;
        }

        /// <summary>
        /// True se l'entità è accettata
        /// </summary>
        /// <param name="entity">Entità</param>
        /// <returns>True se la entità è accettata dal filtro</returns>
        public bool IsAccepted(EntityBase entity)
        {
            // All() returns true for an empty list, so an empty AND accepts every entity.
            // Evaluation stops at the first filter that rejects.
            return this.filters.All(filter => filter.IsAccepted(entity));
        }
    }
}
