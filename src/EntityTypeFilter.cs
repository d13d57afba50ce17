using FendaVia.Em2s;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;
using System;

namespace FendaVia.Influx.ScriptingEngine
{
    /// <summary>
    /// Implementazione di un <see cref="IEntityFilter"/> che permette di scremare le entità per tipologia.
    /// </summary>
    public class EntityTypeFilter : INestedFilter, IEntityFilter
    {
        /// <summary>
        /// The match is on the exact runtime type, so subclasses of the type are rejected.
        /// </summary>
        private readonly Type type;

        /// <summary>
        /// Costruttore di <see cref="EntityTypeFilter"/>.
        /// </summary>
        /// <param name="type">Tipo di entità da filtrare.</param>
        public EntityTypeFilter(Type type)
        {
            this.type = type;
        }

        /// <inheritdoc/>
        public INestedFilter NextLevelFilter { get; set; }

        /// <inheritdoc/>
        public INestedFilter Clone()
        {
            // The clone copies the type and deep-clones the NextLevelFilter chain, so changing the
            // clone's chain leaves this filter unchanged.
            var clone = new EntityTypeFilter(this.type);

            if (this.NextLevelFilter != null)
            {
                clone.NextLevelFilter = this.NextLevelFilter.Clone();
            }

            return clone;
        }

        /// <inheritdoc/>
        public void SetLastLevelFilter(INestedFilter lastLevelFilter)
        {
            // Walks to the end of the NextLevelFilter chain and attaches the new filter there. If
            // that filter is already in the chain, the result becomes a loop and later walks never
            // end.
            INestedFilter currentFilter = this;
            while (currentFilter.NextLevelFilter != null)
            {
                currentFilter = currentFilter.NextLevelFilter;
            }

            currentFilter.NextLevelFilter = lastLevelFilter;
        }

        /// <summary>
        /// True se l'entità è accettata
        /// </summary>
        /// <param name="entity">Entità</param>
        /// <returns>True se la entità è accettata dal filtro</returns>
        public bool IsAccepted(EntityBase entity)
        {
            ValidationHelper.IsNotNull(entity, null);

            // This compares with ==, so a null type never matches.
            return entity.GetType() == this.type;
        }
    }
}
