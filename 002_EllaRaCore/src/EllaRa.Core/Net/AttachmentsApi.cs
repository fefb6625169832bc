/*
 * Uploads a list of draft attachments and returns one server id per file, in input order.
 * UploadAsync swaps each file for the reducer's output when there is one, checks that every file
 * exists, and sums the sizes so progress covers the whole batch. Each file then goes through
 * UploadSingleAsync or, above ChunkedThreshold, UploadChunkedAsync. Both paths send through
 * SendAsync, which turns transport failures and non-2xx replies into AttachmentUploadException,
 * and both wrap the bytes in Throttled so the optional rate limit applies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 聊天附件上传（<see cref="IAttachmentUploader"/> 的实现）。小文件一次 POST 到
/// <see cref="EllaRaApi.Attachments"/>（multipart：file + agent_id）；大文件走分块：
/// init 拿 upload_id → 逐块 PUT → complete 拿附件 id。图片先交给 <see cref="IImageReducer"/> 压一遍。
/// bytesPerSecond &gt; 0 时按这个速度限流（测试镜像用来模拟慢网）。
/// </summary>
public sealed class AttachmentsApi : IAttachmentUploader
{
    /// <summary>超过这个大小改走分块上传。</summary>
    public const long ChunkedThreshold = 8 * 1024 * 1024;
    /// <summary>分块大小；服务器在 init 回帧里给了 chunk_size 时以它为准。</summary>
    public const int ChunkSize = 4 * 1024 * 1024;

    private readonly HttpClient http;
    private readonly IImageReducer reducer;
    /// <summary>
    /// Upload rate limit in bytes per second; 0 disables throttling, and the constructor clamps
    /// negative values to 0.
    /// </summary>
    private readonly int bytesPerSecond;

    public AttachmentsApi(IImageReducer reducer)
        : this(SystemProxy.CreateHttpClient(Timeout.InfiniteTimeSpan), reducer, 0)
    {
    }

    public AttachmentsApi(HttpClient http, IImageReducer reducer, int bytesPerSecond = 0)
    {
        this.http = http;
        this.reducer = reducer;
        this.bytesPerSecond = Math.Max(0, bytesPerSecond);
    }

    public async Task<IReadOnlyList<string>> UploadAsync(string token, string agentId,
        IReadOnlyList<DraftAttachment> files, IProgress<AttachmentUploadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // 先定下每个文件实际要传的版本（压过的图片更小），总量才算得准。
        var items = files.Select(file => reducer.Reduce(file) ?? file).ToList();
        // Existence is checked for the whole batch before any byte is sent, so a missing file
        // fails with a non-retryable error and no earlier file gets uploaded.
        foreach (var item in items)
        {
            if (!File.Exists(item.Path))
                throw new AttachmentUploadException(0, $"找不到文件：{item.Name}") { Retryable = false };
        }
        var total = items.Sum(item => new FileInfo(item.Path).Length);
        long done = 0;
        var ids = new List<string>(items.Count);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // before and fileIndex are per-iteration copies captured by the callback, so each
            // report adds this file's sent bytes to the bytes already finished. Example: files of
            // 3 MB and 5 MB; 2 MB into the second, the report is 5 MB of 8 MB with index 1.
            var before = done;
            var fileIndex = index;
            var report = new InlineProgress<long>(sent =>
                progress?.Report(new AttachmentUploadProgress(before + sent, total, fileIndex, items.Count)));
            var size = new FileInfo(item.Path).Length;
            ids.Add(size > ChunkedThreshold
                ? await UploadChunkedAsync(token, agentId, item, size, report, cancellationToken).ConfigureAwait(false)
                : await UploadSingleAsync(token, agentId, item, report, cancellationToken).ConfigureAwait(false));
            done += size;
            progress?.Report(new AttachmentUploadProgress(done, total, index, items.Count));
        }
        return ids;
    }

    private async Task<string> UploadSingleAsync(string token, string agentId, DraftAttachment item,
        IProgress<long> sent, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(agentId), "agent_id");
        var body = new ProgressStreamContent(Throttled(File.OpenRead(item.Path)), sent);
        body.Headers.ContentType = MediaType(item);
        form.Add(body, "file", item.Name);
        var reply = await SendAsync(HttpMethod.Post, EllaRaApi.Attachments, token, form, cancellationToken)
            .ConfigureAwait(false);
        return AttachmentId(reply, item);
    }

    private async Task<string> UploadChunkedAsync(string token, string agentId, DraftAttachment item, long size,
        IProgress<long> sent, CancellationToken cancellationToken)
    {
        var init = new JsonObject
        {
            ["agent_id"] = agentId,
            ["name"] = item.Name,
            ["size"] = size,
            ["content_type"] = MediaType(item).MediaType,
        };
        var started = await SendAsync(HttpMethod.Post, EllaRaApi.ChunkedInit, token,
            new StringContent(init.ToJsonString(), System.Text.Encoding.UTF8, "application/json"), cancellationToken)
            .ConfigureAwait(false);
        // The upload id may come as upload_id or id; a 2xx reply with neither is reported with
        // status 200 and marked non-retryable.
        var uploadId = Json.String(started?["upload_id"]) ?? Json.String(started?["id"])
            ?? throw new AttachmentUploadException(200, "服务器没有给出分块上传 id") { Retryable = false };
        // The server's chunk_size wins over ChunkSize but is clamped to at least 64 KiB. Example:
        // chunk_size 1000 becomes 65536.
        var chunk = (int)Math.Clamp(Json.Long(started?["chunk_size"]) ?? ChunkSize, 64 * 1024, int.MaxValue);

        await using var source = File.OpenRead(item.Path);
        var buffer = new byte[chunk];
        long offset = 0;
        // Part numbers start at 0 and rise by one per chunk. Example: a 10 MiB file with 4 MiB
        // chunks sends parts 0, 1 and 2, holding 4, 4 and 2 MiB.
        for (var part = 0; offset < size; part++)
        {
            // With end-of-stream throwing turned off, the read fills the chunk unless the file
            // ends; a file that shrank since its size was taken gives 0 and stops the loop early.
            var read = await source.ReadAtLeastAsync(buffer, (int)Math.Min(chunk, size - offset), false, cancellationToken)
                .ConfigureAwait(false);
            if (read == 0) break;
            // One buffer serves every part, which works only because each PUT is awaited before
            // the next read overwrites it; already offsets this chunk's progress by the bytes sent
            // in earlier chunks.
            var already = offset;
            var content = new ProgressStreamContent(Throttled(new MemoryStream(buffer, 0, read, false)),
                new InlineProgress<long>(bytes => sent.Report(already + bytes)));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            await SendAsync(HttpMethod.Put, EllaRaApi.ChunkedPart(uploadId, part), token, content, cancellationToken)
                .ConfigureAwait(false);
            offset += read;
        }
        var finished = await SendAsync(HttpMethod.Post, EllaRaApi.ChunkedComplete(uploadId), token, null,
            cancellationToken).ConfigureAwait(false);
        return AttachmentId(finished, item);
    }

    // 发一个请求：网络层失败记为状态 0（离线），非 2xx 按状态码决定能不能重试。
    private async Task<JsonObject?> SendAsync(HttpMethod method, Uri url, string token, HttpContent? content,
        CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content, so each content passed in is consumed
        // by this one call.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new AttachmentUploadException(0, "没连上网络，附件没传上去", exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AttachmentUploadException(0, "上传超时", exception);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonObject? payload = null;
            // A body that is not a JSON object leaves payload null, so a success returns null and
            // the caller's id check then fails.
            try { payload = JsonNode.Parse(text) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
            if (response.IsSuccessStatusCode) return payload;
            var status = (int)response.StatusCode;
            var message = Json.String(payload?["error"]) ?? Json.String(payload?["message"]) ?? status switch
            {
                401 => "登录已失效，请重新登录",
                413 => "文件太大，服务器不收",
                _ => $"附件上传失败（HTTP {status}）",
            };
            // Only 5xx, 408 and 429 are marked retryable; other failures, such as 401 or 413, are
            // not.
            throw new AttachmentUploadException(status, message)
            {
                Retryable = status >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
            };
        }
    }

    private static string AttachmentId(JsonObject? reply, DraftAttachment item) =>
        Json.String(reply?["id"]) ?? Json.String(reply?["attachment_id"])
        ?? throw new AttachmentUploadException(200, $"服务器没有返回 {item.Name} 的附件 id") { Retryable = false };

    private static MediaTypeHeaderValue MediaType(DraftAttachment item) =>
        MediaTypeHeaderValue.TryParse(item.ContentType, out var parsed) ? parsed : new("application/octet-stream");

    private Stream Throttled(Stream source) => bytesPerSecond > 0 ? new ThrottledStream(source, bytesPerSecond) : source;

    // 限流读：每读一段就按已读字节数算出该用的时间，读快了就等一等。
    private sealed class ThrottledStream(Stream inner, int bytesPerSecond) : Stream
    {
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private long total;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Each read is capped at a tenth of the rate, but never below 1024 bytes, so each wait
            // covers about a tenth of a second of data. Example: at 100000 bytes/s a read takes at
            // most 10000 bytes.
            var read = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, Math.Max(1024, bytesPerSecond / 10))],
                cancellationToken).ConfigureAwait(false);
            total += read;
            // The wait is the time the running total should have taken at the rate, minus the time
            // elapsed since the stream was created. Example: 50000 bytes at 100000 bytes/s are due
            // at 0.5 s; if 0.2 s have passed, the read waits 0.3 s.
            var due = TimeSpan.FromSeconds((double)total / bytesPerSecond) - clock.Elapsed;
            if (due > TimeSpan.Zero) await Task.Delay(due, cancellationToken).ConfigureAwait(false);
            return read;
        }

        /// <summary>
        /// Synchronous reads block on the async path, so both read styles are throttled the same
        /// way.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
