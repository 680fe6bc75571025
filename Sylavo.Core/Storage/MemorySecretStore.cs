using System.Collections.Concurrent;

namespace Sylavo.Core.Storage;

/// <summary>Secrets held only in memory, keyed by (service, account).</summary>
public sealed class MemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<(string Service, string Account), byte[]> values = new();

    /// <summary>
    /// Reads and writes both copy the array, so a caller changing its buffer afterwards never
    /// changes the stored secret.
    /// </summary>
    public byte[]? Read(string service, string account) =>
        values.TryGetValue((service, account), out var value) ? value.ToArray() : null;

    public void Write(string service, string account, byte[] value) => values[(service, account)] = value.ToArray();

    public bool Delete(string service, string account) => values.TryRemove((service, account), out _);

    public bool Exists(string service, string account) => values.ContainsKey((service, account));
}
