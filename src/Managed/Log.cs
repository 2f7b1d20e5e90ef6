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
