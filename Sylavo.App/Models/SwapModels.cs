// File: Sylavo.App/Models/SwapModels.cs
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sylavo.App.Services;

namespace Sylavo.App.Models;

/// <summary>
/// A self-contained record of an EVM network usable by the swap aggregator.
/// </summary>
/// <param name="ChainId">EIP-155 chain id (e.g. 1, 137, 42161).</param>
/// <param name="Name">Display name shown in the network picker.</param>
/// <param name="Symbol">Native currency ticker (ETH, BNB, MATIC, ...).</param>
/// <param name="Rpc">JSON-RPC HTTPS endpoint.</param>
/// <param name="ExplorerTxBase">Explorer transaction URL prefix.</param>
/// <param name="LogoUri">Optional remote logo URL.</param>
public sealed record SwapNetwork(
  int    ChainId,
  string Name,
  string Symbol,
  string Rpc,
  string ExplorerTxBase,
  string? LogoUri = null);

/// <summary>
/// A self-contained record of an asset usable in a swap. Native assets have a
/// null address; ERC-20s carry their contract address.
/// </summary>
/// <param name="Symbol">Ticker (e.g. "ETH", "USDC").</param>
/// <param name="Name">Human-readable name (e.g. "Ethereum", "USD Coin").</param>
/// <param name="Decimals">Token decimals — 18 for native ETH, 6 for USDC, etc.</param>
/// <param name="TokenAddress">
/// Contract address for ERC-20s; null for native assets.
/// </param>
/// <param name="IsNative">
/// True for the chain's native asset (ETH, BNB, MATIC, ...).
/// </param>
/// <param name="LogoUri">Optional remote logo URL.</param>
public sealed record SwapToken(
  string  Symbol,
  string  Name,
  int     Decimals,
  string? TokenAddress,
  bool    IsNative,
  string? LogoUri = null)
{
  /// <summary>
  /// Upper-cased initial letter of the symbol, or "?" when the symbol is empty.
  /// </summary>
  public string Avatar =>
    Symbol.Length > 0 ? Symbol[0].ToString().ToUpperInvariant() : "?";
}

/// <summary>
/// A swap quote together with the executor type that produced it.
/// </summary>
public sealed record SwapQuote(
  SwapType Type,
  string   OutputFormatted,
  double   OutputUsd,
  double   FeeUsd,
  double   EstTimeSeconds,
  string   OutputWei);

/// <summary>
/// Outcome of a swap submission: transaction hash, executor type and order id.
/// </summary>
public sealed record SwapExecution(
  string   Hash,
  SwapType Type,
  string   OrderId);

/// <summary>
/// Wire shape of the account section in the browser-extension sync payload (schema v1).
/// </summary>
public sealed class ExtensionSyncAccount
{
  /// <summary>
  /// Missing flags read as false, so such an account is treated as not seed-derived.
  /// </summary>
  [JsonPropertyName("createdFromSeed")]
  public bool CreatedFromSeed { get; set; }

  /// <summary>
  /// Defaults to 0 when absent, which cannot be told apart from a real first index.
  /// </summary>
  [JsonPropertyName("hdIndex")]
  public int HdIndex { get; set; }

  /// <summary>
  /// Empty string when absent; this holds raw key material.
  /// </summary>
  [JsonPropertyName("privateKey")]
  public string PrivateKey { get; set; } = "";

  [JsonPropertyName("publicKey")]
  public string PublicKey { get; set; } = "";

  [JsonPropertyName("accountName")]
  public string AccountName { get; set; } = "";

  /// <summary>
  /// Free-form text that is copied as-is into the preview rows.
  /// </summary>
  [JsonPropertyName("type")]
  public string Type { get; set; } = "";
}

/// <summary>
/// JSON root of the browser-extension sync payload (schema v1).
/// </summary>
public sealed class ExtensionSyncPayload
{
  /// <summary>
  /// V stays 0 when the key is absent.
  /// </summary>
  [JsonPropertyName("v")]
  public int V { get; set; }

  /// <summary>
  /// Null when the key is absent. It holds the recovery phrase, so treat it like the private keys
  /// below.
  /// </summary>
  [JsonPropertyName("mnemonic")]
  public string? Mnemonic { get; set; }

  /// <summary>
  /// An absent key keeps this empty list, but an explicit "accounts": null replaces it with null.
  /// </summary>
  [JsonPropertyName("accounts")]
  public List<ExtensionSyncAccount> Accounts { get; set; } = new();

  /// <summary>
  /// Parse does not check V, so any schema number is accepted and the caller must reject versions
  /// it cannot read.
  /// </summary>
  public static ExtensionSyncPayload Parse(string json)
  {
    // A JSON literal null deserializes to null, so it maps to an empty payload instead; malformed
    // text still throws JsonException.
    return System.Text.Json.JsonSerializer.Deserialize<ExtensionSyncPayload>(json) ?? new ExtensionSyncPayload();
  }
}

/// <summary>
/// One HD row in a sync preview.
/// </summary>
public sealed record SyncHdAccount(int Index, string AccountName, string Type);

/// <summary>
/// One non-HD (imported key) row in a sync preview.
/// </summary>
public sealed record SyncImportedAccount(string PrivateKey, string AccountName, string Type);
