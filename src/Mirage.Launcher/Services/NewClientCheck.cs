/*
 * Inspects the new client's log after it exits, then writes or removes a per-user marker file that
 * records a renderer failure. It also lists display adapter names from the registry. AfterExit
 * reads the log tail through Tail, asks NewClientHealth for a verdict and then updates the marker.
 * FailedBefore reports whether that marker exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Mirage.Core.Runtime;

namespace Mirage.Launcher.Services;

public static class NewClientCheck
{
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage",
        "new-client-gpu.txt");

    /// <summary>
    /// Judges the last 200 non-empty log lines. A RendererFailed verdict writes the marker with a UTC
    /// timestamp. Otherwise the marker is removed only when a renderer-up line appears, so an
    /// inconclusive run keeps an earlier failure flag.
    /// </summary>
    public static NewClientHealth.Verdict AfterExit(string logPath)
    {
        try
        {
            List<string> tail = Tail(logPath, 200);
            NewClientHealth.Verdict verdict = NewClientHealth.Judge(tail);

            if (verdict == NewClientHealth.Verdict.RendererFailed)
            {
                AppLog.Write("[NC-11]");
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                File.WriteAllText(MarkerPath, "failed " + DateTime.UtcNow.ToString("u"));
            }
            else
                if (tail.Any(line => NewClientHealth.RendererUp.Any(up => line.Contains(up, StringComparison.Ordinal))) && File.Exists(MarkerPath))
                    File.Delete(MarkerPath);

            return verdict;
        }
        catch (Exception exception)
        {
            AppLog.Write("[NC-04]", exception);
            // Any exception from reading the log, judging it or updating the marker is logged and
            // reported as Inconclusive.
            return NewClientHealth.Verdict.Inconclusive;
        }
    }

    public static bool FailedBefore()
    {
        // An exception while checking counts as no earlier failure.
        try { return File.Exists(MarkerPath); }
        catch { return false; }
    }

    public static List<string> AdapterNames()
    {
        List<string> names = new();
        // Reads DriverDesc only from the fixed subkeys 0000 through 0009. Missing keys, empty
        // values and access errors are skipped, so the list can be empty.
        for (int index = 0; index < 10; index++)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\" + index.ToString("D4"));
                string name = key?.GetValue("DriverDesc")?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            catch { }
        }

        return names;
    }

    private static List<string> Tail(string path, int count)
    {
        if (!File.Exists(path)) return new List<string>();

        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Reads at most the final 64 KiB, so a 10 KiB log is read from offset 0 and the 200-line
        // tail comes from that window.
        stream.Seek(Math.Max(0, stream.Length - 64 * 1024), SeekOrigin.Begin);

        using StreamReader reader = new(stream, Encoding.UTF8);
        List<string> lines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToList();
        // Blank lines are dropped before counting. With 250 kept lines, this returns the range
        // that starts at index 50.
        return lines.Count > count ? lines.GetRange(lines.Count - count, count) : lines;
    }
}
