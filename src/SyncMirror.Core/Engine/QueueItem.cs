namespace SyncMirror.Core.Engine;

/// <summary>
/// Represents a queued file transfer execution step awaiting serialized execution.
/// </summary>
public sealed class QueueItem
{
    /// <summary>
    /// Destination relative path e.g. "folder/file.txt".
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>
    /// Execution verb type denoted in this action.
    /// </summary>
    public TransferOperation Operation { get; init; }

    /// <summary>
    /// For Upload: absolute source file on local disk. Null for Delete.
    /// </summary>
    public string? LocalFullPath { get; init; }

    /// <summary>
    /// When true, this item represents a cycle-boundary action
    /// that must be processed before other queued items.
    /// </summary>
    public bool RequiresCycle { get; init; }
}
