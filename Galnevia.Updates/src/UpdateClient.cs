/*
 * Fetches the description of the newest build on a channel and downloads the file it names,
 * replacing the target path only with bytes whose length and SHA-256 match that description.
 * GetLatestAsync sends a possibly held GET under a linked timeout and passes the parsed
 * description to the verifier before returning it. Both download methods share DownloadCoreAsync,
 * which writes a .part file beside the target, may continue it with a Range request, hashes every
 * byte including those already on disk, and renames it over the target only after all checks pass.
 * HttpRequestException marks failures worth retrying, and UpdateVerificationException marks
 * content that contradicts the description.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Galnevia.Protocol.Rest;

namespace Galnevia.Updates;

/// <summary>A point in the download of a build, for somebody to show.</summary>
/// <remarks><paramref name="Received"/> is what has been saved so far, not what crossed
/// the wire: a download that started elsewhere has already saved some of it.</remarks>
public readonly record struct UpdateProgress(long Received, long Total);

/// <summary>What the author did not write: the server sent a build other than the one its
/// own description says, or a description that is not his, or none at all. An unavailable
/// server is something else, and answers with <see cref="HttpRequestException"/>.</summary>
public sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
    internal UpdateVerificationException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>Asks which build is on offer, and downloads it.</summary>
public sealed class UpdateClient : IDisposable
{
    // What a question may take beyond the time the server was allowed to hold it.
    public static readonly TimeSpan LatestTimeout = TimeSpan.FromSeconds(6);

    // How long there may be no sign at all, in either direction, while a build is
    // downloaded, after which the download gives up so that it can be tried again.
    public static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Buffer size for the file streams and the read buffers, both when hashing an existing part
    /// and in the download loop.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    /// <param name="handler">Publicly for tests; in the program there is none.</param>
    public UpdateClient(Uri server, HttpMessageHandler? handler = null)
        : this(server, handler, UpdateVerifier.BuiltIn)
    { }

    /// <summary>
    /// The upper bound on the stall time is the largest delay CancellationTokenSource.CancelAfter
    /// accepts, so a bad value is rejected here rather than when the first read is armed; time
    /// drives the stall timer.
    /// </summary>
    internal UpdateClient(Uri server, HttpMessageHandler? handler, UpdateVerifier verifier,
                          TimeProvider? time = null, TimeSpan? downloadStall = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(verifier);
        _verifier = verifier;
        _time = time ?? TimeProvider.System;
        _downloadStall = downloadStall ?? DownloadStallTimeout;
        if (_downloadStall <= TimeSpan.Zero || _downloadStall > TimeSpan.FromMilliseconds(uint.MaxValue - 1))
            throw new ArgumentOutOfRangeException(nameof(downloadStall));

        // A handler that is given stays the caller's, and is not disposed with the client.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Only the scheme, host and port of server are kept, and routes are sent without their
        // leading slash, so every request resolves against the server's root and any path in
        // server is dropped.
        _http.BaseAddress = new Uri(server.GetLeftPart(UriPartial.Authority) + "/");
        // HttpClient's own timeout is switched off because each call sets its own limit through a
        // linked token: the held question by LatestTimeout plus the wait, and downloads by the
        // stall timer, which has no overall cap.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // Short is sent, so build metadata is left out; a process without a version that parses
        // sends 0.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Galnevia/" + (BuildVersion.OfThisProcess()?.Short ?? "0"));
    }

    private readonly HttpClient _http;
    private readonly UpdateVerifier _verifier;
    private readonly TimeProvider _time;
    private readonly TimeSpan _downloadStall;

    public Uri Server => _http.BaseAddress!;

    public Task<UpdateInfo?> GetLatestAsync(string channel, CancellationToken cancellationToken = default)
        => GetLatestAsync(channel, known: null, TimeSpan.Zero, cancellationToken);

    /// <param name="known">The build this program is already running. Ignored when
    /// <paramref name="wait"/> is under a second.</param>
    /// <param name="wait">How long the server may hold the answer until a build other than
    /// <paramref name="known"/> comes out; at most 50 seconds.</param>
    /// <remarks>Returns null when nothing has been produced for the channel yet; throws
    /// <see cref="HttpRequestException"/> when the server cannot be reached, <see
    /// cref="UpdateVerificationException"/> when it attests a build other than its own
    /// description says, or a description that is not one of the server's own.</remarks>
    public async Task<UpdateInfo?> GetLatestAsync(
        string channel, string? known, TimeSpan wait, CancellationToken cancellationToken = default)
    {
        // For example, a wait of 30.7 seconds becomes 30 and the call may take up to 36 seconds.
        // Any wait under one second becomes 0, which leaves out the query string, so known is
        // never sent.
        int seconds = (int)Math.Clamp(wait.TotalSeconds, 0, 50);
        string path = RestRoutes.UpdateLatest(channel).TrimStart('/');
        if (seconds > 0)
            path += $"?known={Uri.EscapeDataString(known ?? string.Empty)}"
                  + $"&wait={seconds}";

        // A question asked while nobody is answering must come back, whatever the server
        // intends.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The limit covers both the headers and the JSON body, since both are awaited with
        // limit.Token; when it fires, the caller gets an OperationCanceledException even though
        // its own token was not cancelled.
        limit.CancelAfter(LatestTimeout + TimeSpan.FromSeconds(seconds));

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // no-cache asks caches along the way to revalidate, so an answer about the newest build is
        // not served from an old copy.
        request.Headers.CacheControl = new() { NoCache = true };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                                   limit.Token).ConfigureAwait(false);

        // 404 is the only status that gives null; every other non-success status throws
        // HttpRequestException.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();

        UpdateInfo info;
        try
        {
            // A body that is the JSON literal null yields no object and is handled like malformed
            // JSON, as a verification failure rather than a missing build.
            info = await response.Content
                .ReadFromJsonAsync<UpdateInfo>(RestJson.Options, limit.Token).ConfigureAwait(false)
                ?? throw new UpdateVerificationException("The server answered with an empty description of the build.");
        }
        catch (JsonException e)
        {
            throw new UpdateVerificationException("The server did not send a valid signed build description.", e);
        }

        // The description is returned only after the verifier has accepted it.
        _verifier.VerifyInfo(info);
        return info;
    }

    /// <summary>Downloads what the server is carrying for the channel into
    /// <paramref name="targetPath"/>, which is replaced only once it is known to be the
    /// build that was asked for. A file that has not kept the hash of the one the server
    /// asked for is removed and never survives being renamed.</summary>
    public Task DownloadAsync(string channel, UpdateInfo info, string targetPath,
                              IProgress<UpdateProgress>? progress = null,
                              CancellationToken cancellationToken = default)
        => DownloadCoreAsync(channel, info, targetPath, resume: false, progress, cancellationToken);

    /// <summary>Carries on at the point in <paramref name="targetPath"/>.part that an
    /// earlier download of the same build stopped at, when that file is no longer than
    /// the build, and chooses from the server's answer whether there is anything left of it
    /// to carry on with. The bytes already there are read into the hash themselves; none
    /// of them is trusted before the whole is known to be the build asked for.</summary>
    public Task DownloadResumingAsync(string channel, UpdateInfo info, string targetPath,
                                      IProgress<UpdateProgress>? progress = null,
                                      CancellationToken cancellationToken = default)
        => DownloadCoreAsync(channel, info, targetPath, resume: true, progress, cancellationToken);

    /// <summary>Whether the file under <paramref name="path"/> is the build
    /// <paramref name="info"/> describes.</summary>
    public static Task<bool> HoldsAsync(string path, UpdateInfo info, CancellationToken cancellationToken = default)
        => UpdateVerifier.BuiltIn.HoldsAsync(path, info, cancellationToken);

    /// <summary>
    /// Disposes only the HttpClient; a handler passed in survives, since the client was created
    /// with disposeHandler false.
    /// </summary>
    public void Dispose() => _http.Dispose();
    private async Task DownloadCoreAsync(
        string channel, UpdateInfo info, string targetPath, bool resume,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);

        // The download is written beside the target, so the target is replaced only by a finished
        // file, through File.Move with overwrite.
        string partial = targetPath + ".part";
        // GetFullPath comes first, so a bare file name yields the current directory rather than a
        // null directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);

        // One deadline, under which the body passes bytes and which every block of it
        // rearms. A dead server outlives any amount of generosity otherwise: the headers
        // come long before the bytes, and a server telling nothing at all is one some
        // program somewhere must stop waiting for.
        using var stalled = new CancellationTokenSource(Timeout.InfiniteTimeSpan, _time);
        // The linked token fires on either the caller's cancellation or the stall timer; the catch
        // block later tells the two apart by checking which source was cancelled.
        using var download = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stalled.Token);

        // A resumed download keeps its partial file for the next try, unless what it holds
        // is known to be wrong.
        bool keep = false;
        try
        {
            // keep turns true only after the description is accepted, so a rejected description
            // deletes any partial file even when resuming.
            _verifier.VerifyInfo(info);
            keep = resume;
            // For example, resuming a 1000-byte build with 400 bytes on disk gives existing 400,
            // while a 1200-byte leftover is reset to 0 and later truncated by FileMode.Create. A
            // fresh download ignores the file on disk entirely.
            long existing = resume ? LengthOf(partial) : 0;
            if (existing > info.Size)
                // Longer than the build: there is nothing of it to carry on with, and
                // another build is what it is.
                existing = 0;
            // Exactly the build: whether its hash is this one's decides, without a request
            // for no bytes at all.
            if (existing > 0 && existing == info.Size)
            {
                // The stall timer is not armed here; this local hash check is bounded only by the
                // caller's token.
                if (!await _verifier.HoldsAsync(partial, info, cancellationToken).ConfigureAwait(false))
                    throw new UpdateVerificationException("The hash of the file is not the one the server described.");
                File.Move(partial, targetPath, overwrite: true);
                progress?.Report(new UpdateProgress(info.Size, info.Size));
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get,
                RestRoutes.UpdateFile(channel, info.FileName).TrimStart('/'));
            if (existing > 0)
                request.Headers.Range = new RangeHeaderValue(from: existing, to: null);

            // Armed for the request and its headers, then disarmed at once, so time spent hashing
            // an existing part is not counted as a stall.
            stalled.CancelAfter(_downloadStall);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, download.Token)
                .ConfigureAwait(false);
            stalled.CancelAfter(Timeout.InfiniteTimeSpan);

            // keep is still true here, so a resumed part survives a 404 for a later attempt.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new HttpRequestException(
                    $"The server has no file '{info.FileName}' in the channel '{channel}' any more.",
                    inner: null, response.StatusCode);
            // 416 means the server has nothing after the offset, so keep is cleared; the catch
            // block then deletes the part and the next attempt starts at zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // What there is of the file cannot be carried on with.
                keep = false;
                throw new HttpRequestException(
                    $"The server has no bytes of '{info.FileName}' after the {existing} that came before.",
                    inner: null, response.StatusCode);
            }
            response.EnsureSuccessStatusCode();

            // 206 is what 'existing' came back as; anything else makes what is there
            // worth nothing: the whole build is hashed, and the file begins again.
            bool appending = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent
                && response.Content.Headers.ContentRange?.From is { } from && from == existing;
            if (!appending)
                existing = 0;

            // With existing 400 and Content-Length 600, the sum matches a 1000-byte build. A
            // missing Content-Length skips this check and leaves the length to the read loop.
            if (response.Content.Headers.ContentLength is { } rest && existing + rest != info.Size)
                throw new UpdateVerificationException(
                    $"The server sends {existing + rest} bytes, but described the build as {info.Size} bytes.");

            long received = existing;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Hashing the bytes already on disk first makes the final hash cover the whole file,
            // so a damaged part fails the hash comparison.
            if (appending)
                await HashFileAsync(partial, sha, cancellationToken).ConfigureAwait(false);

            // Covers opening the body stream as well as the first read.
            stalled.CancelAfter(_downloadStall);
            await using (var file = new FileStream(partial,
                               appending ? FileMode.Append : FileMode.Create,
                               FileAccess.Write, FileShare.None, BufferSize,
                               FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var body = await response.Content.ReadAsStreamAsync(download.Token).ConfigureAwait(false))
            {
                var buffer = new byte[BufferSize];
                while (true)
                {
                    // The timer runs only around the network read and is cleared before the hash
                    // and the disk write, so a slow disk never counts as a stalled server. Each
                    // read that returns restarts the full stall period.
                    stalled.CancelAfter(_downloadStall);
                    int read = await body.ReadAsync(buffer, download.Token).ConfigureAwait(false);
                    stalled.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (read == 0)
                        break;

                    received += read;
                    if (received > info.Size)
                        // The server's own words about the length are finished: more is
                        // called out rather than read to the end.
                        throw new UpdateVerificationException(
                            $"The server sent more than the {info.Size} bytes it described.");

                    sha.AppendData(buffer, 0, read);
                    // The write uses only the caller's token, since the stall timer is disarmed
                    // while it runs.
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new UpdateProgress(received, info.Size));
                }
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            string hash = Convert.ToHexStringLower(sha.GetHashAndReset());
            // A short body ends the loop without an error, so the length is checked here. A
            // resuming caller gets a retryable HttpRequestException and keeps the part to continue
            // from, while a fresh download deletes it.
            if (received != info.Size)
            {
                string message = $"The server sent {received} bytes of the {info.Size} it described.";
                // Still asked for from where it stopped, on the next visit.
                if (resume)
                    throw new HttpRequestException(message);
                throw new UpdateVerificationException(message);
            }
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateVerificationException("The hash of the file is not the one the server described.");

            // Reached only when both the length and the hash match.
            File.Move(partial, targetPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // The part is kept only for a resuming download that failed for a retryable reason,
            // such as a network error, a 404 or a stall; any verification failure deletes it
            // regardless.
            if (!keep || ex is UpdateVerificationException)
                TryDelete(partial);
            // Cancellation caused by the stall timer, not by the caller, is reported as a
            // retryable HttpRequestException; the caller's own cancellation is rethrown unchanged.
            if (ex is OperationCanceledException && stalled.IsCancellationRequested
                && !cancellationToken.IsCancellationRequested)
                throw new HttpRequestException(
                    $"The download received no response or bytes for {_downloadStall.TotalSeconds:g} seconds; it can be tried again.",
                    ex);
            throw;
        }
    }

    /// <summary>How much of a file there already is; none when it cannot be looked at.</summary>
    private static long LengthOf(string path)
    {
        // A missing file, or one that cannot be inspected, counts as zero bytes, which makes the
        // download start from the beginning.
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static async Task HashFileAsync(
        string path, IncrementalHash sha, CancellationToken cancellationToken)
    {
        // The stream is disposed when this method returns, before the same file is opened again
        // for appending.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                              BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await file.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            sha.AppendData(buffer, 0, read);
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, and I/O or permission errors are
        // swallowed so they never replace the exception being rethrown in the caller's catch
        // block.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { }
    }
}
