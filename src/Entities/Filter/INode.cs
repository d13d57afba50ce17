namespace FendaVia.Influx.ScriptingEngine.Entities.Filter
{
    /// <summary>
    /// Interface representing a node tree item of the entity hierarchy.
    /// </summary>
    internal interface INode<T> where T : INode<T>
    {
        Guid Id { get; }
        /// <summary>
        /// The filter code changes this list in place while merging and pruning.
        /// </summary>
        List<T> Children { get; }
    }
}
