namespace JalriRel.Models;

/// <summary>
/// An entry in the simulator's activity log.
/// </summary>
public sealed class LogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public LogLevel Level { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Display text. Multi-line messages get the timestamp/level prefix only on the
    /// first line, with following lines indented to match the prefix width.
    /// </summary>
    public string FormattedLine
    {
        get
        {
            // Millisecond timestamp and a four-character level tag give every line a prefix of the
            // same width.
            var prefix = $"[{Timestamp:HH:mm:ss.fff}] [{LevelTag}] ";
            if (!Message.Contains('\n', StringComparison.Ordinal))
                return prefix + Message;
            // Continuation lines are indented by the prefix width so multi-line messages align
            // under the first line.
            var indent = new string(' ', prefix.Length);
            return prefix + Message.Replace("\n", "\n" + indent, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Tags are padded to four characters so the columns line up.
    /// </summary>
    private string LevelTag => Level switch
    {
        LogLevel.Info    => "INFO",
        LogLevel.Success => "OK  ",
        LogLevel.Warning => "WARN",
        LogLevel.Error   => "ERR ",
        LogLevel.Sent    => "SEND",
        LogLevel.Received => "RECV",
        _ => "    "
    };
}
