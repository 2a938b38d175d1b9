/*
 * Reads and writes the client's four sound volumes through two native exports that are resolved
 * once on first use. Read returns null and Write returns false when the export is missing, when
 * the native call reports failure, or when it throws. A missing export and any exception are
 * logged; a plain false result from the native call is not.
 */
using System;
using System.Runtime.InteropServices;

namespace Mirage.Launcher.Services;

public static class OptionSoundMco
{
    /// <summary>
    /// Public ceiling for callers. Read and Write pass values through without applying it.
    /// </summary>
    public const short MaxVolume = 50;

    public static Volumes? Read(string clientDirectory)
    {
        EnsureResolved();
        if (_read == null) { AppLog.Write("[OM-07]"); return null; }
        try
        {
            return _read(clientDirectory, out NativeVolumes volumes)
                ? new Volumes(volumes.Master, volumes.Music, volumes.Effects, volumes.Environment)
                : null;
        }
        catch (Exception exception) { AppLog.Write("[OM-05]", exception); return null; }
    }

    public static bool Write(string clientDirectory, Volumes values)
    {
        EnsureResolved();
        if (_write == null) { AppLog.Write("[OM-07]"); return false; }
        try
        {
            NativeVolumes volumes = new()
            {
                Master = values.Master,
                Music = values.Music,
                Effects = values.Effects,
                Environment = values.Environment,
            };
            return _write(clientDirectory, ref volumes);
        }
        catch (Exception exception) { AppLog.Write("[OM-06]", exception); return false; }
    }

    public readonly record struct Volumes(short Master, short Music, short Effects, short Environment);

    /// <summary>
    /// Four shorts in the order master, music, effects, environment. This order must match the
    /// native struct, which is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeVolumes
    {
        public short Master;
        public short Music;
        public short Effects;
        public short Environment;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool ReadDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        out NativeVolumes outVolumes);

    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool WriteDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        ref NativeVolumes volumes);

    private static ReadDelegate? _read;
    private static WriteDelegate? _write;
    private static bool _resolveAttempted;

    private static void EnsureResolved()
    {
        // The flag is set after both lookups regardless of their outcome, so a missing export
        // stays missing until the process restarts.
        if (_resolveAttempted) return;
        _read = LauncherGuard.ResolveExport<ReadDelegate>("OptionSoundMco_Read");
        _write = LauncherGuard.ResolveExport<WriteDelegate>("OptionSoundMco_Write");
        _resolveAttempted = true;
    }
}
