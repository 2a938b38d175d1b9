/*
 * Reads and writes the client's resolution and display options through native exports that are
 * looked up on first use. It converts between the managed OptionExtras record and byte-level
 * structs. Each public method calls EnsureResolved, then logs and returns null or false when its
 * export is missing. It also returns null or false when the native call reports failure or throws.
 * The four delegates are resolved independently, so one missing export disables only its own
 * method.
 */
using System;
using System.Runtime.InteropServices;

namespace Mirage.Launcher.Services;

public static class OptionMco
{

    public static (short Width, short Height)? ReadResolution(string clientDirectory)
    {
        EnsureResolved();
        if (_read == null) { AppLog.Write("[OM-07]"); return null; }
        // The out struct is used only when the native call returns true; otherwise the caller gets
        // null.
        try { return _read(clientDirectory, out NativeResolution resolution) ? (resolution.Width, resolution.Height) : null; }
        catch (Exception exception) { AppLog.Write("[OM-01]", exception); return null; }
    }

    public static bool WriteResolution(string clientDirectory, short width, short height)
    {
        EnsureResolved();
        if (_write == null) { AppLog.Write("[OM-07]"); return false; }
        try { return _write(clientDirectory, width, height); }
        catch (Exception exception) { AppLog.Write("[OM-02]", exception); return false; }
    }

    public static OptionExtras? ReadExtras(string clientDirectory)
    {
        EnsureResolved();
        if (_readExtras == null) { AppLog.Write("[OM-07]"); return null; }
        try
        {
            // Each flag byte maps to true when it is nonzero, so a native 2 also reads as enabled.
            // CharacterShadow is passed through as a short.
            return _readExtras(clientDirectory, out NativeExtras extras)
                ? new OptionExtras(extras.CharacterShadow, extras.CharacterOutline != 0, extras.Fullscreen != 0,
                    extras.Antialiasing != 0, extras.GlowEffect != 0, extras.ScreenVibration != 0,
                    extras.CharacterEffect != 0, extras.ShowInterface != 0)
                : null;
        }
        catch (Exception exception) { AppLog.Write("[OM-03]", exception); return null; }
    }

    public static bool WriteExtras(string clientDirectory, OptionExtras values)
    {
        EnsureResolved();
        if (_writeExtras == null) { AppLog.Write("[OM-07]"); return false; }
        try
        {
            // Flags are written back as exactly 0 or 1.
            NativeExtras extras = new()
            {
                CharacterShadow = values.CharacterShadow,
                CharacterOutline = (byte)(values.CharacterOutline ? 1 : 0),
                Fullscreen = (byte)(values.Fullscreen ? 1 : 0),
                Antialiasing = (byte)(values.Antialiasing ? 1 : 0),
                GlowEffect = (byte)(values.GlowEffect ? 1 : 0),
                ScreenVibration = (byte)(values.ScreenVibration ? 1 : 0),
                CharacterEffect = (byte)(values.CharacterEffect ? 1 : 0),
                ShowInterface = (byte)(values.ShowInterface ? 1 : 0),
            };
            return _writeExtras(clientDirectory, ref extras);
        }
        catch (Exception exception) { AppLog.Write("[OM-04]", exception); return false; }
    }

    /// <summary>
    /// Managed view of the extras: the shadow value stays a short, and the seven byte flags become
    /// bools.
    /// </summary>
    public readonly record struct OptionExtras(
        short CharacterShadow,
        bool CharacterOutline,
        bool Fullscreen,
        bool Antialiasing,
        bool GlowEffect,
        bool ScreenVibration,
        bool CharacterEffect,
        bool ShowInterface);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeResolution
    {
        public short Width;
        public short Height;
    }

    /// <summary>
    /// Sequential layout with a short followed by seven bytes. Field order must match the native
    /// struct, because it is passed by position and not by name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeExtras
    {
        public short CharacterShadow;
        public byte CharacterOutline;
        public byte Fullscreen;
        public byte Antialiasing;
        public byte GlowEffect;
        public byte ScreenVibration;
        public byte CharacterEffect;
        public byte ShowInterface;
    }

    /// <summary>
    /// I1 marshals the return value as a single byte, and LPWStr passes the directory as a UTF-16
    /// string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool ReadDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        out NativeResolution outResolution);

    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool WriteDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        short width,
        short height);

    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool ReadExtrasDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        out NativeExtras outExtras);

    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool WriteExtrasDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        ref NativeExtras extras);

    private static ReadDelegate? _read;
    private static WriteDelegate? _write;
    private static ReadExtrasDelegate? _readExtras;
    private static WriteExtrasDelegate? _writeExtras;
    private static bool _resolveAttempted;

    private static void EnsureResolved()
    {
        // The flag is set after all four lookups, whatever their result, so a missing export is
        // not looked up again for the rest of the process.
        if (_resolveAttempted) return;
        _read = LauncherGuard.ResolveExport<ReadDelegate>("OptionMco_Read");
        _write = LauncherGuard.ResolveExport<WriteDelegate>("OptionMco_Write");
        _readExtras = LauncherGuard.ResolveExport<ReadExtrasDelegate>("OptionMco_ReadExtras");
        _writeExtras = LauncherGuard.ResolveExport<WriteExtrasDelegate>("OptionMco_WriteExtras");
        _resolveAttempted = true;
    }
}
