using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EllaRa.Core.Workspace;

// One folder in the workspace tree. The tree holds real objects rather than
// listing records so the view can bind expansion and selection to them directly; a
// folder the device has not been asked about yet is an empty, unloaded node.
public sealed class WorkspaceNode : INotifyPropertyChanged
{
    private bool _expanded;
    private bool _selected;
    private bool _loaded;

    public WorkspaceNode(string path)
    {
        Path = WorkspacePaths.Normalize(path);
        Name = WorkspacePaths.Name(Path);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; }
    public string Name { get; }
    public bool IsRoot => Path.Length == 0;
    public ObservableCollection<WorkspaceNode> Children { get; } = new();

    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    // Loaded means the device has answered for this folder at least once. A loaded
    // empty folder collapses to nothing to expand; an unloaded one keeps its arrow
    // so an empty answer and an unanswered question do not look the same.
    public bool IsLoaded
    {
        get => _loaded;
        // CanExpand depends on IsLoaded, so it is re-raised only when IsLoaded actually flips.
        private set { if (Set(ref _loaded, value)) Raise(nameof(CanExpand)); }
    }

    /// <summary>
    /// Unloaded nodes always offer expansion. Loaded nodes offer it only while they have children.
    /// </summary>
    public bool CanExpand => !IsLoaded || Children.Count > 0;

    public void Fill(IEnumerable<WorkspaceEntry> entries, bool includeHidden)
    {
        var directories = entries
            .Where(entry => entry.IsDirectory)
            .Where(entry => includeHidden || !entry.IsHidden)
            .Select(entry => entry.Name)
            .ToList();

        // Reconcile rather than replace: children the device already described stay
        // put (and keep their own expansion and selection), new ones are added in
        // place, and ones that vanished go.
        for (var index = Children.Count - 1; index >= 0; index--)
        {
            // Walks backwards so RemoveAt never shifts an entry this loop has yet to visit.
            if (!directories.Contains(Children[index].Name, StringComparer.Ordinal)) Children.RemoveAt(index);
        }
        for (var index = 0; index < directories.Count; index++)
        {
            var name = directories[index];
            var child = Children.FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.Ordinal));
            if (child is null)
            {
                // Positions before index already match directories in order. Example: children
                // [b], listing [a, b]: a is inserted at 0, then b is already at 1 and stays.
                Children.Insert(Math.Min(index, Children.Count), new WorkspaceNode(WorkspacePaths.Join(Path, name)));
            }
            else
            {
                var current = Children.IndexOf(child);
                // Moving keeps the existing node with its expansion and selection, while matching
                // the device's listing order.
                if (current != index) Children.Move(current, index);
            }
        }
        IsLoaded = true;
        // On a refill IsLoaded is already true and raises nothing, but the child count may have
        // changed.
        Raise(nameof(CanExpand));
    }

    public WorkspaceNode? Find(string path)
    {
        var wanted = WorkspacePaths.Normalize(path);
        if (string.Equals(wanted, Path, StringComparison.Ordinal)) return this;
        // The "/" stops "a/bc" from being searched under "a/b". The root has an empty path and is
        // a prefix of everything.
        if (!IsRoot && !wanted.StartsWith(Path + "/", StringComparison.Ordinal)) return null;
        foreach (var child in Children)
        {
            var found = child.Find(wanted);
            if (found is not null) return found;
        }
        return null;
    }

    // Creates whatever part of the path is not in the tree yet without asking, so a
    // deep link can light its folder before the device has been asked anything. The
    // placeholder children are unloaded, which keeps their expander offered; expanding
    // one asks, and the device answers with its reality.
    public WorkspaceNode? Reveal(string path)
    {
        var wanted = WorkspacePaths.Normalize(path);
        var node = this;
        if (wanted.Length == 0) return node;
        var prefix = string.Empty;
        foreach (var segment in wanted.Split('/'))
        {
            prefix = WorkspacePaths.Join(prefix, segment);
            var child = node.Children.FirstOrDefault(child => string.Equals(child.Name, segment, StringComparison.Ordinal));
            if (child is null)
            {
                // Uses the accumulated prefix so the placeholder's Path is the full path, not just
                // the segment.
                child = new WorkspaceNode(prefix);
                node.Children.Add(child);
            }
            // Only ancestors get expanded. The returned node keeps its own expansion state.
            node.IsExpanded = true;
            node = child;
        }
        return node;
    }

    public void SelectOnly(WorkspaceNode? node)
    {
        // Clears selection across the whole subtree; passing null deselects everything.
        IsSelected = ReferenceEquals(this, node);
        foreach (var child in Children) child.SelectOnly(node);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returning false when unchanged lets callers skip dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
