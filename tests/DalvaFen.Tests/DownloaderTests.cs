/*
 * Exercises the HTTP object downloader against a fake message handler whose answer function builds
 * each response from the request and a running call count. Each test gets its own temporary folder
 * and 40,000 random bytes, and the SHA-256 hex of those bytes names the finished file and its
 * ".part" sibling. The tests cover resuming with a Range header, integrity and network retries,
 * redirect rules, pause and resume during a transfer, and the speed limiter on a fake clock.
 * Dispose deletes the folder after each test.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using DalvaFen.Core.Downloads;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DalvaFen.Tests;

public class DownloaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalvafen-dl-").FullName;
    private readonly byte[] _content = RandomNumberGenerator.GetBytes(40_000);

    /// <summary>
    /// Recomputed on every access; it is both the expected hash and the final file name.
    /// </summary>
    private string Sha => Convert.ToHexStringLower(SHA256.HashData(_content));

    private ObjectRequest Request => new(Sha, _content.Length);

    private string Final => Path.Combine(_folder, Sha);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A zero retry delay keeps the retry tests fast. Two integrity retries plus the first try give
    /// the three attempts the integrity test expects, and MaxRedirects of 2 sets the bound the
    /// redirect test reaches.
    /// </summary>
    private HttpObjectDownloader Downloader(Func<HttpRequestMessage, int, HttpResponseMessage> answer, string host = "http://host/",
        int integrityRetries = 2, int networkAttempts = 3) =>
        new(new Handler(answer), true, new Uri(host), new ObjectDownloaderOptions
        {
            MaxIntegrityRetries = integrityRetries,
            MaxNetworkAttempts = networkAttempts,
            NetworkRetryDelay = TimeSpan.Zero,
            MaxRedirects = 2,
        }, NullLogger<HttpObjectDownloader>.Instance, TimeProvider.System);

    /// <summary>
    /// For a partial body the Content-Range covers from to the last byte: with 40,000 bytes and
    /// from 15,000 it reads 15000-39999/40000 and the body starts at byte 15,000. When content is
    /// supplied, bytes is used only for that header.
    /// </summary>
    private HttpResponseMessage Body(byte[] bytes, long from = 0, bool partial = false, HttpContent? content = null)
    {
        var response = new HttpResponseMessage(partial ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = content ?? new ByteArrayContent(bytes[(int)from..]),
        };
        if (partial)
        {
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        }

        return response;
    }

    /// <summary>
    /// Acts like a server that honours Range: it sends 206 from the requested start, or 200 with
    /// the whole body when there is no Range header.
    /// </summary>
    private HttpResponseMessage Ranged(HttpRequestMessage request) =>
        request.Headers.Range?.Ranges.First().From is { } from ? Body(_content, from, partial: true) : Body(_content);

    [Fact]
    public async Task A_partial_file_resumes_with_a_range_and_a_server_ignoring_it_starts_again()
    {
        // A 15,000-byte part makes the downloader ask for a range starting at 15,000.
        File.WriteAllBytes(Final + ".part", _content[..15_000]);
        var ranges = new List<RangeHeaderValue?>();
        using (var downloader = Downloader((request, _) => { ranges.Add(request.Headers.Range); return Ranged(request); }))
        {
            await downloader.DownloadAsync([Request], _folder, null, default);
        }

        Assert.Equal(15_000, ranges.Single()!.Ranges.First().From);
        Assert.Equal(_content, File.ReadAllBytes(Final));

        File.Delete(Final);
        File.WriteAllBytes(Final + ".part", _content[..15_000]);
        // This server ignores the Range and answers 200 with the full body. The file still
        // matches, so the part must have been dropped rather than appended to, which would have
        // given 55,000 bytes.
        using (var downloader = Downloader((_, _) => Body(_content)))
        {
            await downloader.DownloadAsync([Request], _folder, null, default);
        }

        Assert.Equal(_content, File.ReadAllBytes(Final));
    }

    [Fact]
    public async Task A_wrong_content_range_is_retried_then_fails_as_network()
    {
        File.WriteAllBytes(Final + ".part", _content[..15_000]);
        var attempts = 0;
        // The Content-Range starts at 10,000 while the part holds 15,000. The test expects this
        // mismatch to be retried three times and then reported as a network failure.
        using var downloader = Downloader((_, _) => { attempts++; return Body(_content, 10_000, partial: true); });
        var failure = await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync([Request], _folder, null, default));
        Assert.Equal((FailureKind.Network, 3), (failure.Kind, attempts));
    }

    [Fact]
    public async Task Integrity_failures_start_again_from_zero_then_fail_as_integrity()
    {
        // Flipping one bit keeps the length but breaks the hash. The second body has the right
        // bytes followed by ten extra ones.
        var corrupt = _content.ToArray();
        corrupt[0] ^= 1;
        var longer = _content.Concat(new byte[10]).ToArray();
        foreach (var body in new[] { corrupt, longer })
        {
            var attempts = 0;
            using var downloader = Downloader((_, _) => { attempts++; return Body(body, content: new StreamContent(new MemoryStream(body))); });
            var failure = await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync([Request], _folder, null, default));
            Assert.Equal((FailureKind.Integrity, 3), (failure.Kind, attempts));
            // A failed integrity run must leave neither the final file nor a part behind.
            Assert.False(File.Exists(Final) || File.Exists(Final + ".part"));
        }

        var served = 0;
        // The first response is corrupt and the second is good, so one integrity retry is enough
        // to finish.
        using (var recovering = Downloader((_, _) => served++ == 0 ? Body(corrupt) : Body(_content)))
        {
            await recovering.DownloadAsync([Request], _folder, null, default);
        }

        Assert.Equal(_content, File.ReadAllBytes(Final));
    }

    [Fact]
    public async Task Redirects_are_followed_but_not_to_http_from_https_nor_past_the_bound()
    {
        // 302 Found with a Location header sends the downloader to another host.
        HttpResponseMessage Redirect(string to) => new(HttpStatusCode.Found) { Headers = { Location = new Uri(to) } };
        using (var downloader = Downloader((request, _) =>
                   request.RequestUri!.Host == "mirror" ? Body(_content) : Redirect("http://mirror/object")))
        {
            await downloader.DownloadAsync([Request], _folder, null, default);
            Assert.Equal(_content, File.ReadAllBytes(Final));
        }

        File.Delete(Final);
        // An https start that redirects to http must fail as a network error.
        using (var downgrade = Downloader((_, _) => Redirect("http://mirror/object"), host: "https://host/"))
        {
            Assert.Equal(FailureKind.Network, (await Assert.ThrowsAsync<LauncherException>(() =>
                downgrade.DownloadAsync([Request], _folder, null, default))).Kind);
        }

        var hops = 0;
        // Each answer redirects to a new host. The first request plus two followed redirects make
        // three responses, so hops ends at 3. With one network attempt there is no retry to repeat
        // the chain.
        using var endless = Downloader((_, _) => Redirect($"http://hop{++hops}/object"), networkAttempts: 1);
        Assert.Equal(FailureKind.Network, (await Assert.ThrowsAsync<LauncherException>(() => endless.DownloadAsync([Request], _folder, null, default))).Kind);
        Assert.Equal(3, hops);
    }

    [Fact]
    public async Task Network_failures_are_retried_then_fail_as_network()
    {
        var attempts = 0;
        // A thrown HttpRequestException stands for a refused connection. It is retried up to
        // MaxNetworkAttempts and then fails as a network error.
        using var downloader = Downloader((_, _) => { attempts++; throw new HttpRequestException("refused"); });
        var failure = await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync([Request], _folder, null, default));
        Assert.Equal((FailureKind.Network, 3), (failure.Kind, attempts));
    }

    [Fact]
    public async Task A_pause_mid_transfer_keeps_the_part_and_resume_finishes_with_a_range()
    {
        var ranges = new List<long?>();
        using var downloader = Downloader((request, _) =>
        {
            var from = request.Headers.Range?.Ranges.First().From;
            ranges.Add(from);
            // SlowStream drips the body out, so the pause lands while the transfer is still
            // running.
            return Body(_content, from ?? 0, from is not null, new StreamContent(new SlowStream(_content[(int)(from ?? 0)..])));
        });
        var download = downloader.DownloadAsync([Request], _folder, null, default);
        // Wait until some bytes are on disk, so the part has something to keep.
        await Rig.WaitUntilAsync(() => File.Exists(Final + ".part") && new FileInfo(Final + ".part").Length > 0);
        downloader.Pause();
        await Task.Delay(300);
        Assert.False(download.IsCompleted);
        var kept = new FileInfo(Final + ".part").Length;
        // After the pause, the part holds some of the body but not all of it.
        Assert.InRange(kept, 1, _content.Length - 1);

        downloader.Resume();
        await download;
        Assert.Equal(_content, File.ReadAllBytes(Final));
        // Two requests are expected: the first without a range, the second ranged from exactly the
        // bytes kept.
        Assert.Equal([null, kept], ranges);
    }

    [Fact]
    public async Task The_speed_limit_holds_the_rate_on_the_clock()
    {
        var time = new FakeTimeProvider();
        var limiter = new SpeedLimiter(time) { BytesPerSecond = 1000 };
        // At 1,000 bytes per second a chunk is capped at 250 bytes, a quarter second of budget,
        // well under the 65,536 asked for.
        Assert.Equal(250, limiter.ChunkSize(65_536));
        // Two 500-byte requests queue up: the first is released at 500 ms on the fake clock and
        // the second at 1,000 ms.
        var first = limiter.ConsumeAsync(500, default);
        var second = limiter.ConsumeAsync(500, default);
        time.Advance(TimeSpan.FromMilliseconds(499));
        Assert.False(first.IsCompleted);
        time.Advance(TimeSpan.FromMilliseconds(1));
        await first;
        Assert.False(second.IsCompleted);
        time.Advance(TimeSpan.FromMilliseconds(500));
        await second;

        // With no limit set, any amount passes at once.
        limiter.BytesPerSecond = null;
        Assert.True(limiter.ConsumeAsync(1_000_000, default).IsCompleted);
    }

    private sealed class Handler(Func<HttpRequestMessage, int, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests on this handler and passes the zero-based index to the answer function.
        /// </summary>
        private int _count;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request, _count++));
    }

    /// <summary>A body that arrives a kilobyte at a time.</summary>
    private sealed class SlowStream(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Waits 20 ms before each read and returns at most 1,024 bytes, honouring cancellation
        /// during the wait.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await Task.Delay(20, cancellationToken);
            return await base.ReadAsync(buffer[..Math.Min(buffer.Length, 1024)], cancellationToken);
        }
    }
}
