// A stand-in for a Google service account and Google's OAuth token endpoint, used by cyrelor's tests
// and local runs. It makes the service-account key file the product loads, exchanges JWT-bearer
// assertions for access tokens at POST /token, and checks the bearer tokens and signatures that
// the storage stand-in receives (self-signed JWTs or tokens issued here).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class ServiceAccount
{
    public string KeyFile { get; }
    public string ClientEmail { get; }
    private readonly RSA _key;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _issued = new();

    private ServiceAccount(string keyFile, string clientEmail, RSA key)
    {
        KeyFile = keyFile;
        ClientEmail = clientEmail;
        _key = key;
    }

    /// <summary>Reads the key file, or writes a new one with a fresh RSA 2048 key. token_uri is
    /// kept pointing at this run's /token.</summary>
    public static ServiceAccount LoadOrCreate(string keyFile, string tokenUri)
    {
        JsonObject json;
        var changed = false;
        if (File.Exists(keyFile))
        {
            json = JsonNode.Parse(File.ReadAllText(keyFile))!.AsObject();
        }
        else
        {
            using var rsa = RSA.Create(2048);
            json = new JsonObject
            {
                ["type"] = "service_account",
                ["project_id"] = "cyrelor-standin",
                ["private_key_id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)),
                ["private_key"] = rsa.ExportPkcs8PrivateKeyPem() + "\n",
                ["client_email"] = "standin@cyrelor-standin.iam.gserviceaccount.com",
                ["client_id"] = "100000000000000000001",
                ["auth_uri"] = "https://accounts.google.com/o/oauth2/auth",
                ["token_uri"] = tokenUri,
                ["auth_provider_x509_cert_url"] = "https://www.googleapis.com/oauth2/v1/certs",
                ["client_x509_cert_url"] = "https://www.googleapis.com/robot/v1/metadata/x509/standin%40cyrelor-standin.iam.gserviceaccount.com",
                ["universe_domain"] = "googleapis.com",
            };
            changed = true;
        }
        if ((string?)json["token_uri"] != tokenUri)
        {
            json["token_uri"] = tokenUri;
            changed = true;
        }
        if (changed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
            File.WriteAllText(keyFile, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        var key = RSA.Create();
        key.ImportFromPem((string)json["private_key"]!);
        return new ServiceAccount(keyFile, (string)json["client_email"]!, key);
    }

    public void Map(WebApplication app)
    {
        // OAuth 2.0 JWT-bearer grant, as Google's token endpoint answers it.
        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            if (form?["grant_type"].ToString() != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                return Results.Json(new { error = "unsupported_grant_type", error_description = "Only the jwt-bearer grant is served here." }, statusCode: 400);
            if (VerifyJwt(form["assertion"].ToString()) is null)
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT Signature." }, statusCode: 400);
            var token = "ya29.standin-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _issued[token] = DateTimeOffset.UtcNow.AddHours(1);
            return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });
    }

    /// <summary>True for "Bearer x" where x was issued by /token and has not expired, or is a JWT
    /// signed with this account's key.</summary>
    public bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        var token = header[7..].Trim();
        if (_issued.TryGetValue(token, out var expiry)) return expiry > DateTimeOffset.UtcNow;
        return VerifyJwt(token) is not null;
    }

    /// <summary>Checks an RS256 JWT against this account's key and its exp claim; returns the
    /// payload, or null.</summary>
    public JsonObject? VerifyJwt(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var header = JsonNode.Parse(Base64Url(parts[0]))!.AsObject();
            if ((string?)header["alg"] != "RS256") return null;
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!_key.VerifyData(signed, Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            var payload = JsonNode.Parse(Base64Url(parts[1]))!.AsObject();
            var exp = payload["exp"]?.GetValue<long>() ?? 0;
            return DateTimeOffset.FromUnixTimeSeconds(exp) > DateTimeOffset.UtcNow.AddMinutes(-5) ? payload : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Checks an RSA-SHA256 (PKCS#1 v1.5) signature made with this account's key.</summary>
    public bool VerifySignature(byte[] data, byte[] signature) =>
        _key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
