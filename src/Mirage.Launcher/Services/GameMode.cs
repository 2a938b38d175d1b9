namespace Mirage.Launcher.Services;

/// <summary>Which game the launcher starts.</summary>
public enum GameMode { PvE, PvP }

/// <summary>The phases a patch pass reports.</summary>
public enum PatchPhase { Fetching, Checking, Downloading, Done }
