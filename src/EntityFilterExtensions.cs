/*
 * Checks an entity against a sequence of filters. A null entity is rejected, a null or empty
 * sequence accepts, and otherwise every filter must accept, stopping at the first rejection.
 */
using FendaVia.Em2s;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.ScriptingEngine
{
    public static class EntityFilterExtensions
    {
        public static bool Filter(this EntityBase entity, IEnumerable<IEntityFilter> filters)
        {
            if (entity ==null)
            {
                return false;
            }
            if (filters == null || !filters.Any())
            {
                return true;
            }
            foreach (IEntityFilter filter in filters)
            {
                if (!filter.IsAccepted(entity))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
