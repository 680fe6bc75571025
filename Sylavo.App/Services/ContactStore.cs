using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>Address book over the app store's "contacts" list; unknown fields survive each rewrite.</summary>
public sealed class ContactStore(AppStorage storage)
{
    public List<Contact> ReadAll() => Contact.ParseList(storage.App.Json(AppStorage.ContactsKey));

    private void Write(List<Contact> all) => storage.App.SetJson(AppStorage.ContactsKey, Contact.SerializeList(all));

    public Contact? FindById(string id) => ReadAll().FirstOrDefault(c => c.Id == id);

    /// <summary>A contact already holding this address (any casing), other than <paramref name="excludeId"/>.</summary>
    public Contact? FindDuplicate(string address, string? excludeId = null) =>
        ReadAll().FirstOrDefault(c => c.Id != excludeId && string.Equals(c.Address, address, StringComparison.OrdinalIgnoreCase));

    public Contact Add(string name, string address, string? chainType)
    {
        var contact = new Contact
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            Address = address,
            ChainType = chainType,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var all = ReadAll();
        all.Add(contact);
        Write(all);
        return contact;
    }

    /// <summary>Changes name, address and chain type; the id and other fields stay.</summary>
    public void Update(string id, string name, string address, string? chainType)
    {
        var all = ReadAll();
        if (all.FirstOrDefault(c => c.Id == id) is not { } contact) return;
        contact.Name = name;
        contact.Address = address;
        contact.ChainType = chainType;
        Write(all);
    }

    public void Delete(string id)
    {
        var all = ReadAll();
        if (all.RemoveAll(c => c.Id == id) > 0) Write(all);
    }
}
