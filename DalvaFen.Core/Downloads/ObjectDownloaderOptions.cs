namespace DalvaFen.Core.Downloads;

/// <summary>How <see cref="HttpObjectDownloader"/> connects, waits, retries and reports.</summary>
public sealed class ObjectDownloaderOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a send or a read may wait for data before the attempt counts as a network failure.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How many objects download at once.</summary>
    public int Parallelism { get; init; } = 4;

    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    public int MaxRedirects { get; init; } = 5;

    /// <summary>An optional hook run on every request before it is sent, on every redirect hop too.</summary>
    public Func<HttpRequestMessage, CancellationToken, Task>? PrepareRequest { get; init; }

    /// <summary>Attempts at one object before a network failure ends the download.</summary>
    public int MaxNetworkAttempts { get; init; } = 5;

    /// <summary>The wait after the first network failure; it doubles with each further one.</summary>
    public TimeSpan NetworkRetryDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How many times an object that hashes wrong is fetched again from zero.</summary>
    public int MaxIntegrityRetries { get; init; } = 2;

    /// <exception cref="ArgumentOutOfRangeException">A value that cannot work.</exception>
    public void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ConnectTimeout, TimeSpan.Zero, nameof(ConnectTimeout));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(IdleTimeout, TimeSpan.Zero, nameof(IdleTimeout));
        ArgumentOutOfRangeException.ThrowIfLessThan(Parallelism, 1, nameof(Parallelism));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ProgressInterval, TimeSpan.Zero, nameof(ProgressInterval));
        ArgumentOutOfRangeException.ThrowIfNegative(MaxRedirects, nameof(MaxRedirects));
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxNetworkAttempts, 1, nameof(MaxNetworkAttempts));
        ArgumentOutOfRangeException.ThrowIfLessThan(NetworkRetryDelay, TimeSpan.Zero, nameof(NetworkRetryDelay));
        ArgumentOutOfRangeException.ThrowIfNegative(MaxIntegrityRetries, nameof(MaxIntegrityRetries));
    }
}
