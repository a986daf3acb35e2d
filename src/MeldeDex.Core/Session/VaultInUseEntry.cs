/*
 * Pairs a vault id with copies of both of its cached keys.
 */
using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Session;

public sealed record VaultInUseEntry(VaultId VaultId, byte[] cachedKey, byte[] activeKey);
