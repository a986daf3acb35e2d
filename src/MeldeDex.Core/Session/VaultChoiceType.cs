namespace MeldeDex.Core.Session;

/// <summary>
/// Members take implicit values by position, so inserting or reordering one changes the numbers of
/// those after it. New is documented as not available.
/// </summary>
public enum VaultChoiceType
{
    /// <summary>
    /// Provided with a full path
    /// </summary>
    CurrentFull,
    
    /// <summary>
    /// Provided with a File path
    /// </summary>
    CurrentFile,

    /// <summary>
    /// NOT available
    /// </summary>
    New,

    /// <summary>
    /// Provided only a cached recent path
    /// </summary>
    RecentCache,

    /// <summary>
    /// Provided with a File path
    /// </summary>
    RecentCacheFile,
    
    /// <summary>
    /// Provided only a cached suggested path
    /// </summary>
    SuggestedCache,
    
    /// <summary>
    /// Provided with a File path
    /// </summary>
    SuggestedCacheFile,

    /// <summary>
    /// Provided with a File path (Option to open the file)
    /// </summary>
    OpenFile
}
