/*
 * Entity filter chained to an optional next-level filter; it can be cloned and given a last-level
 * filter.
 */
namespace FendaVia.Influx.ScriptingEngine.Entities.Filter
{
    public interface INestedFilter : IEntityFilter
    {
        public INestedFilter? NextLevelFilter { get; set; }
        public INestedFilter Clone();
        public void SetLastLevelFilter(INestedFilter lastLevelFilter);
    }
}
