/*
 * Per-node marks that FilterManager ages, sets and reads while applying each filter level.
 */
namespace FendaVia.Influx.ScriptingEngine.Entities.Filter
{
    internal enum FilterCheckStatus
    {
        None,
        ValidatedByPreviousFilter,
        ValidatedByLastFilter,
        ValidatedByCurrentFilter,
        Rejected,
        ParentOfValidated
    }
}
