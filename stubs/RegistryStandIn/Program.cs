// Stands in for the report registry the host's Marketplace talks to: OAuth client-credentials
// tokens, the published report list (scripts sealed as the host expects) and installs counted per
// installation.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RegistryStandIn;

public partial class Program
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the app. Tests pass their own <paramref name="url"/> (e.g. "http://127.0.0.1:0") and, when
    /// not run from the build output, <paramref name="contentRoot"/> = this project's folder.
    /// </summary>
    public static WebApplication Create(string[] args, string? url = null, string? contentRoot = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRoot ?? AppContext.BaseDirectory,
        });
        if (url is not null)
            builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton<Registry>();
        var app = builder.Build();

        app.MapPost("/oauth/token", async (HttpRequest request, Registry registry) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            var token = registry.IssueToken(form["client_id"].ToString(), form["client_secret"].ToString());
            return token is null
                ? Results.Json(new { error = "invalid_client" }, statusCode: 401)
                : Results.Json(new { access_token = token, token_type = "Bearer", expires_in = registry.TokenLifetimeSeconds });
        });

        app.MapGet("/api/reports", (HttpRequest request, Registry registry) =>
            registry.ClientOf(request) is null
                ? Results.Unauthorized()
                : Results.Json(registry.LoadReports().Select(registry.ToPackage)));

        app.MapPost("/api/reports/{id:guid}/install", (Guid id, InstallRequest body, HttpRequest request, Registry registry) =>
        {
            if (registry.ClientOf(request) is null)
                return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(body.InstallationId))
                return Results.BadRequest(new { error = "installationId is required" });
            var report = registry.LoadReports().FirstOrDefault(r => r.Id == id);
            if (report is null)
                return Results.NotFound();
            registry.RecordInstall(id, body.InstallationId.Trim());
            return Results.Json(registry.ToPackage(report));
        });

        return app;
    }
}

public sealed record InstallRequest(string? InstallationId);

/// <summary>One report of reports.json; Script is a path under the content root, null for none.</summary>
public sealed record StoredReport(
    Guid Id, string Code, string Name, string Description, string Category, string SubCategory, int SortOrder,
    string Version, DateTimeOffset UpdatedUtc, bool IsDeprecated, string? Script,
    JsonElement Parameters, JsonElement Columns, JsonElement Visualizations);

public sealed record RegistryClient(string ClientId, string ClientSecret);

public sealed class Registry
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IConfiguration _config;
    private readonly string _root;
    private readonly byte[] _symmetricKey;
    private readonly RSA _signingKey = RSA.Create();
    private readonly ConcurrentDictionary<string, (string ClientId, DateTimeOffset ExpiresUtc)> _tokens = new();
    // report id -> installation id -> last install
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, DateTimeOffset>> _installs = new();
    private readonly ConcurrentDictionary<Guid, int> _downloads = new();

    public Registry(IConfiguration config, IHostEnvironment env)
    {
        _config = config;
        _root = env.ContentRootPath;
        _symmetricKey = Convert.FromBase64String(config["ReportScript:SymmetricKeyBase64"] ?? "");
        _signingKey.ImportFromPem(config["ReportScript:PrivateKeyPem"]);
    }

    public int TokenLifetimeSeconds => _config.GetValue("Registry:TokenLifetimeSeconds", 3600);

    public string? IssueToken(string clientId, string clientSecret)
    {
        var known = _config.GetSection("Registry:Clients").Get<List<RegistryClient>>() ?? [];
        if (!known.Any(c => c.ClientId == clientId && c.ClientSecret == clientSecret))
            return null;
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = (clientId, DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds));
        return token;
    }

    /// <summary>The client whose unexpired bearer token the request carries, or null.</summary>
    public string? ClientOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
            && _tokens.TryGetValue(header[7..].Trim(), out var t) && t.ExpiresUtc > DateTimeOffset.UtcNow
            ? t.ClientId : null;
    }

    /// <summary>Read on every call, so an edited file (e.g. a new version) shows at once.</summary>
    public List<StoredReport> LoadReports()
    {
        var path = Path.Combine(_root, _config["Registry:ReportsFile"] ?? "reports.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.GetProperty("reports").Deserialize<List<StoredReport>>(Json) ?? [];
    }

    public void RecordInstall(Guid reportId, string installationId)
    {
        _installs.GetOrAdd(reportId, _ => new())[installationId] = DateTimeOffset.UtcNow;
        _downloads.AddOrUpdate(reportId, 1, (_, n) => n + 1);
    }

    /// <summary>The report as the host's RegistryReportDto reads it, with its script sealed.</summary>
    public object ToPackage(StoredReport r)
    {
        var (cipher, signature, hash) = r.Script is null
            ? ("", "", "")
            : Seal(File.ReadAllText(Path.Combine(_root, r.Script)));
        var installs = _installs.GetValueOrDefault(r.Id);
        return new
        {
            r.Id, r.Code, r.Name, r.Description, r.Category, r.SubCategory, r.SortOrder,
            ParametersJson = r.Parameters.GetRawText(),
            ColumnsJson = r.Columns.GetRawText(),
            VisualizationsJson = r.Visualizations.GetRawText(),
            r.Version,
            DownloadCount = _downloads.GetValueOrDefault(r.Id),
            UniqueClientInstallCount = installs?.Count ?? 0,
            LastClientInstallUtc = installs is { IsEmpty: false } ? installs.Values.Max() : (DateTimeOffset?)null,
            r.UpdatedUtc,
            ScriptCiphertext = cipher,
            ScriptHash = hash,
            ScriptSignature = signature,
            r.IsDeprecated,
        };
    }

    /// <summary>
    /// Ciphertext = Base64(nonce[12] || AES-GCM ciphertext || tag[16]); signature = RSA PKCS#1 v1.5
    /// SHA-256 over the UTF-8 ciphertext string; hash = lowercase hex SHA-256 of the plaintext.
    /// </summary>
    private (string Cipher, string Signature, string Hash) Seal(string script)
    {
        var plain = Encoding.UTF8.GetBytes(script);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedBytes = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(_symmetricKey, 16))
            aes.Encrypt(nonce, plain, sealedBytes, tag);
        var cipher = Convert.ToBase64String([.. nonce, .. sealedBytes, .. tag]);
        var signature = Convert.ToBase64String(_signingKey.SignData(
            Encoding.UTF8.GetBytes(cipher), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return (cipher, signature, Convert.ToHexStringLower(SHA256.HashData(plain)));
    }
}
