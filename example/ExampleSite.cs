/*
 * The example site that loads the add-on. It does the host's part (AddCymevexPlugin, media types,
 * settings) and stands in for what the CMS itself would serve: a cookie sign-in for a named
 * editor, the add-on's routes, its protected module's files, the shell module's view model, an
 * editor page with TinyMCE, a way to run the scheduled jobs and a read-only list of the media.
 */
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Xml.Linq;
using Cymevex.Norravan.Plugins.Optimizely;
using Cymevex.Norravan.Plugins.Optimizely.Controllers;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

public static class ExampleSite
{
    const string ModuleName = "Cymevex.Norravan.Plugins.Optimizely";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddCymevexPlugin();
        builder.Services.AddCms();
        builder.Services.AddControllersWithViews().AddApplicationPart(typeof(AuthenticationController).Assembly);
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => o.LoginPath = "/signin");
        var app = builder.Build();

        // The protected module's files, at {module root}{version}/, and TinyMCE from npm.
        var moduleFolder = Path.Combine(AppContext.BaseDirectory, "modules", "_protected", ModuleName);
        var rootPath = "/" + app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.RootPath.Trim('~', '/');
        var moduleRoot = $"{rootPath}/{ModuleName}/{VersionResolver.Resolve()}";
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(moduleFolder), RequestPath = moduleRoot });
        var tinymce = Path.Combine(app.Environment.ContentRootPath, "node_modules", "tinymce");
        if (Directory.Exists(tinymce))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(tinymce), RequestPath = "/tinymce" });
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapGet("/", () => Html("Example site",
            "<ul><li><a href='/signin'>Sign in</a></li><li><a href='/editor'>Editor</a></li><li><a href='/medialist'>Media</a></li>" +
            "<li><a href='/shell/module'>Shell module view model</a></li></ul>"));
        app.MapGet("/signin", () => Html("Sign in", "<form method='post'><input name='user' value='editor'> <button>Sign in</button></form>"));
        app.MapPost("/signin", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var claims = new[] { new Claim(ClaimTypes.Name, form["user"].ToString()), new Claim(ClaimTypes.Role, "WebEditors"), new Claim(ClaimTypes.Role, "CmsEditors") };
            await http.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
            return Results.Redirect(http.Request.Query["ReturnUrl"].FirstOrDefault() ?? "/");
        });
        app.MapControllerRoute("cymevex", "Authentication/{action=Index}", new { controller = "Authentication" });

        var module = XElement.Load(Path.Combine(moduleFolder, "module.config"));
        app.MapGet("/shell/module", (IServiceProvider services, IClientResourceService resources) =>
        {
            var shellModule = (ShellModule)ActivatorUtilities.CreateInstance(services, Type.GetType((string)module.Attribute("type"), true));
            var viewModel = shellModule.CreateViewModel(new ModuleTable(), resources);
            return Results.Text(JsonSerializer.Serialize(viewModel, viewModel.GetType()), "application/json");
        }).RequireAuthorization();

        app.MapGet("/editor", (int? content, string property, IContentLoader loader, TinyMceConfiguration tinyMce, MetadataHandlerRegistry registry) =>
        {
            var page = loader.Get<IContent>(new ContentReference(content ?? EPiServer.Web.SiteDefinition.Current.StartPage.ID));
            var settings = tinyMce.Default().ForEditor(page, property ?? "MainBody");
            var picker = registry.GetMetadataHandlers(typeof(ContentReference), "image").OfType<EditorDescriptor>().LastOrDefault();
            var pickerScript = picker == null ? "" : $@"
const {{ default: Picker }} = await import('{ClientClassUrl(module, moduleRoot, picker.ClientEditingClass)}');
new Picker(document.getElementById('image'), {{ ...{JsonSerializer.Serialize(picker.EditorConfiguration)}, contentReferenceId: '{page.ContentLink}' }});";
            return Html("Editor", $@"<h1>{WebUtility.HtmlEncode(page.Name)}</h1><textarea id='body'></textarea>
<p><label>Image <input id='image'></label></p><script src='/tinymce/tinymce.min.js'></script>
<script type='module'>tinymce.init({{ ...{JsonSerializer.Serialize<object>(settings)}, selector: '#body' }});{pickerScript}</script>");
        }).RequireAuthorization();

        app.MapPost("/jobs/{name}", (string name) =>
        {
            var type = typeof(CymeVexSettings).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && t.IsDefined(typeof(ScheduledPlugInAttribute), false));
            return type == null ? Results.NotFound() : Results.Text(((ScheduledJobBase)Activator.CreateInstance(type)).Execute());
        }).RequireAuthorization();

        app.MapGet("/medialist", (IContentLoader loader) =>
        {
            string Folder(IContent c) => c.ParentLink.ID == 0 ? "" : Folder(loader.Get<IContent>(c.ParentLink)) + "/" + c.Name;
            var rows = loader.GetDescendents(ContentReference.RootPage).Select(loader.Get<IContent>).OfType<MediaData>().Select(m =>
                $"<tr><td><a href='/media/{m.ContentLink.ID}/{WebUtility.UrlEncode(m.Name)}'>{WebUtility.HtmlEncode(m.Name)}</a></td><td>{m.ContentLink}</td>" +
                $"<td>{WebUtility.HtmlEncode(Folder(loader.Get<IContent>(m.ParentLink)))}</td><td>{m.BinaryData?.Length}</td><td>" +
                string.Join("<br>", m.Property.Select(p => WebUtility.HtmlEncode($"{p.Name}: {(p.Value is IEnumerable<string> list ? string.Join(", ", list) : p.Value)}"))) + "</td></tr>");
            return Html("Media", "<table border='1'><tr><th>Name</th><th>Id</th><th>Folder</th><th>Bytes</th><th>Properties</th></tr>" + string.Concat(rows) + "</table>" +
                "<form method='post' action='/jobs/CymeVexUpdateScheduledJob'><button>Run the synchronize job</button></form>" +
                "<form method='post' action='/jobs/CymeVexUpdateScheduledJobForce'><button>Run the synchronize job (force)</button></form>");
        }).RequireAuthorization();

        app.MapGet("/media/{id:int}/{name}", (int id, IContentLoader loader) =>
            loader.TryGet<MediaData>(new ContentReference(id), out var media) && media.BinaryData != null
                ? Results.Stream(media.BinaryData.OpenRead(), MimeTypes.TryGetContentType(media.Name, out var type) ? type : "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider MimeTypes = new();

    /// <summary>A client class such as "cymevex/widget/X" resolved through the module's dojo paths to its script.</summary>
    static string ClientClassUrl(XElement module, string moduleRoot, string clientClass)
    {
        var prefix = clientClass.Split('/')[0];
        var path = module.Descendants("paths").Elements("add").First(a => (string)a.Attribute("name") == prefix).Attribute("path").Value;
        return $"{moduleRoot}/{path}{clientClass[prefix.Length..]}.js";
    }

    static IResult Html(string title, string body) =>
        Results.Content($"<!doctype html><html><head><meta charset='utf-8'><title>{title}</title></head><body>{body}</body></html>", "text/html");
}
