/*
 * Keeps per-key lists of async handlers for two events and calls them in subscription order.
 * Subscribing creates a key's list on first use, and unsubscribing drops the list once it is
 * empty; both happen under a lock on the dictionary. Raising copies the list under that lock and
 * then awaits each handler in turn outside the lock, so a handler may subscribe or unsubscribe
 * while it runs without disturbing the loop.
 */
namespace TheBrain.Core
{
    public enum BrainChangeType
    {
        Changed,
        Added,
        Removed,
        Unshared,
    }

    public class UpdatedBrainsListEventArgs : EventArgs
    {
        public Guid UserId { get; init; }
        public Guid BrainId { get; init; }
        public BrainChangeType ChangeType { get; init; }
        public bool IsDeleting { get; init; }
        public bool IsDeleted { get; init; }
    }

    public class AccountChangedEventArgs : EventArgs
    {
        public Guid OldUserId { get; init; }
        public Guid NewUserId { get; init; }
    }

    /// <summary>
    /// Application-wide events: changes to a user's brains list, keyed by user id, and account
    /// changes, keyed by the subscribing client's id.
    /// </summary>
    public class EventBus
    {
        /// <summary>
        /// Brains-list handlers keyed by user id. Duplicates are kept, so a handler added twice is
        /// stored twice, and each Remove call takes out one copy.
        /// </summary>
        private readonly Dictionary<Guid, List<Func<object?, UpdatedBrainsListEventArgs, Task>>> _brainsListHandlers = new();
        private readonly Dictionary<Guid, List<Func<object?, AccountChangedEventArgs, Task>>> _accountHandlers = new();

        public void SubscribeToUpdatedBrainsList(Guid userId, Func<object?, UpdatedBrainsListEventArgs, Task> handler) =>
            Add(_brainsListHandlers, userId, handler);

        public void UnsubscribeFromUpdatedBrainsList(Guid userId, Func<object?, UpdatedBrainsListEventArgs, Task> handler) =>
            Remove(_brainsListHandlers, userId, handler);

        public void SubscribeToAccountChanged(Guid clientId, Func<object?, AccountChangedEventArgs, Task> handler) =>
            Add(_accountHandlers, clientId, handler);

        public void UnsubscribeFromAccountChanged(Guid clientId, Func<object?, AccountChangedEventArgs, Task> handler) =>
            Remove(_accountHandlers, clientId, handler);

        /// <summary>Tells the client's subscribers that the signed-in account changed.</summary>
        public async Task RaiseAccountChangedAsync(Guid clientId, AccountChangedEventArgs args)
        {
            List<Func<object?, AccountChangedEventArgs, Task>> handlers;
            lock (_accountHandlers)
            {
                // A client with no handlers gets an empty list, and nothing runs.
                handlers = _accountHandlers.TryGetValue(clientId, out var list) ? list.ToList() : new();
            }
            foreach (var handler in handlers)
            {
                // Handlers run one after another. An exception from one of them stops the rest and
                // reaches the caller.
                await handler(this, args);
            }
        }

        private void Add<T>(Dictionary<Guid, List<T>> handlers, Guid key, T handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(key, out var list))
                {
                    handlers[key] = list = new List<T>();
                }
                list.Add(handler);
            }
        }

        private void Remove<T>(Dictionary<Guid, List<T>> handlers, Guid key, T handler)
        {
            lock (handlers)
            {
                // Removing an unknown handler or key does nothing. The key is dropped only when
                // this removal empties its list.
                if (handlers.TryGetValue(key, out var list) && list.Remove(handler) && list.Count == 0)
                {
                    handlers.Remove(key);
                }
            }
        }
    }
}
