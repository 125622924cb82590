namespace SyncMirror.Core.Engine;

/// <summary>
/// Direction and operation verb of a single file reconciliation step.
/// </summary>
public enum TransferOperation
{
    /// <summary>Upload file from local disk to remote target path.</summary>
    Upload,

    /// <summary>Delete target path on remote server.</summary>
    Delete,
}
