using System;
using System.Diagnostics;

namespace AlteVex;

public static class DebugHelper
{
    public static void Log(string message)
    {
        Write("INFO", message);
    }

    public static void LogSuccess(string message)
    {
        Write("SUCCESS", message);
    }

    public static void LogWarning(string message)
    {
        Write("WARNING", message);
    }

    public static void LogError(string message)
    {
        Write("ERROR", message);
    }

    private static void Write(string level, string message)
    {
        var line = $"[{level}] {message}";
        Debug.WriteLine(line);
        Console.WriteLine(line);
    }
}
