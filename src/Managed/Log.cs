namespace Managed;

public enum LogType
{
    Info,
    Error,
    /// <summary>
    /// Status is explicitly 3, leaving 2 unused.
    /// </summary>
    Status = 3
}

public enum LogLevel
{
    Errors,
    All,
    None
}

/// <summary>
/// Writes one line a message to standard error, marked with its type, when Level lets the type through.
/// </summary>
public static class Log
{
    public static LogLevel Level { get; set; } = LogLevel.All;

    public static void Info(string message)
    {
        Write(LogType.Info, message);
    }

    public static void Status(string message)
    {
        Write(LogType.Status, message);
    }

    public static void Error(string message)
    {
        Write(LogType.Error, message);
    }

    static void Write(LogType type, string message)
    {
        if (Level == LogLevel.All || (Level == LogLevel.Errors && type == LogType.Error))
        {
            Console.Error.WriteLine($"{type}: {message}");
        }
    }
}
