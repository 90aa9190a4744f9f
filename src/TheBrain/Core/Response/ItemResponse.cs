namespace TheBrain.Core.Response
{
    /// <summary>The reply to a request for one item; no item means the request failed.</summary>
    public class ItemResponse<T>
    {
        public T? Item { get; init; }

        public bool IsSuccess() => Item != null;
    }
}
