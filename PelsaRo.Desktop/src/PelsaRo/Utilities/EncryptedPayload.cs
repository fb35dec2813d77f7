namespace PelsaRo.Utilities
{
    /// <summary>
    /// A body whose content travels encrypted, posted as {"payload": ...}.
    /// </summary>
    public class EncryptedPayload<T>(T payload)
    {
        public T Payload { get; } = payload;
    }
}
