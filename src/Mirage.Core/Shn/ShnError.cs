namespace Mirage.Core.Shn;

/// <summary>A table that can't be read or written as given.</summary>
public sealed class ShnError(string message) : Exception(message);
