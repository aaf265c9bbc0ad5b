using System.Collections;
using Client.Main.Helpers;

namespace Client.Main.Models;

/// <summary>
/// The children of a control, a scene, a world or an object. Adding an item makes the owner its
/// parent when the item is an <see cref="IChildItem{T}"/> of the owner's type; owners hear of
/// every change through <see cref="ItemAdded"/> and <see cref="ItemRemoved"/>.
/// </summary>
public class ChildrenCollection<T> : IEnumerable<T> where T : class
{
    private readonly List<T> _items = new();
    private readonly object _owner;
    private T[] _snapshot;

    public ChildrenCollection(object owner) => _owner = owner;

    public event EventHandler<T> ItemAdded;
    public event EventHandler<T> ItemRemoved;

    public int Count { get { lock (_items) return _items.Count; } }

    public T this[int index] { get { lock (_items) return _items[index]; } }

    public void Add(T item)
    {
        lock (_items)
        {
            if (_items.Contains(item))
                return;
            _items.Add(item);
            _snapshot = null;
        }

        if (item is IChildItem<T> child && _owner is T parent)
            child.Parent = parent;
        ItemAdded?.Invoke(_owner, item);
    }

    public bool Remove(T item)
    {
        lock (_items)
        {
            if (!_items.Remove(item))
                return false;
            _snapshot = null;
        }

        if (item is IChildItem<T> child && ReferenceEquals(child.Parent, _owner))
            child.Parent = null;
        ItemRemoved?.Invoke(_owner, item);
        return true;
    }

    /// <summary>Moves an item to the end, so it is updated and drawn last.</summary>
    public void MoveToEnd(T item)
    {
        lock (_items)
        {
            if (_items.Remove(item))
                _items.Add(item);
            _snapshot = null;
        }
    }

    public void Clear()
    {
        foreach (var item in GetSnapshotArray())
            Remove(item);
    }

    /// <summary>A copy that stays valid while the collection changes (e.g. during an update pass).</summary>
    public T[] GetSnapshotArray()
    {
        lock (_items)
            return _snapshot ??= _items.ToArray();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)GetSnapshotArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
