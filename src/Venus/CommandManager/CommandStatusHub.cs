namespace Venus.CommandManager;

/// <summary>A component that shows the state of commands and wants to hear when it may have changed.</summary>
public interface ICommandStatusComponent
{
    void CommandStatusChanged();
    bool CanExecuteCommand(string commandId);
    bool IsCommandChecked(string commandId);
}

/// <summary>
/// Tells components when a command they show may have changed state. Notifications are debounced:
/// a component hears once per burst of changes.
/// </summary>
public class CommandStatusHub
{
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(100);

    private readonly Dictionary<string, HashSet<ICommandStatusComponent>> _components = new();
    private readonly HashSet<ICommandStatusComponent> _pending = new();
    private readonly object _lock = new();

    public void RegisterComponent(string commandId, ICommandStatusComponent component)
    {
        lock (_lock)
        {
            if (!_components.TryGetValue(commandId, out var set))
                _components[commandId] = set = new HashSet<ICommandStatusComponent>();
            set.Add(component);
        }
    }

    /// <summary>Removes the component from every command it was registered for.</summary>
    public void UnregisterComponent(ICommandStatusComponent component)
    {
        lock (_lock)
        {
            foreach (var set in _components.Values)
                set.Remove(component);
            _pending.Remove(component);
        }
    }

    /// <summary>Called when the state of a command may have changed.</summary>
    public void NotifyCommandStatusChanged(string commandId)
    {
        lock (_lock)
        {
            if (!_components.TryGetValue(commandId, out var set) || set.Count == 0)
                return;
            bool wasIdle = _pending.Count == 0;
            _pending.UnionWith(set);
            if (!wasIdle)
                return;
        }
        _ = Task.Delay(Debounce).ContinueWith(_ => Flush(), TaskScheduler.Default);
    }

    private void Flush()
    {
        ICommandStatusComponent[] components;
        lock (_lock)
        {
            components = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var component in components)
            component.CommandStatusChanged();
    }
}
