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

/// <summary>
/// Build only configures the app; Program.cs starts it with Run.
/// </summary>
public static class ExampleSite
{
    const string ModuleName = "Cymevex.Norravan.Plugins.Optimizely";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddCymevexPlugin();
        builder.Services.AddCms();
        // MVC finds controllers only in registered application parts, so without the add-on's
        // assembly here the Authentication route below would match no controller.
        builder.Services.AddControllersWithViews().AddApplicationPart(typeof(AuthenticationController).Assembly);
        // Without the cookie, a RequireAuthorization endpoint redirects to /signin with a
        // ReturnUrl query that the sign-in POST reads back.
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => o.LoginPath = "/signin");
        var app = builder.Build();

        // The protected module's files, at {module root}{version}/, and TinyMCE, dojo and dijit from npm.
        var moduleFolder = Path.Combine(AppContext.BaseDirectory, "modules", "_protected", ModuleName);
        // Trims '~' and '/' from both ends and adds one leading slash, e.g. "~/x/" becomes "/x".
        var rootPath = "/" + app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.RootPath.Trim('~', '/');
        // The same prefix heads the Dojo paths below, so the requests Dojo makes land in the
        // folder served on the next line.
        var moduleRoot = $"{rootPath}/{ModuleName}/{VersionResolver.Resolve()}";
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(moduleFolder), RequestPath = moduleRoot });
        foreach (var package in new[] { "tinymce", "dojo", "dijit" })
        {
            var folder = Path.Combine(app.Environment.ContentRootPath, "node_modules", package);
            // A package absent from node_modules is skipped, so the site still starts and pages
            // loading its scripts get 404s.
            if (Directory.Exists(folder))
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), RequestPath = "/" + package });
        }
        // Authentication must run first so the cookie's principal exists when authorization checks
        // it.
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapGet("/", () => Html("Example site",
            "<ul><li><a href='/signin'>Sign in</a></li><li><a href='/editor'>Editor</a></li><li><a href='/medialist'>Media</a></li>" +
            "<li><a href='/shell/module'>Shell module view model</a></li></ul>"));
        // With no action the form posts to the current URL, query included, so ReturnUrl reaches
        // the POST handler.
        app.MapGet("/signin", () => Html("Sign in", "<form method='post'><input name='user' value='editor'> <button>Sign in</button></form>"));
        app.MapPost("/signin", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            // The typed name becomes the Name claim with no password check, and every sign-in gets
            // both the WebEditors and CmsEditors roles.
            var claims = new[] { new Claim(ClaimTypes.Name, form["user"].ToString()), new Claim(ClaimTypes.Role, "WebEditors"), new Claim(ClaimTypes.Role, "CmsEditors") };
            await http.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
            // Falls back to the home page when no ReturnUrl came with the request.
            return Results.Redirect(http.Request.Query["ReturnUrl"].FirstOrDefault() ?? "/");
        });
        // Index is the default action; the picker's fetchUrl, /Authentication/FetchCF, resolves
        // here to the FetchCF action.
        app.MapControllerRoute("cymevex", "Authentication/{action=Index}", new { controller = "Authentication" });

        // Read once while building; XElement.Load throws on a missing module.config, so Build
        // fails before serving anything.
        var module = XElement.Load(Path.Combine(moduleFolder, "module.config"));
        // The module's dojo paths, mapped under its root as the CMS maps them for Dojo's loader.
        var dojoPaths = module.Descendants("paths").Elements("add").ToDictionary(a => (string)a.Attribute("name"), a => $"{moduleRoot}/{(string)a.Attribute("path")}");
        app.MapGet("/shell/module", (IServiceProvider services, IClientResourceService resources) =>
        {
            // The root's type attribute names the ShellModule class; Type.GetType throws if it is
            // not found, and ActivatorUtilities fills the constructor from services.
            var shellModule = (ShellModule)ActivatorUtilities.CreateInstance(services, Type.GetType((string)module.Attribute("type"), true));
            var viewModel = shellModule.CreateViewModel(new ModuleTable(), resources);
            // Serializing with the runtime type keeps the derived view model's own properties,
            // which the declared type would leave out.
            return Results.Text(JsonSerializer.Serialize(viewModel, viewModel.GetType()), "application/json");
        }).RequireAuthorization();

        app.MapGet("/editor", (int? content, string property, IContentLoader loader, TinyMceConfiguration tinyMce, MetadataHandlerRegistry registry) =>
        {
            // Without ?content= the current site's start page is used; an id with no content makes
            // Get throw.
            var page = loader.Get<IContent>(new ContentReference(content ?? EPiServer.Web.SiteDefinition.Current.StartPage.ID));
            var settings = tinyMce.Default().ForEditor(page, property ?? "MainBody");
            // Takes the last descriptor found for ContentReference with the image hint; with none,
            // pickerScript stays empty and no Dojo is loaded.
            var picker = registry.GetMetadataHandlers(typeof(ContentReference), "image").OfType<EditorDescriptor>().LastOrDefault();
            // The CMS's part for the property: Dojo loads the descriptor's ClientEditingClass and the
            // widget is created with its EditorConfiguration, started and listened to.
            var pickerScript = picker == null ? "" : $@"
<script>var dojoConfig = {{ async: true, packages: [{{ name: 'dojo', location: '/dojo' }}, {{ name: 'dijit', location: '/dijit' }}], paths: {JsonSerializer.Serialize(dojoPaths)} }};</script>
<script src='/dojo/dojo.js'></script>
<script>require([{JsonSerializer.Serialize(picker.ClientEditingClass)}], function (Picker) {{
  var widget = new Picker(Object.assign({JsonSerializer.Serialize(picker.EditorConfiguration)}, {{ contentReferenceId: '{page.ContentLink}' }}));
  widget.placeAt('picker');
  widget.startup();
  widget.on('change', function () {{ document.getElementById('image').textContent = widget.get('value'); }});
}});</script>";
            // Settings serialized as object write their runtime properties, and spreading them
            // first lets selector '#body' override any selector inside them.
            return Html("Editor", $@"<h1>{WebUtility.HtmlEncode(page.Name)}</h1><textarea id='body'></textarea>
<p>Image <output id='image'></output> <span id='picker'></span></p><script src='/tinymce/tinymce.min.js'></script>
<script type='module'>tinymce.init({{ ...{JsonSerializer.Serialize<object>(settings)}, selector: '#body' }});</script>{pickerScript}");
        }).RequireAuthorization();

        app.MapPost("/jobs/{name}", (string name) =>
        {
            // Matches an exact, case-sensitive class name in the add-on's assembly, on a type that
            // carries ScheduledPlugInAttribute itself rather than by inheritance.
            var type = typeof(CymeVexSettings).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && t.IsDefined(typeof(ScheduledPlugInAttribute), false));
            // Activator.CreateInstance needs a public parameterless constructor; the string
            // Execute returns is sent back as plain text.
            return type == null ? Results.NotFound() : Results.Text(((ScheduledJobBase)Activator.CreateInstance(type)).Execute());
        }).RequireAuthorization();

        app.MapGet("/medialist", (IContentLoader loader) =>
        {
            // Walks ParentLink up; the top item, whose parent id is 0, adds nothing, so for B
            // under A under it, Folder(B) = "" + "/A" + "/B" = "/A/B".
            string Folder(IContent c) => c.ParentLink.ID == 0 ? "" : Folder(loader.Get<IContent>(c.ParentLink)) + "/" + c.Name;
            // Only MediaData among the root's descendants is listed; a null blob leaves the Bytes
            // cell empty, and string-list values are joined with commas.
            var rows = loader.GetDescendents(ContentReference.RootPage).Select(loader.Get<IContent>).OfType<MediaData>().Select(m =>
                $"<tr><td><a href='/media/{m.ContentLink.ID}/{WebUtility.UrlEncode(m.Name)}'>{WebUtility.HtmlEncode(m.Name)}</a></td><td>{m.ContentLink}</td>" +
                $"<td>{WebUtility.HtmlEncode(Folder(loader.Get<IContent>(m.ParentLink)))}</td><td>{m.BinaryData?.Length}</td><td>" +
                string.Join("<br>", m.Property.Select(p => WebUtility.HtmlEncode($"{p.Name}: {(p.Value is IEnumerable<string> list ? string.Join(", ", list) : p.Value)}"))) + "</td></tr>");
            // The forms name job classes, so renaming a job class breaks its button.
            return Html("Media", "<table border='1'><tr><th>Name</th><th>Id</th><th>Folder</th><th>Bytes</th><th>Properties</th></tr>" + string.Concat(rows) + "</table>" +
                "<form method='post' action='/jobs/CymeVexUpdateScheduledJob'><button>Run the synchronize job</button></form>" +
                "<form method='post' action='/jobs/CymeVexUpdateScheduledJobForce'><button>Run the synchronize job (force)</button></form>");
        }).RequireAuthorization();

        // The {name} segment is not used; the id finds the media, and its stored name picks the
        // content type, else application/octet-stream.
        app.MapGet("/media/{id:int}/{name}", (int id, IContentLoader loader) =>
            loader.TryGet<MediaData>(new ContentReference(id), out var media) && media.BinaryData != null
                ? Results.Stream(media.BinaryData.OpenRead(), MimeTypes.TryGetContentType(media.Name, out var type) ? type : "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    /// <summary>
    /// Maps file extensions to MIME types for the media route.
    /// </summary>
    static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider MimeTypes = new();

    /// <summary>
    /// Title and body are inserted as raw HTML; callers encode content text, as /editor and
    /// /medialist do.
    /// </summary>
    static IResult Html(string title, string body) =>
        Results.Content($"<!doctype html><html><head><meta charset='utf-8'><title>{title}</title></head><body>{body}</body></html>", "text/html");
}
