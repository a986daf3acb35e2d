/*
 * Treats metadata entries as equal when their ids' Value strings are equal.
 */
using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Session;

public class VaultEntryIdComparer : IEqualityComparer<VaultMetadataEntry>
{
    public bool Equals(VaultMetadataEntry? a, VaultMetadataEntry? b)
    {
        // Equals(null, null) is false here, so a null never matches anything.
        return a is not null && b is not null && a.Id.Value.Equals(b.Id.Value);
    }

    public int GetHashCode(VaultMetadataEntry obj)
    {
        return obj.Id.Value.GetHashCode();
    }
}
