namespace Mirage.Launcher.ViewModels;

/// <summary>A display mode offered in the settings.</summary>
public sealed record ResolutionOption(int Width, int Height)
{
    public override string ToString() => $"{Width} × {Height}";
}

/// <summary>A row of the account picker.</summary>
public sealed record AccountRow(string Account, bool IsSelected);

public enum ServerState { Checking, Online, Offline, Maintenance, Unreachable }

public enum PatchState { Connecting, Checking, Downloading, Paused, Retrying, Ready, Starting, Failed, SelfUpdating }
