using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.Downloads;

/// <summary>
/// Downloads the objects of a distribution manifest from a content server. It
/// understands only the scheme described by
/// <see cref="IObjectDownloader"/>; where the manifest says the files go after
/// that belongs to the layers above.
/// </summary>
public sealed partial class HttpObjectDownloader : IObjectDownloader
{
    /// <summary>
    /// The size of one read and one written block.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// What an incomplete object is written under. The file has the final name
    /// the moment it is complete and the hash has been checked, so its name
    /// always means that the bytes are there and right.
    /// </summary>
    private const string PartSuffix = ".part";

    private readonly HttpClient _client;
    private readonly Uri _baseUri;
    private readonly ObjectDownloaderOptions _options;
    private readonly ILogger<HttpObjectDownloader> _logger;
    private readonly TimeProvider _time;
    private readonly SpeedLimiter _limiter;
    private readonly PauseController _pause = new();

    /// <summary>
    /// Creates a downloader that builds its own connection handler from
    /// <paramref name="options"/> and disposes it with itself.
    /// </summary>
    /// <param name="baseUri">
    /// The address the content paths are appended to; normally the content
    /// root of a distribution.
    /// </param>
    public HttpObjectDownloader(
        Uri baseUri,
        ObjectDownloaderOptions options,
        ILogger<HttpObjectDownloader> logger)
        : this(CreateDefaultHandler(options), disposeHandler: true,
            baseUri, options, logger, TimeProvider.System)
    {
    }

    /// <summary>
    /// Creates a downloader over an explicit message handler.
    /// </summary>
    /// <remarks>
    /// The configuration of the handler — redirects, decompression,
    /// connection timeout, pooling — must be what
    /// <see cref="CreateDefaultHandler"/> does, because it must carry the un-
    /// decompressed bodies that hash to the names.
    /// </remarks>
    /// <param name="disposeHandler">
    /// Whether disposing the downloader disposes <paramref name="handler"/>
    /// too. False for a handler that belongs to the application and must
    /// outlive the downloader.
    /// </param>
    public HttpObjectDownloader(
        HttpMessageHandler handler,
        bool disposeHandler,
        Uri baseUri,
        ObjectDownloaderOptions options,
        ILogger<HttpObjectDownloader> logger)
        : this(handler, disposeHandler, baseUri, options, logger, TimeProvider.System)
    {
    }

    internal HttpObjectDownloader(
        HttpMessageHandler handler,
        bool disposeHandler,
        Uri baseUri,
        ObjectDownloaderOptions options,
        ILogger<HttpObjectDownloader> logger,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(time);

        // Only http and https bases are accepted, matching what redirects may lead to.
        if (!baseUri.IsAbsoluteUri
            || (baseUri.Scheme != Uri.UriSchemeHttp
                && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(
                "The base address must be an absolute http or https URI.",
                nameof(baseUri));
        }

        options.Validate();

        _options = options;
        _logger = logger;
        _time = time;
        // The limiter uses the same time source as the rest of the downloader.
        _limiter = new SpeedLimiter(time);

        // Content paths are relative without a leading slash; a base address
        // without its trailing one would drop its last segment.
        _baseUri = baseUri.AbsoluteUri.EndsWith('/')
            ? baseUri
            : new Uri(baseUri.AbsoluteUri + "/");

        // The request timeout is infinite: a stalled transfer is bounded by
        // the idle timeout, which is applied around every send and every read.
        _client = new HttpClient(handler, disposeHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public bool IsPaused => _pause.IsPaused;

    public long? SpeedLimitBytesPerSecond
    {
        get => _limiter.BytesPerSecond;
        set => _limiter.BytesPerSecond = value;
    }

    /// <summary>
    /// The connection handler the application uses: manual redirects, no
    /// decompression, the configured connection timeout, no cookies, and
    /// pooled connections that last five minutes. Decompression stays off
    /// because the bytes received must be the bytes that hash to the name.
    /// </summary>
    public static SocketsHttpHandler CreateDefaultHandler(ObjectDownloaderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = options.ConnectTimeout,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
    }

    public void Pause()
    {
        _pause.Pause();
        LogPaused();
    }

    public void Resume()
    {
        _pause.Resume();
        LogResumed();
    }

    public async Task DownloadAsync(
        IReadOnlyList<ObjectRequest> objects,
        string targetDirectory,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);

        // Arguments are validated before the cancellation check, so a malformed list fails even
        // when the token is already cancelled.
        var jobs = CreateJobs(objects, Path.GetFullPath(targetDirectory));

        // A request that is already cancelled does nothing and does not
        // create the folder.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            Directory.CreateDirectory(targetDirectory);
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, targetDirectory);
        }

        // Duplicates are merged by now, so an object listed twice counts once in the total.
        var tracker = new ProgressTracker(jobs.Sum(j => j.Request.Size), _time);
        foreach (var job in jobs)
        {
            // How much an earlier attempt left, for the progress a caller sees
            // and for the average speed.
            job.SetCounted(tracker, MeasureOnDisk(job));
        }

        LogStarting(jobs.Count, tracker.BytesTotal, tracker.BytesDone);

        // One failure or the caller's cancellation stops every worker.
        using var stopAll = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var stopReporter = new CancellationTokenSource();
        var reporter = progress is null
            ? Task.CompletedTask
            : ReportLoopAsync(tracker, progress, stopReporter.Token);

        // Workers pull jobs from a shared queue, so a long object occupies one worker while the
        // others continue with the rest.
        var queue = new System.Collections.Concurrent.ConcurrentQueue<ObjectJob>(jobs);
        LauncherException? failure = null;
        // With an empty list no worker starts. The folder is still created, a final progress is
        // reported, and completion is logged.
        var workerCount = Math.Min(_options.Parallelism, jobs.Count);
        var workers = new Task[workerCount];

        for (var i = 0; i < workerCount; i++)
        {
            // Failures travel through the failure variable, not through the
            // task, so WhenAll needs no faulted or cancelled-task handling.
            workers[i] = Task.Run(async () =>
            {
                while (queue.TryDequeue(out var job))
                {
                    try
                    {
                        await DownloadObjectAsync(job, tracker, stopAll.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stopAll.IsCancellationRequested)
                    {
                        // The worker leaves without recording anything. The stop came either from
                        // another worker's failure, which is already recorded, or from the caller,
                        // whose token is checked again after all workers finish.
                        return;
                    }
                    catch (Exception exception)
                    {
                        // Failures that are not already a LauncherException are wrapped as Unknown
                        // and carry the final path of the object that failed.
                        var failed = exception as LauncherException
                            ?? new LauncherException(
                                FailureKind.Unknown,
                                $"Downloading {job.Request.Sha256} failed: {exception.Message}",
                                exception)
                            {
                                Path = job.FinalPath,
                            };

                        // Only the first worker to store its failure logs it. Later failures are
                        // dropped, and a repeated cancel below has no further effect.
                        if (Interlocked.CompareExchange(ref failure, failed, null) is null)
                        {
                            // The first failure wins and the rest are almost
                            // always its consequences: cancelling the sibling
                            // workers makes each of them throw as well.
                            LogObjectFailed(exception, job.Request.Sha256, failed.Kind);
                        }

                        await stopAll.CancelAsync().ConfigureAwait(false);
                        return;
                    }
                }
            });
        }

        await Task.WhenAll(workers).ConfigureAwait(false);
        // The reporter stops only after the workers have stopped, so no periodic report can follow
        // the final one.
        await stopReporter.CancelAsync().ConfigureAwait(false);
        await reporter.ConfigureAwait(false);

        // The final state is reported once everything stopped, so that it is
        // exact.
        progress?.Report(tracker.Snapshot(_pause.IsPaused));

        if (failure is not null)
        {
            // One failure ends everything, because there can be no good
            // installation without every file. The objects that reached disk
            // stay there, so a retry fetches only what is left.
            throw failure;
        }

        // A caller that cancels late — after the last worker finished — still
        // learns of it. What is on disk by then is complete and keeps its name;
        // the next run counts it present and verifies it without downloading.
        cancellationToken.ThrowIfCancellationRequested();

        LogCompleted(jobs.Count);
    }

    public void Dispose()
    {
        // Disposing the client disposes the handler only when the downloader was created with
        // disposeHandler set.
        _client.Dispose();
    }

    /// <summary>
    /// Merges objects listed twice, rejects two different sizes under one hash
    /// and rejects everything that is not lowercase hex.
    /// </summary>
    private static List<ObjectJob> CreateJobs(
        IReadOnlyList<ObjectRequest> objects,
        string directory)
    {
        var byHash = new Dictionary<string, ObjectJob>(StringComparer.Ordinal);

        foreach (var request in objects)
        {
            // A null entry is reported against the list as a whole.
            ArgumentNullException.ThrowIfNull(request, nameof(objects));

            if (!IsLowercaseSha256(request.Sha256))
            {
                throw new ArgumentException(
                    $"'{request.Sha256}' is not a lowercase SHA-256 in hex.",
                    nameof(objects));
            }

            ArgumentOutOfRangeException.ThrowIfNegative(request.Size, nameof(objects));

            // A second entry with the same hash and size is dropped, and the first entry's request
            // is kept.
            if (byHash.TryGetValue(request.Sha256, out var existing))
            {
                if (existing.Request.Size != request.Size)
                {
                    throw new ArgumentException(
                        $"Object {request.Sha256} is listed with two different sizes.",
                        nameof(objects));
                }
            }
            else
            {
                byHash.Add(request.Sha256, new ObjectJob(request, directory));
            }
        }

        return byHash.Values.ToList();
    }

    private static bool IsLowercaseSha256(string value)
        => value is not null
            && value.Length == 64
            && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// What an earlier run left for one object: the whole file under its
    /// final name, or the partial file, but never more than the object is long.
    /// </summary>
    private static long MeasureOnDisk(ObjectJob job)
    {
        try
        {
            var final = new FileInfo(job.FinalPath);
            // Matching length is enough for a starting figure, which only feeds progress. Whether
            // the content is right is decided by hashing.
            if (final.Exists && final.Length == job.Request.Size)
            {
                return job.Request.Size;
            }

            var part = new FileInfo(job.PartPath);
            if (part.Exists)
            {
                // Clamped so that an oversized partial file never pushes the done count past the
                // total. TransferAsync deletes such a file before it resumes.
                return Math.Min(part.Length, job.Request.Size);
            }
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            // A file that cannot be inspected counts as nothing on disk. The figure is only
            // progress, and the transfer meets the same error itself.
            return 0;
        }

        return 0;
    }

    private async Task ReportLoopAsync(
        ProgressTracker tracker,
        IProgress<DownloadProgress> progress,
        CancellationToken stop)
    {
        // Ticks follow the injected TimeProvider, the same one the tracker and the limiter use.
        using var timer = new PeriodicTimer(_options.ProgressInterval, _time);

        try
        {
            // A first report goes out at once instead of after one interval.
            progress.Report(tracker.Snapshot(_pause.IsPaused));

            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
            {
                progress.Report(tracker.Snapshot(_pause.IsPaused));
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Brings one object to disk: a final file that hashes right is kept; otherwise transfers are
    /// attempted until one completes. A pause ends the attempt and waits for Resume; a body that
    /// hashes wrong is fetched again from zero a bounded number of times; a network failure is
    /// retried after a growing delay up to the bound.
    /// </summary>
    private async Task DownloadObjectAsync(ObjectJob job, ProgressTracker tracker, CancellationToken cancellationToken)
    {
        await KeepOrDiscardFinalFileAsync(job, tracker, cancellationToken).ConfigureAwait(false);
        var integrityFailures = 0;
        var networkFailures = 0;
        while (!job.Completed)
        {
            await _pause.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
            var pauseToken = _pause.Token;
            try
            {
                await TransferAsync(job, tracker, pauseToken, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (pauseToken.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                LogPausedTransfer(job.Request.Sha256);
            }
            catch (IntegrityMismatchException exception)
            {
                // What was written cannot be trusted as a prefix, so the next attempt starts at zero.
                DeleteFile(job.PartPath);
                job.SetCounted(tracker, 0);
                if (++integrityFailures > _options.MaxIntegrityRetries)
                {
                    throw new LauncherException(FailureKind.Integrity,
                        $"Object {job.Request.Sha256} does not match its hash: {exception.Message}", exception)
                    {
                        Path = job.FinalPath,
                    };
                }

                LogIntegrityRetry(job.Request.Sha256, exception.Message);
            }
            catch (Exception exception) when (IsNetworkError(exception) && !cancellationToken.IsCancellationRequested)
            {
                if (++networkFailures >= _options.MaxNetworkAttempts)
                {
                    throw new LauncherException(FailureKind.Network,
                        $"Downloading {job.Request.Sha256} failed: {DescribeNetworkError(exception)}", exception)
                    {
                        Path = job.FinalPath,
                    };
                }

                var delay = _options.NetworkRetryDelay * Math.Pow(2, networkFailures - 1);
                LogNetworkRetry(exception, job.Request.Sha256, networkFailures, _options.MaxNetworkAttempts, delay);
                await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Decides whether a file already under the final name can stand for the object. It is kept
    /// only when both its size and its hash match; otherwise it is deleted and the object counts
    /// only its partial file.
    /// </summary>
    private async Task KeepOrDiscardFinalFileAsync(
        ObjectJob job,
        ProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        FileInfo final;

        try
        {
            final = new FileInfo(job.FinalPath);
            if (!final.Exists)
            {
                return;
            }
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, job.FinalPath);
        }

        // A file under the name only counts once it hashes to it. The hash is
        // what makes the name mean anything, and checking costs one local read
        // — far less than the download it can save.
        if (final.Length == job.Request.Size)
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await HashFileAsync(job.FinalPath, job.Request.Size, hasher, cancellationToken)
                .ConfigureAwait(false);

            if (Convert.ToHexStringLower(hasher.GetHashAndReset()) == job.Request.Sha256)
            {
                // Its partial counterpart is an older copy of this file;
                // leaving it would only invite a mix-up later.
                DeleteFile(job.PartPath);

                job.SetCounted(tracker, job.Request.Size);
                job.Completed = true;
                return;
            }
        }

        // Anything else under the name — another size or another hash — is
        // deleted and the object starts over.
        LogDiscardingFinal(job.Request.Sha256, final.Length);
        DeleteFile(job.FinalPath);
        // With the final file gone, MeasureOnDisk falls back to the partial file's length.
        job.SetCounted(tracker, MeasureOnDisk(job));
    }

    /// <summary>
    /// One attempt at one object: resume the partial file if it is valid,
    /// otherwise start from zero, stream the rest while hashing in order,
    /// check the result against the manifest's size and hash, and only then
    /// let the file have its name.
    /// </summary>
    private async Task TransferAsync(
        ObjectJob job,
        ProgressTracker tracker,
        CancellationToken pauseToken,
        CancellationToken cancellationToken)
    {
        // One token for this attempt: cancelled by the caller, by a pause, or
        // by the idle timeout.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, pauseToken);
        var token = attempt.Token;

        var expected = job.Request.Size;
        // Unlike MeasureOnDisk, a file error here ends the attempt, because the offset decides
        // what is requested.
        var offset = PartLength(job);

        if (offset > expected)
        {
            // The manifest decides what the file is. Larger than it means
            // another object wrote it under this name, or the file is broken;
            // either way resuming cannot be right.
            DeleteFile(job.PartPath);
            offset = 0;
        }

        // This replaces whatever the object counted before. With 700 counted earlier and 400 on
        // disk now, progress drops by 300.
        job.SetCounted(tracker, offset);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        if (offset > 0)
        {
            // The partial file is the prefix of the object, and hashing must
            // cover exactly that before the first byte from the wire is read.
            await HashFileAsync(job.PartPath, offset, hasher, token).ConfigureAwait(false);
        }

        // The partial file already holds the whole object, so no request is sent. A zero-byte
        // object with no partial file also ends here: offset 0 equals expected 0, and
        // CompleteObject creates the empty file.
        if (offset == expected)
        {
            CompleteObject(job, hasher);
            return;
        }

        using var response = await SendAsync(job, offset, attempt, token).ConfigureAwait(false);

        // A 206 is accepted only for a request that carried a range. For a request from zero, only
        // 200 gets past the checks below.
        if (response.StatusCode == HttpStatusCode.PartialContent && offset > 0)
        {
            // "Content-Range: bytes 12345-99999/99999" (RFC 9110 §14.4): the
            // first byte is what was asked for and the total is this object;
            // when the length is known it must match what the manifest says.
            // Checked before appending, because a wrong range is the difference
            // between continuing and hashing garbage.
            var range = response.Content.Headers.ContentRange;
            // A total of "*" leaves Length null and is accepted. From must still equal the offset
            // exactly.
            if (range is null
                || range.From != offset
                || (range.Length is not null && range.Length != expected))
            {
                throw new TransientDownloadException(
                    $"the server answered range {range} to a request from byte {offset}");
            }
        }
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            // The server ignored the range and sends the whole object. Every
            // byte from zero again is correct; saying so keeps the log honest.
            if (offset > 0)
            {
                LogRangeIgnored(job.Request.Sha256, offset);
                offset = 0;

                // The prefix hashed from the partial file is thrown away because the body starts
                // again at byte zero. OpenPartForWriting then cuts the file to zero, so the hash
                // and the file cover the same bytes again.
                hasher.GetHashAndReset();
            }
        }
        else
        {
            throw new TransientDownloadException(
                $"the server answered {(int)response.StatusCode} {response.ReasonPhrase}",
                response.StatusCode);
        }

        // With 1000 bytes expected and 400 on disk, the announced length must be 600. A body
        // without a length, such as a chunked one, is bounded by the check in CopyBodyAsync and
        // the short-body check below.
        var announced = response.Content.Headers.ContentLength;
        if (announced is not null && announced != expected - offset)
        {
            // An announced length must be exactly what is missing.
            throw new IntegrityMismatchException(
                $"the server announced {announced} bytes where {expected - offset} were expected");
        }

        var part = OpenPartForWriting(job, offset);

        try
        {
            // This matters after a range was ignored. With 400 of 1000 bytes on disk and a 200
            // answer, offset is now 0, and the object's share of the progress drops by 400 until
            // the body refills it.
            job.SetCounted(tracker, offset);

            offset = await CopyBodyAsync(
                job, tracker, response, part, hasher, offset, attempt, token).ConfigureAwait(false);

            try
            {
                // Flushed before the rename: the name promises that the bytes
                // are on disk and right, in that order. Cancellation is
                // disregarded — the last bytes are already accounted for, and
                // abandoning them would only leave an object that the next
                // attempt must fetch again for want of these few.
                await part.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (FailureClassifier.IsFileError(exception))
            {
                throw FailureClassifier.FileError(exception, job.PartPath);
            }
        }
        finally
        {
            await part.DisposeAsync();
        }

        if (offset < expected)
        {
            // The body ended early without an error; the next attempt resumes
            // from what is on disk.
            throw new TransientDownloadException(
                $"the connection ended at byte {offset} of {expected}");
        }

        CompleteObject(job, hasher);
    }

    /// <summary>
    /// Streams <paramref name="response"/> into <paramref name="part"/> from
    /// <paramref name="offset"/> until the body ends, counting and hashing as
    /// it goes, and returns the offset reached. A body longer than the object
    /// is an <see cref="IntegrityMismatchException"/>.
    /// </summary>
    private async Task<long> CopyBodyAsync(
        ObjectJob job,
        ProgressTracker tracker,
        HttpResponseMessage response,
        FileStream part,
        IncrementalHash hasher,
        long offset,
        CancellationTokenSource attempt,
        CancellationToken token)
    {
        var expected = job.Request.Size;
        // A rented array can be longer than requested; reads only ever fill the slice they name.
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);

        try
        {
            var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using (stream)
            {
                while (true)
                {
                    // The speed limiter decides how much to read per block.
                    var needed = _limiter.ChunkSize(BufferSize);

                    // The idle timeout cancels a read that waits too long for
                    // data; it is lifted again as soon as the read returns.
                    attempt.CancelAfter(_options.IdleTimeout);
                    var read = await stream
                        .ReadAsync(buffer.AsMemory(0, needed), token)
                        .ConfigureAwait(false);
                    // Once the read has returned, the next block's wait starts a fresh idle period
                    // instead of inheriting what is left of this one.
                    attempt.CancelAfter(Timeout.InfiniteTimeSpan);

                    if (read == 0)
                    {
                        // End of body — may be fewer bytes than the object;
                        // a short read is always resumed, never trusted.
                        return offset;
                    }

                    // Checked before the write, so no byte beyond the object's size ever reaches
                    // the partial file.
                    if (offset + read > expected)
                    {
                        throw new IntegrityMismatchException(
                            $"the server sent more than {expected} bytes");
                    }

                    try
                    {
                        // Separate from the connection's cancellation: these
                        // bytes are already off the wire, so abandoning the
                        // write would only make the next attempt fetch them
                        // again.
                        await part.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception exception) when (FailureClassifier.IsFileError(exception))
                    {
                        throw FailureClassifier.FileError(exception, job.PartPath);
                    }

                    // The bytes are hashed in the order they were written, so the hash always
                    // describes the file's contents up to offset.
                    hasher.AppendData(buffer, 0, read);
                    offset += read;

                    // Received bytes count only what came over the wire, for the speed figure. The
                    // line after it sets how much of the object is done.
                    tracker.AddReceived(read);
                    job.SetCounted(tracker, offset);

                    // The speed limit is applied after each block.
                    await _limiter.ConsumeAsync(read, token).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Asks for the object — from byte <paramref name="offset"/> when it is
    /// not zero — following the scheme's redirects by hand: at most
    /// <see cref="ObjectDownloaderOptions.MaxRedirects"/> of them, only to
    /// http or https, and no downgrade from https to http, which handler
    /// settings alone could not say.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        ObjectJob job, long offset, CancellationTokenSource attempt, CancellationToken token)
    {
        var hash = job.Request.Sha256;
        // A hash starting with "3f" is fetched from objects/3f/ followed by the full hash. The
        // hash is at least two characters long because CreateJobs accepted only 64.
        var uri = new Uri(_baseUri, $"objects/{hash[..2]}/{hash}");

        // hop counts redirects already followed. With MaxRedirects at 2, two are followed and a
        // third redirect answer fails.
        for (var hop = 0; ; hop++)
        {
            // A new request is built on every hop because an HttpRequestMessage cannot be sent
            // twice. The Range header and PrepareRequest are applied again for every new address.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }

            var prepare = _options.PrepareRequest;
            if (prepare is not null)
            {
                await prepare(request, token).ConfigureAwait(false);
            }

            // The idle timeout also bounds the wait for the response headers.
            attempt.CancelAfter(_options.IdleTimeout);
            var response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            attempt.CancelAfter(Timeout.InfiniteTimeSpan);

            if (!IsRedirect(response.StatusCode))
            {
                // The caller owns the response from here on; a redirect that
                // is not followed is disposed here instead.
                return response;
            }

            var location = response.Headers.Location;
            // Location is read before the redirect response is disposed.
            response.Dispose();

            if (location is null)
            {
                throw new TransientDownloadException($"redirect from {uri} has no location");
            }

            if (hop >= _options.MaxRedirects)
            {
                throw new TransientDownloadException(
                    $"more than {_options.MaxRedirects} redirects from {job.Request.Sha256}");
            }

            // A relative Location is resolved against the address that answered, not against the
            // base address.
            var target = location.IsAbsoluteUri ? location : new Uri(uri, location);

            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                throw new TransientDownloadException($"redirect to unsupported address {target}");
            }

            // SocketsHttpHandler refuses to downgrade when it follows
            // redirects itself; with AllowAutoRedirect off that check is ours.
            if (uri.Scheme == Uri.UriSchemeHttps && target.Scheme == Uri.UriSchemeHttp)
            {
                // The comparison is against the address of this hop, so https to https to http is
                // refused at the second hop.
                throw new TransientDownloadException($"refused redirect from https to http ({target})");
            }

            LogRedirect(uri, target);
            uri = target;
        }
    }

    /// <summary>
    /// The redirect statuses that are followed by hand.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode status)
        => status is HttpStatusCode.MovedPermanently
            or HttpStatusCode.Found
            or HttpStatusCode.SeeOther
            or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// Whether the failure is one of the network or of this connection, and
    /// so worth another attempt.
    /// </summary>
    private static bool IsNetworkError(Exception exception)
        => exception is HttpRequestException
            or IOException
            or SocketException
            or TimeoutException
            or OperationCanceledException
            or TransientDownloadException;

    /// <summary>
    /// What the log says of a network failure: a cancelled send or read
    /// stands for the idle timeout.
    /// </summary>
    private static string DescribeNetworkError(Exception exception)
        => exception is OperationCanceledException ? "no data arrived in time" : exception.Message;

    /// <summary>
    /// The length of the partial file, or zero when there is none.
    /// </summary>
    private static long PartLength(ObjectJob job)
    {
        try
        {
            var part = new FileInfo(job.PartPath);
            return part.Exists ? part.Length : 0;
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, job.PartPath);
        }
    }

    /// <summary>
    /// Opens the partial file for writing at <paramref name="offset"/>,
    /// cutting off whatever lies beyond it.
    /// </summary>
    private static FileStream OpenPartForWriting(ObjectJob job, long offset)
    {
        try
        {
            var stream = new FileStream(
                job.PartPath,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.None,
                0,
                FileOptions.Asynchronous);

            try
            {
                // Cuts off what lies beyond the offset, so the file holds
                // exactly the bytes that were hashed.
                stream.SetLength(offset);
                // After the cut the position is the end of the file, and the first body byte lands
                // exactly at offset.
                stream.Position = offset;
                return stream;
            }
            catch
            {
                // The descriptor must not live to the garbage collector: on
                // Windows that would keep the file locked.
                stream.Dispose();
                throw;
            }
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, job.PartPath);
        }
    }

    /// <summary>
    /// Feeds <paramref name="length"/> bytes from the start of
    /// <paramref name="path"/> into <paramref name="hasher"/> one block at a
    /// time, so the memory does not grow with the size of the object.
    /// </summary>
    private static async Task HashFileAsync(
        string path,
        long length,
        IncrementalHash hasher,
        CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);

        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                0,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            var remaining = length;
            while (remaining > 0)
            {
                var read = await stream
                    .ReadAsync(buffer.AsMemory(
                        0,
                        (int)Math.Min(buffer.Length, remaining)),
                        cancellationToken)
                    .ConfigureAwait(false);

                // The file shrank while being read; the hash could not cover
                // the bytes that were asked for.
                if (read == 0)
                {
                    throw new IOException($"{path} became shorter while it was read.");
                }

                hasher.AppendData(buffer, 0, read);
                remaining -= read;
            }
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, path);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The hash of what was written is compared with the manifest's value
    /// before the file gets its name.
    /// </summary>
    private static void CompleteObject(ObjectJob job, IncrementalHash hasher)
    {
        var hash = Convert.ToHexStringLower(hasher.GetHashAndReset());
        if (hash != job.Request.Sha256)
        {
            throw new IntegrityMismatchException($"the data hashes to {hash}");
        }

        try
        {
            // An object of zero bytes writes nothing on the wire and creates
            // no part file; without this its name would never appear.
            if (job.Request.Size == 0 && !File.Exists(job.PartPath))
            {
                File.WriteAllBytes(job.PartPath, []);
            }

            // overwrite lets the rename replace a file left under the final name. The hash has
            // already been checked at this point.
            File.Move(job.PartPath, job.FinalPath, overwrite: true);
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, job.FinalPath);
        }

        job.Completed = true;
    }

    private static void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (FailureClassifier.IsFileError(exception))
        {
            throw FailureClassifier.FileError(exception, path);
        }
    }

    private sealed class ObjectJob
    {
        public ObjectJob(ObjectRequest request, string directory)
        {
            Request = request;
            FinalPath = Path.Combine(directory, request.Sha256);
            PartPath = Path.Combine(directory, request.Sha256 + PartSuffix);
        }

        public ObjectRequest Request { get; }

        public string FinalPath { get; }

        public string PartPath { get; }

        public bool Completed { get; set; }

        private long Counted { get; set; }

        /// <summary>
        /// Replaces what this object contributed to the progress figures with
        /// <paramref name="bytes"/>; the tracker receives only the difference
        /// from what it was last told.
        /// </summary>
        public void SetCounted(ProgressTracker tracker, long bytes)
        {
            // With 400 counted, setting 1000 adds 600 and setting 0 subtracts 400. Repeating the
            // same value adds nothing.
            tracker.AddDone(bytes - Counted);
            Counted = bytes;
        }
    }

    private sealed class IntegrityMismatchException(string message) : Exception(message);

    /// <summary>
    /// A failure of this one connection that another is worth trying: a status
    /// the scheme does not know, or a body that disagrees with itself.
    /// </summary>
    private sealed class TransientDownloadException(string message, HttpStatusCode? status = null)
        : Exception(message)
    {
        public HttpStatusCode? Status { get; } = status;
    }

    #region Log

    [LoggerMessage(Level = LogLevel.Information, Message = "Downloading {Count} objects, {Total} bytes, {Done} already on disk")]
    private partial void LogStarting(int count, long total, long done);

    [LoggerMessage(Level = LogLevel.Information, Message = "Downloaded {Count} objects")]
    private partial void LogCompleted(int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Downloads paused")]
    private partial void LogPaused();

    [LoggerMessage(Level = LogLevel.Information, Message = "Downloads resumed")]
    private partial void LogResumed();

    [LoggerMessage(Level = LogLevel.Debug, Message = "Transfer of {Sha256} stopped for a pause; it continues with a range request")]
    private partial void LogPausedTransfer(string sha256);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Object {Sha256} failed its check ({Reason}); fetching it again from zero")]
    private partial void LogIntegrityRetry(string sha256, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Object {Sha256} attempt {Attempt} of {MaxAttempts} failed; retrying in {Delay}")]
    private partial void LogNetworkRetry(Exception exception, string sha256, int attempt, int maxAttempts, TimeSpan delay);

    [LoggerMessage(Level = LogLevel.Error, Message = "Object {Sha256} failed as {Kind}")]
    private partial void LogObjectFailed(Exception exception, string sha256, FailureKind kind);

    [LoggerMessage(Level = LogLevel.Information, Message = "Object {Sha256}: server ignored the range from byte {Offset}; starting from zero")]
    private partial void LogRangeIgnored(string sha256, long offset);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Object {Sha256}: existing file of {Length} bytes does not match; downloading again")]
    private partial void LogDiscardingFinal(string sha256, long length);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Redirect from {From} to {To}")]
    private partial void LogRedirect(Uri from, Uri to);

    #endregion
}
