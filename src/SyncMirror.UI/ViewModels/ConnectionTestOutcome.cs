namespace SyncMirror.UI.ViewModels;

/// <summary>
/// Result of a Test Connection probe: either a failure message or a success
/// header and detail.
/// </summary>
public sealed record ConnectionTestOutcome(
    bool Succeeded,
    string FailureMessage,
    string SuccessHeader,
    string SuccessDetail);
