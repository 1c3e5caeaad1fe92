// A stand-in for Google Cloud Storage, used by cyrelor's tests and local runs. It serves the part
// of the JSON API that Google.Cloud.Storage.V1's StorageClient calls (resumable, multipart and
// simple uploads, metadata and ?alt=media downloads, delete, rewrite/copy) and GET/HEAD of V4
// signed URLs made by UrlSigner. Objects are files under <data>/storage/<bucket>/<name>, each with
// a "<name>.standin.json" sidecar holding its content type, generation, times and hashes.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;

namespace StandIns;

public sealed partial class CloudStorage(string root, ServiceAccount account, string baseUrl)
{
    private const string MetaSuffix = ".standin.json";
    private readonly string _uploads = Path.Combine(root, ".uploads");
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly Lock _lock = new();

    /// <summary>
    /// Only these fields are kept, so custom metadata, cache control and content encoding sent with
    /// an upload are dropped, where Cloud Storage stores and returns them.
    /// </summary>
    private sealed record Meta(string Bucket, string Name, string ContentType, long Size, long Generation,
        DateTimeOffset TimeCreated, string Md5Hash, string Crc32c);

    private sealed class Session(string bucket, string name, string contentType, long? ifGenerationMatch, string tempPath)
    {
        public string Bucket = bucket, Name = name, ContentType = contentType, TempPath = tempPath;
        public long? IfGenerationMatch = ifGenerationMatch;
        public long Received;
    }

    public void Map(WebApplication app)
    {
        if (Directory.Exists(_uploads)) Directory.Delete(_uploads, recursive: true); // sessions don't outlive a run
        Directory.CreateDirectory(_uploads);
        app.Map("/storage/v1/{**rest}", (Func<HttpContext, Task<IResult>>)JsonApi);
        app.Map("/download/storage/v1/{**rest}", (Func<HttpContext, Task<IResult>>)JsonApi);
        app.Map("/upload/storage/v1/{**rest}", (Func<HttpContext, Task<IResult>>)Upload);
        app.MapMethods("/{**path}", ["GET", "HEAD"], (Func<HttpContext, IResult>)SignedGet);
    }

    // ---- JSON API: storage/v1/b/{bucket}/o/{object}[/rewriteTo|copyTo/b/{bucket}/o/{object}] ----

    private async Task<IResult> JsonApi(HttpContext ctx)
    {
        if (!account.IsAuthorized(ctx.Request))
            return Error(401, "required", "Anonymous caller does not have storage.objects access (bad or missing bearer token).");
        var method = ctx.Request.Method;
        switch (ApiSegments(ctx))
        {
            // The generation query parameter is ignored, so the live object is served even when a
            // mediaLink names an older generation; Cloud Storage would serve that generation or
            // answer 404.
            case ["b", var bucket, "o", var name] when method == "GET":
                var found = Open(bucket, name);
                if (found is null) return NoSuchObject(bucket, name);
                var (meta, stream) = found.Value;
                if (ctx.Request.Query["alt"] != "media")
                {
                    stream.Dispose();
                    return Results.Json(Resource(meta));
                }
                SetObjectHeaders(ctx.Response, meta);
                return Results.Stream(stream, meta.ContentType, enableRangeProcessing: true);

            case ["b", var bucket, "o", var name] when method == "DELETE":
                lock (_lock)
                {
                    var m = ReadMeta(bucket, name);
                    if (m is null) return NoSuchObject(bucket, name);
                    if (IfGenerationMatch(ctx.Request) is { } g && g != m.Generation) return PreconditionFailed();
                    File.Delete(ObjectPath(bucket, name)!);
                    File.Delete(ObjectPath(bucket, name) + MetaSuffix);
                }
                return Results.NoContent();

            case ["b", var srcBucket, "o", var srcName, var op and ("rewriteTo" or "copyTo"), "b", var dstBucket, "o", var dstName] when method == "POST":
                if (ObjectPath(dstBucket, dstName) is null) return InvalidName();
                var source = Open(srcBucket, srcName);
                if (source is null) return NoSuchObject(srcBucket, srcName);
                var temp = NewTempPath();
                await using (var src = source.Value.Stream)
                await using (var dst = File.Create(temp))
                    await src.CopyToAsync(dst);
                var body = await ReadJsonBody(ctx.Request);
                var contentType = (string?)body?["contentType"] ?? source.Value.Meta.ContentType;
                var copied = Commit(dstBucket, dstName, contentType, temp, IfGenerationMatch(ctx.Request));
                if (copied is null) return PreconditionFailed();
                if (op == "copyTo") return Results.Json(Resource(copied));
                // The whole copy finishes in one call, whereas Cloud Storage may answer a large
                // rewrite with done false and a rewriteToken to call again with.
                return Results.Json(new
                {
                    kind = "storage#rewriteResponse",
                    totalBytesRewritten = copied.Size.ToString(CultureInfo.InvariantCulture),
                    objectSize = copied.Size.ToString(CultureInfo.InvariantCulture),
                    done = true,
                    resource = Resource(copied),
                });

            default:
                return Error(404, "notFound", $"Not found: {method} {ctx.Request.Path}");
        }
    }

    // ---- Uploads: upload/storage/v1/b/{bucket}/o?uploadType=resumable|multipart|media ----

    private async Task<IResult> Upload(HttpContext ctx)
    {
        var request = ctx.Request;
        var sessionId = request.Query["upload_id"].ToString();
        if (sessionId != "")
        {
            // Session URIs are capabilities, as at Google: no bearer token needed.
            if (!_sessions.TryGetValue(sessionId, out var session))
                return Error(404, "notFound", "No such upload session.");
            return await ResumableChunk(ctx, sessionId, session);
        }
        if (!account.IsAuthorized(request))
            return Error(401, "required", "Anonymous caller does not have storage.objects.create access (bad or missing bearer token).");
        if (request.Method != "POST" || ApiSegments(ctx) is not ["b", var bucket, "o"])
            return Error(404, "notFound", $"Not found: {request.Method} {request.Path}");

        switch (request.Query["uploadType"].ToString())
        {
            case "resumable":
            {
                var body = await ReadJsonBody(request);
                var name = (string?)body?["name"] ?? request.Query["name"].ToString();
                var contentType = (string?)body?["contentType"] ?? request.Headers["X-Upload-Content-Type"].FirstOrDefault() ?? "application/octet-stream";
                if (ObjectPath(bucket, name) is null) return InvalidName();
                var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                var temp = NewTempPath();
                File.Create(temp).Dispose();
                _sessions[id] = new Session(bucket, name, contentType, IfGenerationMatch(request), temp);
                ctx.Response.Headers.Location = $"{baseUrl}upload/storage/v1/b/{bucket}/o?uploadType=resumable&upload_id={id}";
                return Results.Ok();
            }
            case "media":
            {
                var name = request.Query["name"].ToString();
                if (ObjectPath(bucket, name) is null) return InvalidName();
                var temp = NewTempPath();
                await using (var file = File.Create(temp)) await request.Body.CopyToAsync(file);
                var meta = Commit(bucket, name, request.ContentType ?? "application/octet-stream", temp, IfGenerationMatch(request));
                return meta is null ? PreconditionFailed() : Results.Json(Resource(meta));
            }
            case "multipart":
            {
                // multipart/related: a JSON metadata part, then the media part.
                var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
                var reader = new MultipartReader(boundary!, request.Body);
                var metaPart = await reader.ReadNextSectionAsync();
                var body = metaPart is null ? null : JsonNode.Parse(await new StreamReader(metaPart.Body).ReadToEndAsync());
                var mediaPart = await reader.ReadNextSectionAsync();
                if (body is null || mediaPart is null) return Error(400, "invalid", "Expected a metadata part and a media part.");
                var name = (string?)body?["name"] ?? request.Query["name"].ToString();
                if (ObjectPath(bucket, name) is null) return InvalidName();
                var temp = NewTempPath();
                await using (var file = File.Create(temp)) await mediaPart.Body.CopyToAsync(file);
                var contentType = (string?)body?["contentType"] ?? mediaPart.ContentType ?? "application/octet-stream";
                var meta = Commit(bucket, name, contentType, temp, IfGenerationMatch(request));
                return meta is null ? PreconditionFailed() : Results.Json(Resource(meta));
            }
            default:
                return Error(400, "invalid", "uploadType must be resumable, multipart or media.");
        }
    }

    /// <summary>One PUT of a resumable session. Content-Range is "bytes first-last/total" (total may
    /// be "*" while unknown) or "bytes */total" to ask how much has arrived.</summary>
    private async Task<IResult> ResumableChunk(HttpContext ctx, string id, Session session)
    {
        var match = ContentRange().Match(ctx.Request.Headers.ContentRange.ToString());
        if (!match.Success) return Error(400, "invalid", "Bad Content-Range header.");
        long? total = match.Groups["total"].Value == "*" ? null : long.Parse(match.Groups["total"].Value);
        if (match.Groups["first"].Success)
        {
            var first = long.Parse(match.Groups["first"].Value);
            var last = long.Parse(match.Groups["last"].Value);
            // Any chunk size is accepted, where Cloud Storage requires every chunk but the last to
            // be a multiple of 256 KiB.
            if (first == session.Received)
            {
                await using var file = new FileStream(session.TempPath, FileMode.Append);
                await ctx.Request.Body.CopyToAsync(file);
                if (file.Length != last + 1)
                {
                    file.SetLength(first);
                    return Error(400, "invalid", $"Got {file.Length - first} bytes for range {first}-{last}.");
                }
                session.Received = file.Length;
            }
        }
        if (total is { } t && session.Received > t) return Error(400, "invalid", "More bytes than the declared total.");
        if (total is { } n && session.Received == n)
        {
            _sessions.TryRemove(id, out _);
            var meta = Commit(session.Bucket, session.Name, session.ContentType, session.TempPath, session.IfGenerationMatch);
            return meta is null ? PreconditionFailed() : Results.Json(Resource(meta));
        }
        if (session.Received > 0) ctx.Response.Headers["Range"] = $"bytes=0-{session.Received - 1}";
        return Results.StatusCode(308);
    }

    [GeneratedRegex(@"^bytes (?:(?<first>\d+)-(?<last>\d+)|\*)/(?<total>\d+|\*)$")]
    private static partial Regex ContentRange();

    // ---- Signed URLs: GET/HEAD /{bucket}/{object}?X-Goog-Algorithm=...&X-Goog-Signature=... ----

    private IResult SignedGet(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        if (!q.ContainsKey("X-Goog-Signature")) return XmlError(404, "NoSuchKey", "The specified key does not exist.");
        var segments = RawSegments(ctx);
        if (segments.Length < 2) return XmlError(400, "InvalidArgument", "Expected /bucket/object.");
        var (bucket, name) = (segments[0], string.Join('/', segments[1..]));

        if (!DateTimeOffset.TryParseExact(q["X-Goog-Date"], "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var signedAt)
            || !long.TryParse(q["X-Goog-Expires"], out var expires))
            return XmlError(400, "AuthorizationQueryParametersError", "X-Goog-Date and X-Goog-Expires are required.");
        var expiry = signedAt.AddSeconds(expires);
        if (DateTimeOffset.UtcNow > expiry)
            return XmlError(400, "ExpiredToken", $"The provided token has expired. Request signature expired at: {expiry:yyyy-MM-dd'T'HH:mm:ss}+00:00");
        if (!SignatureMatches(ctx, bucket, name))
            return XmlError(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");

        var found = Open(bucket, name);
        if (found is null) return XmlError(404, "NoSuchKey", "The specified key does not exist.");
        var (meta, stream) = found.Value;
        SetObjectHeaders(ctx.Response, meta);
        if (q["response-content-disposition"].ToString() is { Length: > 0 } disposition)
            ctx.Response.Headers.ContentDisposition = disposition;
        var contentType = q["response-content-type"].ToString() is { Length: > 0 } ct ? ct : meta.ContentType;
        return Results.Stream(stream, contentType, enableRangeProcessing: true);
    }

    /// <summary>Rebuilds the V4 canonical request as UrlSigner does and checks the RSA signature with
    /// the service account's public key. Query parameters appended after signing (such as
    /// response-content-disposition) are tried both ways: with them, as Google does, and without.</summary>
    private bool SignatureMatches(HttpContext ctx, string bucket, string name)
    {
        var q = ctx.Request.Query;
        byte[] signature;
        try { signature = Convert.FromHexString(q["X-Goog-Signature"].ToString()); }
        catch (FormatException) { return false; }
        var credential = q["X-Goog-Credential"].ToString();
        var scope = credential[(credential.IndexOf('/') + 1)..];
        var signedHeaders = q["X-Goog-SignedHeaders"].ToString();
        var path = "/" + bucket + "/" + string.Join('/', name.Split('/').Select(Uri.EscapeDataString));

        foreach (var onlySigningParameters in new[] { false, true })
        foreach (var host in new[] { ctx.Request.Host.Host, ctx.Request.Host.Value })
        {
            var query = string.Join('&', q
                .Where(p => p.Key != "X-Goog-Signature" && (!onlySigningParameters || p.Key.StartsWith("X-Goog-", StringComparison.Ordinal)))
                .SelectMany(p => p.Value.Select(v => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(v ?? "")))
                .Order(StringComparer.Ordinal));
            var headers = string.Concat(signedHeaders.Split(';').Select(h =>
                h + ":" + (h == "host" ? host : ctx.Request.Headers[h].ToString().Trim()) + "\n"));
            var canonical = $"GET\n{path}\n{query}\n{headers}\n{signedHeaders}\nUNSIGNED-PAYLOAD";
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            var toSign = $"{q["X-Goog-Algorithm"]}\n{q["X-Goog-Date"]}\n{scope}\n{hash}";
            if (account.VerifySignature(Encoding.UTF8.GetBytes(toSign), signature)) return true;
        }
        return false;
    }

    // ---- Objects on disk ----

    /// <summary>The file of an object, or null when the bucket or name can't be stored safely.</summary>
    private string? ObjectPath(string bucket, string name)
    {
        if (!BucketName().IsMatch(bucket) || name.Length is 0 or > 1024 || name.EndsWith(MetaSuffix)
            || name.IndexOfAny(['\\', '\0', '\r', '\n']) >= 0
            || name.Split('/').Any(s => s is "" or "." or ".."))
            return null;
        return Path.Combine(root, bucket, Path.Combine(name.Split('/')));
    }

    /// <summary>
    /// Buckets are never created or checked for existence, so any name matching this pattern is
    /// usable, whereas Cloud Storage answers 404 for a missing bucket. Dotted names, which Cloud
    /// Storage allows up to 222 characters, are limited here to 63.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,61}[a-z0-9]$")]
    private static partial Regex BucketName();

    private Meta? ReadMeta(string bucket, string name)
    {
        var path = ObjectPath(bucket, name);
        if (path is null || !File.Exists(path) || !File.Exists(path + MetaSuffix)) return null;
        return JsonSerializer.Deserialize<Meta>(File.ReadAllText(path + MetaSuffix));
    }

    /// <summary>The object's metadata and an open stream of its bytes, read together.</summary>
    private (Meta Meta, FileStream Stream)? Open(string bucket, string name)
    {
        lock (_lock)
        {
            var meta = ReadMeta(bucket, name);
            return meta is null ? null : (meta, File.OpenRead(ObjectPath(bucket, name)!));
        }
    }

    /// <summary>Moves a finished upload into place as a new generation of the object; null when
    /// ifGenerationMatch (0 meaning "must not exist yet") does not hold.</summary>
    private Meta? Commit(string bucket, string name, string contentType, string tempPath, long? ifGenerationMatch)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        uint crc = 0;
        long size = 0;
        using (var file = File.OpenRead(tempPath))
        {
            var buffer = new byte[81920];
            for (int n; (n = file.Read(buffer)) > 0; size += n)
            {
                md5.AppendData(buffer, 0, n);
                crc = Crc32C.Append(crc, buffer.AsSpan(0, n));
            }
        }
        var crcBytes = BitConverter.GetBytes(crc);
        if (BitConverter.IsLittleEndian) Array.Reverse(crcBytes);

        lock (_lock)
        {
            var old = ReadMeta(bucket, name);
            if (ifGenerationMatch is { } g && g != (old?.Generation ?? 0))
            {
                File.Delete(tempPath);
                return null;
            }
            var now = DateTimeOffset.UtcNow;
            var generation = Math.Max((now - DateTimeOffset.UnixEpoch).Ticks / 10, (old?.Generation ?? 0) + 1);
            var meta = new Meta(bucket, name, contentType, size, generation, now,
                Convert.ToBase64String(md5.GetHashAndReset()), Convert.ToBase64String(crcBytes));
            var path = ObjectPath(bucket, name)!;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Move(tempPath, path, overwrite: true);
            File.WriteAllText(path + MetaSuffix, JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
            return meta;
        }
    }

    private string NewTempPath() => Path.Combine(_uploads, Guid.NewGuid().ToString("N"));

    // ---- What goes on the wire ----

    private object Resource(Meta m)
    {
        var escaped = Uri.EscapeDataString(m.Name);
        var time = m.TimeCreated.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        // metageneration stays 1 and storageClass stays STANDARD, and updated always equals
        // timeCreated, where Cloud Storage raises the metageneration on each metadata change and
        // reports the bucket's class.
        return new
        {
            kind = "storage#object",
            id = $"{m.Bucket}/{m.Name}/{m.Generation}",
            selfLink = $"{baseUrl}storage/v1/b/{m.Bucket}/o/{escaped}",
            mediaLink = $"{baseUrl}download/storage/v1/b/{m.Bucket}/o/{escaped}?generation={m.Generation}&alt=media",
            name = m.Name,
            bucket = m.Bucket,
            generation = m.Generation.ToString(CultureInfo.InvariantCulture),
            metageneration = "1",
            contentType = m.ContentType,
            storageClass = "STANDARD",
            size = m.Size.ToString(CultureInfo.InvariantCulture),
            md5Hash = m.Md5Hash,
            crc32c = m.Crc32c,
            etag = ETag(m),
            timeCreated = time,
            updated = time,
            timeStorageClassUpdated = time,
        };
    }

    private static string ETag(Meta m) => Convert.ToBase64String(BitConverter.GetBytes(m.Generation)).TrimEnd('=');

    private static void SetObjectHeaders(HttpResponse response, Meta m)
    {
        response.Headers["x-goog-hash"] = $"crc32c={m.Crc32c},md5={m.Md5Hash}";
        response.Headers["x-goog-generation"] = m.Generation.ToString(CultureInfo.InvariantCulture);
        response.Headers["x-goog-metageneration"] = "1";
        response.Headers["x-goog-stored-content-length"] = m.Size.ToString(CultureInfo.InvariantCulture);
        response.Headers["x-goog-storage-class"] = "STANDARD";
        response.Headers.ETag = "\"" + ETag(m) + "\"";
        response.Headers.LastModified = m.TimeCreated.ToString("R");
    }

    private static IResult Error(int code, string reason, string message) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, domain = "global", reason } } } }, statusCode: code);

    private static IResult NoSuchObject(string bucket, string name) => Error(404, "notFound", $"No such object: {bucket}/{name}");
    private static IResult InvalidName() => Error(400, "invalid", "Invalid bucket or object name for this stand-in.");
    private static IResult PreconditionFailed() => Error(412, "conditionNotMet", "At least one of the pre-conditions you specified did not hold.");

    private static IResult XmlError(int status, string code, string message) =>
        Results.Content($"<?xml version='1.0' encoding='UTF-8'?><Error><Code>{code}</Code><Message>{System.Security.SecurityElement.Escape(message)}</Message></Error>",
            "application/xml; charset=UTF-8", Encoding.UTF8, status);

    /// <summary>
    /// Only ifGenerationMatch is honoured; ifGenerationNotMatch and the metageneration
    /// preconditions that Cloud Storage checks are ignored.
    /// </summary>
    private static long? IfGenerationMatch(HttpRequest r) =>
        long.TryParse(r.Query["ifGenerationMatch"], out var g) ? g : null;

    private static async Task<JsonNode?> ReadJsonBody(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>Path segments of the raw request target, each unescaped once (so "%2F" in an object
    /// name stays inside its segment).</summary>
    private static string[] RawSegments(HttpContext ctx)
    {
        var raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var path = raw.Split('?', 2)[0];
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
    }

    /// <summary>The segments after ".../storage/v1/".</summary>
    private static string[] ApiSegments(HttpContext ctx)
    {
        var s = RawSegments(ctx);
        return s[(Array.IndexOf(s, "v1") + 1)..];
    }
}

/// <summary>CRC-32C (Castagnoli), the checksum Cloud Storage reports and the client checks.</summary>
public static class Crc32C
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0x82F63B78u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        crc = ~crc;
        foreach (var b in data) crc = Table[(crc ^ b) & 0xff] ^ (crc >> 8);
        return ~crc;
    }
}
