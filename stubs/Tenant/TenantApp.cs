// Stand-in for the remote asset library, used to run and test the add-on locally.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using SkiaSharp;

public static class TenantApp
{
    static readonly FileExtensionContentTypeProvider Types = new();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<TenantStore>();
        var app = builder.Build();
        var s = app.Services.GetRequiredService<TenantStore>();
        var asset = $"/archives/{s.ArchiveId}/Samples/{{name}}.info";

        app.MapGet("/fotoweb/oauth2/authorize", (HttpRequest req) =>
        {
            var q = req.Query;
            // A code is issued at once, with no sign-in or consent page, and any non-empty
            // redirect_uri is accepted. A real OAuth 2.0 server signs the user in first and
            // redirects only to URIs registered for the client.
            if (!s.IsClient(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"])) return Results.BadRequest();
            var added = new Dictionary<string, string> { ["code"] = s.NewCode() };
            if (q.ContainsKey("state")) added["state"] = q["state"];
            return Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"], added));
        });

        app.MapPost("/fotoweb/oauth2/token", async (HttpRequest req) =>
        {
            var f = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            string id = f["client_id"], secret = f["client_secret"];
            var user = s.IsUser(id, secret);
            return f["grant_type"].ToString() switch
            {
                "authorization_code" => !user ? Error(401, "invalid_client") : s.UseCode(f["code"]) ? s.Issue() : Error(400, "invalid_grant"),
                "refresh_token" => !user ? Error(401, "invalid_client") : s.UseRefresh(f["refresh_token"]) ? s.Issue() : Error(400, "invalid_grant"),
                "client_credentials" => s.IsServer(id, secret) ? s.Issue(withRefreshToken: false) : Error(401, "invalid_client"),
                _ => Error(400, "unsupported_grant_type"),
            };
        });

        var api = app.MapGroup("/fotoweb").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && s.IsValid(auth[7..].Trim()) ? await next(ctx) : Results.Unauthorized();
        });

        api.MapGet($"/archives/{s.ArchiveId}/", (HttpRequest req) =>
        {
            var page = Math.Max(0, int.TryParse(req.Query["p"], out var p) ? p : 0);
            var files = s.Files();
            var sidecar = s.Sidecar();
            var data = files.Skip(page * s.PageSize).Take(s.PageSize).Select(f => (JsonNode)s.Asset(f, sidecar)).ToArray();
            var next = (page + 1) * s.PageSize < files.Length ? $"/fotoweb/archives/{s.ArchiveId}/?p={page + 1}" : null;
            return Results.Json(new JsonObject { ["data"] = new JsonArray(data), ["paging"] = new JsonObject { ["next"] = next } });
        });

        api.MapGet(asset, (string name) => s.Find(name) is { } path ? Results.Json(s.Asset(path, s.Sidecar())) : Results.NotFound());

        api.MapMethods(asset, ["EXPORT"], async (string name, HttpRequest req) =>
        {
            if (s.Find(name) == null) return Results.NotFound();
            var body = await ReadBody(req);
            if (body?["width"] is not JsonValue w || !w.TryGetValue<int>(out var width) || width <= 0) return Error(400, "invalid_width");
            var normal = $"{req.Scheme}://{req.Host}/fotoweb/exports/{Uri.EscapeDataString(name)}?w={width}";
            return Results.Json(new { export = new { image = new { normal } } });
        });

        api.MapPost("/services/renditions", async (HttpRequest req) =>
        {
            var href = (await ReadBody(req))?["href"] is JsonValue v && v.TryGetValue<string>(out var h) ? h : "";
            if (Uri.TryCreate(href, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http")) href = uri.AbsolutePath;
            string prefix = $"/fotoweb/archives/{s.ArchiveId}/Samples/", suffix = ".info/__renditions/ORIGINAL";
            var path = href.StartsWith(prefix) && href.EndsWith(suffix) && href.Length > prefix.Length + suffix.Length
                ? s.Find(Uri.UnescapeDataString(href[prefix.Length..^suffix.Length])) : null;
            return path == null ? Results.NotFound() : Results.Json(new { href = "/fotoweb/downloads/" + s.NewDownload(path) });
        });

        api.MapGet("/downloads/{id}", (string id) =>
        {
            if (s.FindDownload(id) is not { } d || !File.Exists(d.Path)) return Results.NotFound();
            return Interlocked.Increment(ref d.Hits) == 1 ? Results.StatusCode(202) : Results.Bytes(File.ReadAllBytes(d.Path), TypeOf(d.Path));
        });

        app.MapGet("/fotoweb/previews/{name}", (string name, HttpRequest req) => Image(s.Find(name), req.Query["size"]));
        app.MapGet("/fotoweb/exports/{name}", (string name, HttpRequest req) => Image(s.Find(name), req.Query["w"]));
        app.MapGet("/fotoweb/widgets/selection", (HttpRequest req) => Widget(s, req, false));
        app.MapGet("/fotoweb/widgets/publish", (HttpRequest req) => Widget(s, req, true));
        return app;
    }

    static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    internal static string TypeOf(string path) => Types.TryGetContentType(path, out var type) ? type : "application/octet-stream";

    static async Task<JsonObject> ReadBody(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // Scales JPEG and PNG files down to the given width; anything else, or anything already narrower, is served as is.
    static IResult Image(string path, string width)
    {
        if (path == null) return Results.NotFound();
        var type = TypeOf(path);
        var bytes = File.ReadAllBytes(path);
        var format = type == "image/png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        if (type is not ("image/jpeg" or "image/png") || !int.TryParse(width, out var w) || w <= 0) return Results.Bytes(bytes, type);
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap == null || bitmap.Width <= w) return Results.Bytes(bytes, type);
        var h = Math.Max(1, (int)Math.Round(bitmap.Height * (double)w / bitmap.Width));
        using var scaled = bitmap.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var data = scaled.Encode(format, 85);
        return Results.Bytes(data.ToArray(), type);
    }

    static IResult Widget(TenantStore s, HttpRequest req, bool publish)
    {
        if (!s.IsValid(req.Query["access_token"])) return Results.Text("Unauthorized", "text/plain", statusCode: 401);
        static string E(string text) => WebUtility.HtmlEncode(text);
        var origin = $"{req.Scheme}://{req.Host}";
        var html = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>Assets</title>")
            .Append("<style>.asset{margin:4px;width:220px;vertical-align:top}.asset img{display:block;max-width:200px}</style></head><body>")
            .Append(publish ? "<label>Width <input id=\"width\" type=\"number\" min=\"1\" value=\"800\"></label><br>" : "");
        foreach (var name in s.Files().Select(Path.GetFileName))
        {
            var escaped = Uri.EscapeDataString(name);
            html.Append($"<button type=\"button\" class=\"asset\" data-href=\"{E(s.AssetHref(name))}\"")
                .Append(publish ? $" data-export=\"{E($"{origin}/fotoweb/exports/{escaped}?w=")}\"" : "")
                .Append($"><img src=\"/fotoweb/previews/{E(escaped)}?size=200\" alt=\"\"><span>{E(name)}</span></button>");
        }
        html.Append("""
            <script>
            document.querySelectorAll('.asset').forEach(b => b.onclick = () => {
              const w = document.getElementById('width'), n = w && parseInt(w.value, 10);
              const m = { event: w ? 'assetExported' : 'assetSelected', asset: { href: b.dataset.href } };
              if (w) m.export = { image: { normal: b.dataset.export + (n > 0 ? n : 800) } };
              (window.opener || window.parent).postMessage(m, '*');
            });
            </script></body></html>
            """);
        return Results.Content(html.ToString(), "text/html; charset=utf-8");
    }
}

// Everything one running instance remembers: codes, tokens and downloads, plus reading the assets folder.
sealed class TenantStore(IConfiguration config, IWebHostEnvironment env)
{
    static readonly int[] PreviewSizes = [200, 800, 1600];
    readonly IConfigurationSection c = config.GetSection("Tenant");
    readonly ConcurrentDictionary<string, bool> codes = new(), refreshTokens = new();
    readonly ConcurrentDictionary<string, DateTime> accessTokens = new();
    readonly ConcurrentDictionary<string, Download> downloads = new();

    public string ArchiveId => c["ArchiveId"] ?? "5000";
    public int PageSize => Math.Max(1, c.GetValue("PageSize", 2));
    string Folder => Path.GetFullPath(c["AssetsFolder"] ?? "Samples", env.ContentRootPath);

    public bool IsClient(string id) => id == c["ClientId"];
    public bool IsUser(string id, string secret) => id == c["ClientId"] && secret == c["ClientSecret"];
    public bool IsServer(string id, string secret) => id == c["ServerClientId"] && secret == c["ServerClientSecret"];
    public bool IsValid(string token) => token != null && accessTokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;
    /// <summary>
    /// A code stays valid until its single use, with no expiry, and it is not checked against the
    /// client or redirect_uri it was issued for. OAuth 2.0 has codes expire shortly and match both.
    /// </summary>
    public bool UseCode(string code) => code != null && codes.TryRemove(code, out _);
    public bool UseRefresh(string token) => token != null && refreshTokens.TryRemove(token, out _);
    static string NewId(int bytes = 32) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    public string NewCode()
    {
        var code = NewId();
        codes[code] = true;
        return code;
    }

    // A client-credentials grant gets no refresh token, as OAuth 2.0 has it.
    public IResult Issue(bool withRefreshToken = true)
    {
        var lifetime = c.GetValue("TokenLifetimeSeconds", 3600);
        var access = NewId();
        accessTokens[access] = DateTime.UtcNow.AddSeconds(lifetime);
        if (!withRefreshToken) return Results.Json(new { access_token = access, expires_in = lifetime, token_type = "bearer" });
        var refresh = NewId();
        refreshTokens[refresh] = true;
        return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = lifetime, token_type = "bearer" });
    }

    public string NewDownload(string path)
    {
        var id = NewId(16);
        downloads[id] = new Download { Path = path };
        return id;
    }

    public Download FindDownload(string id) => downloads.TryGetValue(id, out var d) ? d : null;

    public string[] Files() => Directory.GetFiles(Folder)
        .Where(f => Path.GetFileName(f) != "metadata.json").Order(StringComparer.Ordinal).ToArray();

    public string Find(string name)
    {
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name == "metadata.json") return null;
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? path : null;
    }

    public JsonNode Sidecar()
    {
        var path = Path.Combine(Folder, "metadata.json");
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path), null, options) : null;
    }

    public string AssetHref(string name) => $"/fotoweb/archives/{ArchiveId}/Samples/{Uri.EscapeDataString(name)}.info";

    public JsonObject Asset(string path, JsonNode sidecar)
    {
        var name = Path.GetFileName(path);
        var href = AssetHref(name);
        var metadata = new JsonObject();
        if ((sidecar as JsonObject)?[name] is JsonObject fields)
            foreach (var (field, value) in fields) metadata[field] = new JsonObject { ["value"] = value?.DeepClone() };
        var previews = PreviewSizes.Select(size => (JsonNode)new JsonObject
        {
            ["size"] = size,
            ["href"] = $"/fotoweb/previews/{Uri.EscapeDataString(name)}?size={size}",
        });
        return new JsonObject
        {
            ["id"] = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(name)))[..12],
            ["filename"] = name,
            ["created"] = File.GetCreationTimeUtc(path).ToString("o"),
            ["modified"] = File.GetLastWriteTimeUtc(path).ToString("o"),
            ["href"] = href,
            ["previews"] = new JsonArray(previews.ToArray()),
            ["attributes"] = new JsonObject { ["imageattributes"] = new JsonObject { ["pixelwidth"] = PixelWidth(path) } },
            ["metadata"] = metadata,
            ["renditions"] = new JsonArray(new JsonObject { ["display_name"] = "Original File", ["href"] = href + "/__renditions/ORIGINAL" }),
        };
    }

    static int PixelWidth(string path)
    {
        if (TenantApp.TypeOf(path) != "image/svg+xml")
        {
            using var codec = SKCodec.Create(path);
            return codec?.Info.Width ?? 0;
        }
        try
        {
            var width = XDocument.Load(path).Root?.Attribute("width")?.Value ?? "";
            var number = new string(width.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
            return double.TryParse(number, CultureInfo.InvariantCulture, out var value) ? (int)value : 0;
        }
        catch (XmlException) { return 0; }
    }
}

sealed class Download
{
    public string Path;
    public int Hits;
}
