/*
 * Single predicate deciding whether an entity passes a filter.
 */
namespace FendaVia.Influx.ScriptingEngine
{
    using FendaVia.Em2s;

    public interface IEntityFilter
    {
        bool IsAccepted(EntityBase entity);
    }
}
