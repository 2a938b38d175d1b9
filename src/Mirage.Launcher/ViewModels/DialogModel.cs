namespace Mirage.Launcher.ViewModels;

/// <summary>One dialog of the window's dialog layer; Done completes with true for the primary button.</summary>
public sealed class DialogModel
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string PrimaryLabel { get; init; } = "";
    public string? SecondaryLabel { get; init; }
    public bool PrimaryIsDanger { get; init; }
    /// <summary>A reference the player can copy, such as a crash id.</summary>
    public string? Code { get; init; }
    public bool HasSecondary => !string.IsNullOrEmpty(SecondaryLabel);
    public TaskCompletionSource<bool> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
