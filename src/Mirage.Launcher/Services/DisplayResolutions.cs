/*
 * Lists the distinct screen sizes a display reports through the Win32 EnumDisplaySettings
 * functions, largest area first. GetSupportedResolutions adds the current mode first, then each
 * enumerated mode from two passes. Non-positive and repeated sizes are dropped before the final
 * sort.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mirage.Launcher.Services;

/// <summary>
/// تعدد وضعيات العرض الصحيحة.
/// </summary>
public static class DisplayResolutions
{
    /// <summary>يعرض كل وضعيات برنامج التشغيل، ومنها ما لا تقبله الشاشة، فلا يُستعمل في القائمة.</summary>
    private const uint EDS_RAWMODE = 0x00000002;
    private const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// Upper bound on mode indexes per pass; enumeration normally stops earlier when the API
    /// returns 0.
    /// </summary>
    private const int MaxModesToScan = 4096;

    /// <summary>
    /// Must match the native ANSI structure field for field, because the API writes into it by
    /// offset. Only dmPelsWidth and dmPelsHeight are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public short dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsExA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int EnumDisplaySettingsEx(string? deviceName, int modeNum, ref DEVMODE devMode, uint flags);

    private static DEVMODE NewMode()
    {
        var m = new DEVMODE();
        // Filling both strings with 32 NUL characters gives the fixed 32-byte buffers, and dmSize
        // tells the API how large the structure is.
        m.dmDeviceName = new string('\0', 32);
        m.dmFormName = new string('\0', 32);
        m.dmSize = (short)Marshal.SizeOf(m);
        return m;
    }

    /// <summary>
    /// جميع الأبعاد التي تقبلها الشاشة مرتّبة من الأكبر إلى الأصغر، بلا تكرار.
    /// </summary>
    /// <param name="deviceName">اسم الشاشة (DISPLAY1 مثلاً)، أو <c>null</c> للشاشة الأساسية.</param>
    public static IReadOnlyList<(int Width, int Height)> GetSupportedResolutions(string? deviceName = null)
    {
        // The set filters duplicates while the list keeps insertion order until the sort. Modes
        // differing only in refresh rate or colour depth collapse into one size.
        var seen = new HashSet<(int, int)>();
        var list = new List<(int, int)>();

        void Add(int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            if (seen.Add((w, h))) list.Add((w, h));
        }

        var cur = NewMode();
        // ENUM_CURRENT_SETTINGS reads the mode in use now; a zero return means failure and adds
        // nothing.
        if (EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref cur) != 0)
            Add(cur.dmPelsWidth, cur.dmPelsHeight);

        var mode = NewMode();
        // Mode indexes are queried from 0 upward until the API returns 0.
        for (int i = 0; i < MaxModesToScan; i++)
        {
            if (EnumDisplaySettings(deviceName, i, ref mode) == 0)
                break;
            Add(mode.dmPelsWidth, mode.dmPelsHeight);
        }

        var raw = NewMode();
        for (int i = 0; i < MaxModesToScan; i++)
        {
            // This pass repeats the scan without EDS_RAWMODE, which would add driver modes the
            // monitor cannot show; sizes already seen are skipped.
            if (EnumDisplaySettingsEx(deviceName, i, ref raw, 0) == 0)
                break;
            Add(raw.dmPelsWidth, raw.dmPelsHeight);
        }

        // Sorts by pixel count, descending: 1920x1080 (2,073,600) comes before 1600x900
        // (1,440,000). The sort is not stable, so sizes with equal area have no guaranteed order.
        list.Sort((a, b) => (b.Item1 * b.Item2).CompareTo(a.Item1 * a.Item2));
        return list;
    }
}
