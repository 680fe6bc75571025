/*
 * Keeps every transaction record in one JSON list under a single storage key. Each call reads that
 * list afresh, and the queries filter it by sender and chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

public sealed class TransactionStore
{
    const string Key = "transactions";
    readonly AppStorage _storage;

    public TransactionStore(AppStorage storage) => _storage = storage;

    public List<TxRecord> ReadAll() => TxRecord.ParseList(_storage.App.Json(Key));

    public void Add(TxRecord record)
    {
        var all = ReadAll();
        // The newest record goes first, and the whole list is rewritten on each add.
        all.Insert(0, record);
        _storage.App.SetJson(Key, TxRecord.SerializeList(all));
    }

    /// <summary>Transactions sent FROM <paramref name="publicKey"/> that were recorded for the active chain.</summary>
    public List<TxRecord> ListFor(string publicKey, int activeChainId) =>
        ReadAll()
            .Where(t => string.Equals(t.From, publicKey, StringComparison.OrdinalIgnoreCase)
                     && TxRecord.ChainMatches(t.ChainId, activeChainId))
            .ToList();

    public List<TxRecord> ListAll(string publicKey) => ListAll([publicKey]);

    /// <summary>All records sent from any of the given public keys.</summary>
    public List<TxRecord> ListAll(IEnumerable<string> publicKeys)
    {
        // Senders are compared after lowercasing both sides, and records with a null From are
        // skipped.
        var keys = publicKeys.Select(k => k.ToLowerInvariant()).ToHashSet();
        return ReadAll().Where(t => t.From is not null && keys.Contains(t.From.ToLowerInvariant())).ToList();
    }
}
