/*
 * Reads, writes, deletes and checks byte secrets keyed by service and account.
 */
namespace Sylavo.Core.Storage;

public interface ISecretStore
{
    byte[]? Read(string service, string account);
    void Write(string service, string account, byte[] value);
    bool Delete(string service, string account);
    bool Exists(string service, string account);
}
