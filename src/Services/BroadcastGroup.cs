namespace Evvibex.Host.Services;

/// Tabs you've explicitly grouped, each toggled into the group via a tab's checkbox. Broadcast
/// waits until at least two tabs are in the group, so a single grouped tab isn't mistaken for
/// typing ordinary input.
public sealed class BroadcastGroup
{
    private readonly HashSet<Guid> _members = new();

    public int Count => _members.Count;

    /// True once the group has at least two members, i.e. broadcast is actually in force.
    public bool Armed => _members.Count >= 2;

    public bool Contains(Guid tabId) => _members.Contains(tabId);

    /// Toggles one tab's membership - the only way it changes, since a checkbox belongs to one tab.
    public void Toggle(Guid tabId)
    {
        if (!_members.Remove(tabId))
        {
            _members.Add(tabId);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// Called when a tab closes, so a closed tab doesn't linger as a phantom group member.
    public void Remove(Guid tabId)
    {
        if (!_members.Remove(tabId))
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        if (_members.Count == 0)
        {
            return;
        }

        _members.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// The other members this tab's input should be mirrored to - empty unless the group is armed
    /// and includes this tab.
    public IReadOnlyList<Guid> TargetsFor(Guid source)
    {
        if (!Armed || !_members.Contains(source))
        {
            return [];
        }

        return _members.Where(id => id != source).ToList();
    }

    public event EventHandler? Changed;
}
