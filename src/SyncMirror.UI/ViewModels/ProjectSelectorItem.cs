using SyncMirror.Core.Models;

namespace SyncMirror.UI.ViewModels;

/// <summary>
/// One entry in the main-window Profile ComboBox. Encapsulates an optional
/// <see cref="ProjectProfile"/> and the pre-formatted display text. Pure data
/// holder — XAML's <c>DisplayMemberPath="DisplayText"</c> property-resolves the
/// label without each consumer duplicating the formatting logic.
/// </summary>
public sealed class ProjectSelectorItem
{
    /// <summary>
    /// The constructor does not check the profile for null, so any placeholder entry has to be
    /// passed a null profile together with isNewProjectAction set to true.
    /// </summary>
    public ProjectSelectorItem(ProjectProfile profile, string displayText, bool isNewProjectAction)
    {
        Profile = profile;
        DisplayText = displayText;
        IsNewProjectAction = isNewProjectAction;
    }

    /// <summary>Null for the "+ New Project" placeholder entry, non-null for real profiles.</summary>
    public ProjectProfile Profile { get; }

    public string DisplayText { get; }

    /// <summary>
    /// Tests this flag, not Profile, to tell the placeholder from a real profile.
    /// </summary>
    public bool IsNewProjectAction { get; }
}
