/*
 * Immutable value-compared record of a patch phase, file and byte counts, rate and current file
 * name; CurrentFile defaults to empty.
 */
namespace Mirage.Launcher.Services;

public sealed record PatchProgress(
    PatchPhase Phase,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond,
    string CurrentFile = "");
