namespace DalvaFen.Core.Shell.Logging;

using System.Globalization;
using System.Text;

/// <summary>
/// An <see cref="ILoggerProvider"/> that appends one line per entry to a file named by UTC
/// day, and keeps the last <see cref="RetainedDays"/> days on disk.
/// </summary>
/// <remarks>
/// The day's file is opened in shared mode and kept open, and every entry is flushed as it is
/// written. A new day closes the previous file and deletes the files that fell out of the
/// retained days; <see cref="IDisposable.Dispose"/> closes the current one.
///
/// An exception from a write is swallowed: a log that cannot be written must never bring the
/// launcher down.
/// </remarks>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// The prefix of every log file created here, so that only those files are ever deleted.
    /// </summary>
    public const string FilePrefix = "launcher-";

    /// <summary>
    /// The extension of every log file created here.
    /// </summary>
    public const string FileExtension = ".log";

    /// <summary>
    /// Days of log kept on disk, counting the file being written.
    /// </summary>
    public const int RetainedDays = 7;

    private const string DateFormat = "yyyyMMdd";

    private readonly string _directory;

    private readonly TimeProvider _timeProvider;

    private readonly LogLevel _minimumLevel;

    private readonly Lock _gate = new();

    private StreamWriter? _writer;

    private DateOnly _writerDay;

    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RollingFileLoggerProvider"/> class.
    /// </summary>
    /// <param name="directory">The directory the files are written into; created on demand.</param>
    /// <param name="timeProvider">Where the current time and the current day come from.</param>
    /// <param name="minimumLevel">The least severe entry that is written.</param>
    public RollingFileLoggerProvider(
        string directory,
        TimeProvider timeProvider,
        LogLevel minimumLevel = LogLevel.Information)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(timeProvider);

        this._directory = directory;
        this._timeProvider = timeProvider;
        this._minimumLevel = minimumLevel;
    }

    /// <summary>
    /// Gets the file name the given UTC day is written into.
    /// </summary>
    public static string FileNameFor(DateOnly utcDay)
    {
        return FilePrefix + utcDay.ToString(DateFormat, CultureInfo.InvariantCulture) + FileExtension;
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(this, categoryName);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (this._gate)
        {
            this._disposed = true;
            this.CloseWriter();
        }
    }

    /// <summary>
    /// Whether the provider writes entries of the given level.
    /// </summary>
    internal bool IsEnabled(LogLevel level)
    {
        // LogLevel.None has the highest value, so without this check it would pass any minimum.
        return level != LogLevel.None && level >= this._minimumLevel;
    }

    /// <summary>
    /// Appends one entry. Never throws: a log that cannot be written must not stop the launcher.
    /// </summary>
    internal void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // The time and the line are built outside the lock, so only the file write is serialized.
        DateTimeOffset now = this._timeProvider.GetUtcNow();
        string line = FormatLine(now, level, category, message, exception);

        lock (this._gate)
        {
            // Entries after Dispose are dropped rather than reopening a file.
            if (this._disposed)
            {
                return;
            }

            try
            {
                // The file comes from the entry's own UTC time. An entry stamped just before
                // midnight UTC goes into that day's file even if written after it.
                StreamWriter writer = this.WriterFor(DateOnly.FromDateTime(now.UtcDateTime));
                writer.Write(line);
                // Flushed per entry so each line reaches the file as it is logged, where a reader
                // sharing the file can see it.
                writer.Flush();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The broken handle is dropped so the next write reopens the file.
                this.CloseWriter();
            }
        }
    }

    internal static string FormatLine(
        DateTimeOffset utcNow,
        LogLevel level,
        string category,
        string message,
        Exception? exception)
    {
        StringBuilder builder = new(capacity: 128);
        // Invariant culture and a literal 'Z' keep the timestamp format the same on every machine.
        builder.Append(utcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
               .Append(" [")
               .Append(LevelCode(level))
               .Append("] ")
               .Append(category)
               .Append(": ")
               .Append(message)
               .Append(Environment.NewLine);

        if (exception is not null)
        {
            // The exception's ToString follows on its own lines, including its stack trace and
            // inner exceptions.
            builder.Append(exception).Append(Environment.NewLine);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Any value outside the named levels is written as "???" instead of throwing.
    /// </summary>
    private static string LevelCode(LogLevel level) =>
        level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???",
        };

    private StreamWriter WriterFor(DateOnly day)
    {
        // The open writer is reused until the UTC day changes.
        if (this._writer is not null && day == this._writerDay)
        {
            return this._writer;
        }

        this.CloseWriter();
        // Created on every open, so a directory removed while running is made again.
        Directory.CreateDirectory(this._directory);

        // Append continues an existing file for the same day after a restart. The sharing flags
        // let other readers, writers and deleters open the file while it is held.
        FileStream stream = new(
            Path.Combine(this._directory, FileNameFor(day)),
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);

        // No BOM, so appending to an existing file never puts byte-order marks mid-file.
        this._writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        this._writerDay = day;

        // Pruning runs only when a file is opened, that is on the first write and on each new day.
        this.DeleteExpired(day);
        return this._writer;
    }

    private void DeleteExpired(DateOnly today)
    {
        // With RetainedDays 7 and today as day D, oldest is D−6, so days D−6 through D stay and
        // make seven files.
        DateOnly oldest = today.AddDays(-(RetainedDays - 1));
        string[] files;
        try
        {
            files = Directory.EnumerateFiles(this._directory, FilePrefix + "*" + FileExtension).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (string file in files)
        {
            ReadOnlySpan<char> name = Path.GetFileNameWithoutExtension(file);
            // Only names whose part after the prefix is exactly yyyyMMdd are considered. Any other
            // file matching the pattern is left alone.
            if (!DateOnly.TryParseExact(
                    name[FilePrefix.Length..],
                    DateFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateOnly day))
            {
                continue;
            }

            if (day >= oldest)
            {
                continue;
            }

            try
            {
                // The read-only attribute is cleared so it does not block the delete.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file still in use is left for a later pass.
            }
        }
    }

    private void CloseWriter()
    {
        try
        {
            this._writer?.Dispose();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nothing left to release; the handle is lost either way.
        }

        this._writer = null;
    }

    private sealed class FileLogger : ILogger
    {
        private readonly RollingFileLoggerProvider _provider;

        private readonly string _category;

        public FileLogger(RollingFileLoggerProvider provider, string category)
        {
            this._provider = provider;
            this._category = category;
        }

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel) => this._provider.IsEnabled(logLevel);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!this.IsEnabled(logLevel))
            {
                return;
            }

            ArgumentNullException.ThrowIfNull(formatter);

            // Scopes are not written.
            this._provider.Write(logLevel, this._category, formatter(state, exception), exception);
        }
    }
}
