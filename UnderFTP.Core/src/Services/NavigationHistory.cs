/*
 * Keeps a back/forward list of paths with a cursor, like browser history. Push discards any
 * forward entries before appending and drops the oldest entry once capacity is exceeded. MoveBack
 * and MoveForward only move the cursor and do nothing at either end.
 */
namespace UnderFTP.Core.Services;

/// <summary>
/// A bounded browser-like navigation stack.  It deliberately stores remote paths
/// rather than listing snapshots, so going back always refreshes current state.
/// </summary>
public sealed class NavigationHistory(int capacity = 100, StringComparer? comparer = null)
{
    private readonly List<string> _entries = new();
    private readonly int _capacity = capacity > 0
        ? capacity
        : throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
    private readonly StringComparer _comparer = comparer ?? StringComparer.Ordinal;
    private int _index = -1;

    public string? Current => _index < 0 ? null : _entries[_index];

    public bool CanGoBack => _index > 0;

    public bool CanGoForward => _index >= 0 && _index < _entries.Count - 1;

    public int Count => _entries.Count;

    public string? BackTarget => CanGoBack ? _entries[_index - 1] : null;

    public string? ForwardTarget => CanGoForward ? _entries[_index + 1] : null;

    public void Push(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Pushing the current path again, as judged by the chosen comparer, is ignored so a
        // refresh adds no duplicate entry.
        if (_index >= 0 && _comparer.Equals(_entries[_index], path))
            return;

        if (_index < _entries.Count - 1)
            _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);

        _entries.Add(path);
        // Each push adds one entry, so at most one is removed. With capacity 3 and entries a, b,
        // c, pushing d leaves b, c, d with the index at 2.
        if (_entries.Count > _capacity)
            _entries.RemoveAt(0);
        _index = _entries.Count - 1;
    }

    public void MoveBack()
    {
        if (CanGoBack)
            _index--;
    }

    public void MoveForward()
    {
        if (CanGoForward)
            _index++;
    }

    public void Clear()
    {
        _entries.Clear();
        _index = -1;
    }
}
