/*
 * Wraps a node of type T in a tree that records a filter-check status for each node, with parent
 * and child links. Id is passed through from the wrapped object.
 */
namespace FendaVia.Influx.ScriptingEngine.Entities.Filter;

internal class FilteredCheck<T> : INode<FilteredCheck<T>> where T : class, INode<T>
{
    public List<FilteredCheck<T>> Children { get; set; } = new();

    public FilteredCheck(T obj)
    {
        Object = obj;
    }

    public T Object { get; set; }
    public FilterCheckStatus Status { get; set; }

    public FilteredCheck<T> Parent { get; set; }
    public Guid Id => Object.Id;

    /// <summary>
    /// Copies only the wrapped object and its status, so the copy starts with no parent and no
    /// children.
    /// </summary>
    public FilteredCheck<T> CloneWithStatus()
    {
        return new FilteredCheck<T>(Object) {Status = Status};
    }

    public void AddChild(FilteredCheck<T> child)
    {
        child.Parent = this;
        Children.Add(child);
    }
}
