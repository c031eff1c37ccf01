// Stand-in for Jotunn's logger: writes to the console and keeps the lines for the host to read.
using System;
using System.Collections.Generic;

namespace Jotunn;

/// <summary>Logs at four levels; Lines holds everything logged since the last Chainloader.Reset.</summary>
public static class Logger
{
    private static readonly List<string> s_lines = new List<string>();

    /// <summary>Host-facing: every line logged so far, as "[Level] text".</summary>
    public static IReadOnlyList<string> Lines
    {
        get
        {
            lock (s_lines)
            {
                return s_lines.ToArray();
            }
        }
    }

    public static void LogError(object data) => Write("Error", data);

    public static void LogWarning(object data) => Write("Warning", data);

    public static void LogInfo(object data) => Write("Info", data);

    internal static void Clear()
    {
        lock (s_lines)
        {
            s_lines.Clear();
        }
    }

    private static void Write(string level, object data)
    {
        string line = "[" + level + "] " + data;
        lock (s_lines)
        {
            s_lines.Add(line);
        }
        System.Console.WriteLine(line);
    }
}
