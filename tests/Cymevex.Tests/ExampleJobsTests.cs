/*
 * The editor's jobs, run through the example site as it is joined: sign-in, Login and Callback,
 * Refresh, FetchCF and Fetch, the scheduled jobs, the shell module and the TinyMCE wiring.
 */
using System.Net;
using System.Text.Json;
using Cymevex.Norravan.Plugins.Optimizely;
using Cymevex.Norravan.Plugins.Optimizely.Controllers;
using Cymevex.Norravan.Plugins.Optimizely.Events;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Integration;
using EPiServer.Security;
using EPiServer.Web;
using Example.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cymevex.Norravan.Plugins.Optimizely.ScheduledJobs;

namespace Cymevex.Tests;

/// <summary>A host's media type that does not implement ICymeVexMedia.</summary>
[MediaDescriptor(ExtensionString = "tif")]
public class PlainFile : MediaData { }

/// <summary>
/// Shares the Sites fixture, so content imported by one test stays in the tree for the tests that
/// run after it.
/// </summary>
[Collection("sites")]
public class ExampleJobsTests(Sites sites)
{
    /// <summary>
    /// This is resolved from the example site's own service provider, so the tests read and change
    /// the same content the HTTP requests work on.
    /// </summary>
    IContentRepository Content => sites.Services.GetRequiredService<IContentRepository>();

    /// <summary>
    /// This loads every item below the root page and is enumerated anew on each use, so a count
    /// taken before a request and one taken after it both see the tree as it is at that moment.
    /// </summary>
    IEnumerable<IContent> AllContent => Content.GetDescendents(ContentReference.RootPage).Select(Content.Get<IContent>);

    /// <summary>
    /// Signing in to the site alone is not enough for the fetch endpoints; LogIn also runs the
    /// tenant login, so a refresh token is stored for the user.
    /// </summary>
    async Task<HttpClient> LoggedIn()
    {
        var client = await sites.SignedIn();
        await sites.LogIn(client);
        return client;
    }

    [Fact]
    public async Task Requests_without_sign_in_are_refused()
    {
        // Redirects are not followed, so the refusal itself, a redirect to sign-in, is what the
        // assertions see.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(sites.ExampleUrl) };
        var response = await client.GetAsync("/Authentication/Refresh");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Only the path is compared, so any query the sign-in redirect carries does not matter.
        Assert.StartsWith("/signin", response.Headers.Location.AbsolutePath);
    }

    [Fact]
    public async Task Login_goes_to_the_tenant_and_Callback_stores_the_refresh_token()
    {
        // A user of its own keeps this test's cookie and store row apart from those of other
        // tests.
        using var client = await sites.SignedIn("callback-user");
        var login = await client.GetAsync("/Authentication/Login");
        // Login answers with a redirect to the tenant's OAuth authorize endpoint in code flow,
        // carrying the example's client id.
        Assert.StartsWith(sites.TenantUrl + "/fotoweb/oauth2/authorize?response_type=code&client_id=example-client", login.Headers.Location.ToString());

        var callback = await sites.LogIn(client);
        // VersionResolver supplies the version segment of the module path, so the expected page
        // follows the installed package.
        Assert.StartsWith($"/EPiServer/Cymevex.Norravan.Plugins.Optimizely/{VersionResolver.Resolve()}/ClientResources/plugin/loggedIn.html?", callback.Headers.Location.OriginalString);
        // The cookie name is built from the user and the current site id, so each user and site
        // pair gets its own cookie.
        var cookieName = AuthenticationController.CreateCookieName("callback-user", SiteDefinition.Current.Id);
        Assert.Contains(callback.Headers.GetValues("Set-Cookie"), c => c.StartsWith(cookieName + "="));
        // Following the redirect shows that the loggedIn page is really served from the module's
        // resources.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(callback.Headers.Location)).StatusCode);

        var store = sites.Services.GetRequiredService<DynamicDataStoreFactory>().CreateStore("CymevexUserData", null);
        // Encrypt gives the same output for the same input, so encrypting the user name again
        // finds that user's row; the store's items are read through reflection because their type
        // is only known to the plug-in.
        var row = store.Items<IDynamicData>().Single(d => (string)d.GetType().GetProperty("UserId").GetValue(d) == new CryptographyService().Encrypt("callback-user"));
        // The row's Data holds one "siteId=" entry per site, which is how the token is kept per
        // site.
        Assert.Contains(SiteDefinition.Current.Id + "=", (string)row.GetType().GetProperty("Data").GetValue(row));

        // A callback with a code from a sign-in another browser started stores nothing.
        var foreignCallback = await Sites.CallbackUrl(client);
        using var victim = await sites.SignedIn("victim-user");
        // The foreign callback still answers OK, so the only sign that nothing was stored is the
        // Refresh below.
        Assert.Equal(HttpStatusCode.OK, (await victim.GetAsync(foreignCallback)).StatusCode);
        // Refresh still answers "login" for the victim, which shows that no token was stored under
        // that user.
        Assert.Equal("login", await victim.GetStringAsync("/Authentication/Refresh"));
    }

    [Fact]
    public async Task Refresh_answers_login_without_a_stored_token_and_a_token_with_one()
    {
        using var client = await sites.SignedIn("refresh-user");
        // Before any tenant login, no token is stored, so Refresh answers the word "login" instead
        // of a token.
        Assert.Equal("login", await client.GetStringAsync("/Authentication/Refresh"));

        await sites.LogIn(client);
        var first = await client.GetStringAsync("/Authentication/Refresh");
        var second = await client.GetStringAsync("/Authentication/Refresh");
        Assert.Equal(64, first.Length);
        // Each token is 64 characters long, and two calls in a row give different values, so each
        // Refresh obtains a fresh token instead of returning a cached one.
        Assert.NotEqual(first, second);
    }

    [Fact]
    public async Task Fetch_imports_an_image_into_a_date_folder_with_its_metadata()
    {
        using var client = await LoggedIn();
        // hostcontent=3 is the content the image is picked for; the same id shows up as the editor
        // page's contentReferenceId below.
        var html = await client.GetStringAsync($"/Authentication/Fetch?image={Sites.Href("forest.jpg")}&hostcontent=3");

        var media = AllContent.OfType<ImageFile>().Single(m => m.Name == "forest.jpg");
        // An image is answered as an img tag with the media's site URL, the plug-in's class, and
        // the asset's description as alt text.
        Assert.Equal($"<img src='/media/{media.ContentLink.ID}/forest.jpg' class='cymevex-img' alt='A gradient standing in for a forest.'/>", html);
        var month = Content.Get<ContentFolder>(media.ParentLink);
        var year = Content.Get<ContentFolder>(month.ParentLink);
        // Imports go into a month folder inside a year folder under content 2, which is the
        // default RootFolderId; for example, an import in March 2026 lands in 2 / "2026" / "3",
        // because the month is written without a leading zero.
        Assert.Equal((DateTime.Now.Month.ToString(), DateTime.Now.Year.ToString(), 2), (month.Name, year.Name, year.ParentLink.ID));
        Assert.Equal(["forest", "green", "nature"], media.Keywords);
        Assert.Equal(["Alex Example"], media.Photographers);
        Assert.Equal("Example Org", media.Copyright);
        Assert.Equal(12, media.CymeVexId.Length);
        Assert.True(media.BinaryData.Length > 0);
        // The imported blob is served by the site's own media route.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/media/{media.ContentLink.ID}/forest.jpg")).StatusCode);
    }

    [Fact]
    public async Task Fetch_of_an_svg_takes_the_original_rendition_and_answers_a_link()
    {
        using var client = await LoggedIn();
        var name = sites.NewAsset("badge.svg");
        var html = await client.GetStringAsync($"/Authentication/Fetch?image={Sites.Href(name)}&hostcontent=3");

        var media = AllContent.OfType<GenericFile>().Single(m => m.Name == name);
        // An SVG is imported as a GenericFile rather than an ImageFile, and the answer is a plain
        // link instead of an img tag.
        Assert.Equal($"<a href='/media/{media.ContentLink.ID}/{name}'>{name}</a>", html);
        // The DownloadAPI marker in the stored URL records that the original was downloaded
        // instead of a preview.
        Assert.Contains("|DownloadAPI|", media.CymeVexUrl);
        using var blob = new StreamReader(media.BinaryData.OpenRead());
        // The blob equals the asset file exactly, so no rendition was made from it.
        Assert.Equal(File.ReadAllText(Path.Combine(sites.AssetsFolder, name)), blob.ReadToEnd());
    }

    [Fact]
    public async Task Media_types_without_the_library_interface_are_imported_and_refreshed()
    {
        using var client = await LoggedIn();
        var config = sites.Services.GetRequiredService<IConfiguration>();
        var allowed = config["CymeVex:AllowedTypes"];
        // A random eight-character name keeps this copy from colliding with files left by earlier
        // runs.
        var name = Guid.NewGuid().ToString("N")[..8] + ".tif";
        File.Copy(Path.Combine(sites.AssetsFolder, "forest.jpg"), Path.Combine(sites.AssetsFolder, name));
        // The configuration is changed at runtime to add .tif, and the finally block restores the
        // old list so later tests see the usual allowed types.
        config["CymeVex:AllowedTypes"] = allowed + ",.tif";
        try
        {
            // FetchCF answers only the new content id as text, which is why it can be parsed
            // straight into a ContentReference.
            var id = await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}");
            var media = Content.Get<PlainFile>(new ContentReference(id));
            Assert.True(media.BinaryData.Length > 0);

            var assets = sites.Services.GetRequiredService<IAssetSynchronizer>();
            // The URL passed here joins the asset's URL and a preview path with '|', the same form
            // the plug-in stores in CymeVexUrl; a true result means the file was synchronized.
            Assert.True(await assets.SynchronizeFile(media, $"{sites.TenantUrl}{Sites.Href(name)}|/fotoweb/previews/{name}?size=200", false, null));
            // NotSame compares instances: after the refresh, the stored media holds a new blob.
            Assert.NotSame(media.BinaryData, Content.Get<PlainFile>(media.ContentLink).BinaryData);
        }
        finally { config["CymeVex:AllowedTypes"] = allowed; }
    }

    class WithoutServerApiSettings : CymeVexSettings
    {
        /// <summary>
        /// Only UseOauth is overridden, so every other setting keeps its default.
        /// </summary>
        public override bool UseOauth => false;
    }

    [Fact]
    public async Task Without_the_server_api_a_pick_takes_the_original_rendition_from_its_default_path()
    {
        // Only the synchronizer goes without the server API: the tenant stand-in wants a token for
        // the rendition and the download, which the site's client still sends.
        var s = sites.Services;
        // The synchronizer is built by hand from the site's own services, so only its settings
        // differ from the registered one.
        var synchronizer = new CymeVexSynchronizer(s.GetRequiredService<ICymeVexHttpClient>(), s.GetRequiredService<IAssetSynchronizer>(), new WithoutServerApiSettings(),
            s.GetRequiredService<IdentityMappingService>(), s.GetRequiredService<CymeVexEvents>(), Content, s.GetRequiredService<IConfiguration>());
        var name = sites.NewAsset("badge.svg");
        // FetchItemReference answers the new media's reference, and because the asset is an SVG it
        // is loaded as a GenericFile.
        var media = Content.Get<GenericFile>(await synchronizer.FetchItemReference(Sites.Href(name), null, false, null));
        using var blob = new StreamReader(media.BinaryData.OpenRead());
        Assert.Equal(File.ReadAllText(Path.Combine(sites.AssetsFolder, name)), blob.ReadToEnd());

        // Without a token the tenant stand-in won't serve its refresh, so it leaves the site's tree.
        Content.Move(media.ContentLink, Content.Save(Content.GetDefault<ContentFolder>(ContentReference.EmptyReference)), AccessLevel.NoAccess, AccessLevel.NoAccess);
    }

    [Fact]
    public async Task Fetch_with_export_answers_the_export_link_without_importing()
    {
        using var client = await LoggedIn();
        var count = AllContent.Count();
        var exportUrl = sites.TenantUrl + "/fotoweb/exports/logo.png?w=100";
        // With export=true the controller answers from exporturl alone, so no image parameter is
        // sent.
        var html = await client.GetStringAsync($"/Authentication/Fetch?export=true&exporturl={Uri.EscapeDataString(exportUrl)}&hostcontent=3");
        // The export URL is HTML-encoded into the src, and the alt text is empty because no asset
        // metadata is read.
        Assert.Equal($"<img src='{WebUtility.HtmlEncode(exportUrl)}' class='cymevex-img' alt=''/>", html);
        // The content count is unchanged, so nothing was imported.
        Assert.Equal(count, AllContent.Count());
    }

    [Fact]
    public async Task Fetch_with_an_export_link_imports_that_export()
    {
        using var client = await LoggedIn();
        var name = sites.NewAsset("harbour.jpg");
        var exportUrl = $"{sites.TenantUrl}/fotoweb/exports/{name}?w=300";
        var id = await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}&exporturl={Uri.EscapeDataString(exportUrl)}");

        var media = Content.Get<ImageFile>(new ContentReference(id));
        // The stored URL starts with the asset URL, then the export URL, then the ExportWidget
        // marker, all joined by '|'.
        Assert.StartsWith($"{sites.TenantUrl}{Sites.Href(name)}|{exportUrl}|ExportWidget|", media.CymeVexUrl);
        // Fetching the same asset with the same export again answers the same id, so no second
        // copy is made.
        Assert.Equal(id, await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}&exporturl={Uri.EscapeDataString(exportUrl)}"));
    }

    [Fact]
    public async Task Fetch_refuses_an_extension_that_is_not_allowed()
    {
        using var client = await LoggedIn();
        // The extension is taken from the file name before its .info suffix, so this asset is
        // checked as .txt.
        var response = await client.GetAsync("/Authentication/Fetch?image=/fotoweb/archives/5000/Samples/notes.txt.info&hostcontent=3");
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, response.StatusCode);
        // A refused type is answered with 415 and a message that names the extension.
        Assert.StartsWith("File extension not valid '.txt'", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_cancelled_download_event_stops_the_import()
    {
        using var client = await LoggedIn();
        var name = sites.NewAsset("logo.png");
        var events = sites.Services.GetRequiredService<CymeVexEvents>();
        // The handler cancels only this test's asset, so other imports through the shared events
        // object are not touched.
        EventHandler<CymeVexImageEventArgs> cancel = (_, e) => { if (e.ImageUrl.Contains(name)) (e.Cancel, e.CancelReason) = (true, "not this one"); };
        // The events object comes from the site's container, so the handler stays attached until
        // the finally block removes it.
        events.ImageDownloading += cancel;
        try
        {
            var response = await client.GetAsync($"/Authentication/FetchCF?image={Sites.Href(name)}");
            // A cancelled download reaches the client as a 500, and the cancel reason starts the
            // response body.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.StartsWith("not this one", await response.Content.ReadAsStringAsync());
        }
        finally { events.ImageDownloading -= cancel; }
        // No content by that name exists, so the cancellation came before anything was created.
        Assert.DoesNotContain(AllContent, c => c.Name == name);
    }

    [Fact]
    public async Task Picking_an_asset_again_gives_the_same_media_and_moves_it_to_a_given_folder()
    {
        using var client = await LoggedIn();
        var name = sites.NewAsset("logo.png");
        var first = await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}");
        var second = await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}");
        Assert.Equal(first, second);
        // Picking the asset twice leaves exactly one content item with that name.
        Assert.Single(AllContent, c => c.Name == name);

        // Giving a hostcontent on a later pick moves the existing media into that folder and keeps
        // its id.
        var moved = await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}&hostcontent={ContentReference.SiteBlockFolder.ID}");
        Assert.Equal(first, moved);
        Assert.Equal(ContentReference.SiteBlockFolder, Content.Get<IContent>(new ContentReference(first)).ParentLink);
    }

    [Fact]
    public async Task The_scheduled_jobs_refresh_changed_assets_and_the_force_job_all()
    {
        using var client = await LoggedIn();
        var name = sites.NewAsset("harbour.jpg");
        var link = new ContentReference(await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(name)}"));
        var before = Content.Get<ImageFile>(link);
        // Each job is started by a POST to /jobs/{name}, and the answer is the job's message.
        async Task<string> Run(string job) => await (await client.PostAsync("/jobs/" + job, null)).Content.ReadAsStringAsync();
        // The total counts every imported media in the tree, including those left by earlier
        // tests, because the job reports all of them.
        var imported = AllContent.OfType<ICymeVexMedia>().Count();

        // Right after an import nothing has changed, so the first run updates none of them.
        Assert.Equal($"Job Complete. Found a total of {imported} assets from CymeVex, updated 0 of these with 0 failed assets. ", await Run("CymeVexUpdateScheduledJob"));

        var file = Path.Combine(sites.AssetsFolder, name);
        // The asset is overwritten with other image data and its file time is set a minute ahead,
        // so it reads as changed since it was imported.
        File.Copy(Path.Combine(sites.AssetsFolder, "forest.jpg"), file, true);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        Assert.Contains(", updated 1 of these with 0 failed", await Run("CymeVexUpdateScheduledJob"));
        var after = Content.Get<ImageFile>(link);
        Assert.True(after.CymeVexModifiedDate > before.CymeVexModifiedDate);
        // The refreshed blob has a different length, so the new file's content was taken.
        Assert.NotEqual(before.BinaryData.Length, after.BinaryData.Length);

        // Once refreshed, the asset is current again and the plain job leaves it alone.
        Assert.Contains(", updated 0 of these", await Run("CymeVexUpdateScheduledJob"));
        // The force job updates every imported media whether it changed or not, so the count
        // equals the total.
        Assert.Contains($", updated {imported} of these with 0 failed", await Run("CymeVexUpdateScheduledJobForce"));
        Assert.NotSame(after.BinaryData, Content.Get<ImageFile>(link).BinaryData);
    }

    /// <summary>
    /// Each set has default settings and a random site id, so two of them give two separate keys in
    /// the lookup.
    /// </summary>
    class SettingsSet : ICymeVexConfig
    {
        public ICymeVexSettings Settings { get; } = new CymeVexSettings();
        public Guid SiteId { get; } = Guid.NewGuid();
    }

    [Fact]
    public async Task A_job_with_two_settings_sets_synchronizes_each_media_once()
    {
        using var client = await LoggedIn();
        await client.GetStringAsync($"/Authentication/FetchCF?image={Sites.Href(sites.NewAsset("logo.png"))}");
        var imported = AllContent.OfType<ICymeVexMedia>().Count();
        var s = sites.Services;
        // Two settings sets mean the job walks the media twice, yet the expected message counts
        // each media once, with the same total and no updates.
        var settings = new CymeVexSettingsManager { CymeVexConfigs = new ICymeVexConfig[] { new SettingsSet(), new SettingsSet() }.ToLookup(c => c.SiteId) };
        // The job is built directly with these settings and the site's other services, and Execute
        // answers its message.
        var job = new CymeVexUpdateScheduledJob(Content, s.GetRequiredService<IContentTypeRepository>(), settings, s.GetRequiredService<ICymeVexSynchronizer>(), s.GetRequiredService<ContentAssetHelper>());
        Assert.Equal($"Job Complete. Found a total of {imported} assets from CymeVex, updated 0 of these with 0 failed assets. ", job.Execute());
    }

    [Fact]
    public async Task SynchronizeItems_run_again_refreshes_a_changed_asset_without_a_copy()
    {
        var name = sites.NewAsset("harbour.jpg");
        var synchronizer = sites.Services.GetRequiredService<ICymeVexSynchronizer>();
        async Task SynchronizeArchive(bool force)
        {
            // The loop follows NextPageUrl from page to page and stops when a page answers null.
            for (var url = "/fotoweb/archives/5000/"; url != null;)
                url = (await synchronizer.SynchronizeItems(url, true, force, null)).NextPageUrl;
        }
        await SynchronizeArchive(false);
        var before = AllContent.OfType<ImageFile>().Single(m => m.Name == name);

        var file = Path.Combine(sites.AssetsFolder, name);
        File.Copy(Path.Combine(sites.AssetsFolder, "forest.jpg"), file, true);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        await SynchronizeArchive(false);
        // Single, with the predicate, shows that synchronizing the changed asset updates the same
        // media instead of adding a copy.
        var after = Assert.Single(AllContent.OfType<ImageFile>(), m => m.Name == name);
        Assert.True(after.CymeVexModifiedDate > before.CymeVexModifiedDate);
        Assert.NotEqual(before.BinaryData.Length, after.BinaryData.Length);

        await SynchronizeArchive(true);
        // Forcing the sync replaces the blob even though nothing changed since the last run.
        Assert.NotSame(after.BinaryData, Content.Get<ImageFile>(after.ContentLink).BinaryData);
    }

    [Fact]
    public async Task The_shell_module_view_model_carries_the_user_and_site_settings()
    {
        using var client = await sites.SignedIn();
        using var json = JsonDocument.Parse(await client.GetStringAsync("/shell/module"));
        var model = json.RootElement;
        // The expected name is built for the user "editor", the one SignedIn gives when no name is
        // passed.
        Assert.Equal(AuthenticationController.CreateCookieName("editor", SiteDefinition.Current.Id), model.GetProperty("plugincookiename").GetString());
        Assert.Equal(sites.TenantUrl, model.GetProperty("plugintenanturl").GetString());
        Assert.Equal($"/EPiServer/Cymevex.Norravan.Plugins.Optimizely/{VersionResolver.Resolve()}/", model.GetProperty("pluginpath").GetString());
        // Export is enabled in the example's configuration, so the module tells the client to
        // offer it.
        Assert.True(model.GetProperty("pluginenableexport").GetBoolean());
    }

    [Fact]
    public async Task The_editor_gets_the_plugin_with_its_content_and_property()
    {
        using var client = await sites.SignedIn();
        // The editor page is rendered for the MainBody property of content 3.
        var page = await client.GetStringAsync("/editor?property=MainBody");
        var script = $"/EPiServer/Cymevex.Norravan.Plugins.Optimizely/{VersionResolver.Resolve()}/ClientResources/plugin/plugin-tinymce.js";
        // The page registers the plug-in script with TinyMCE under the name "cymevex".
        Assert.Contains($"\"external_plugins\":{{\"cymevex\":\"{script}\"}}", page);
        Assert.Contains("\"propertyName\":\"MainBody\",\"contentReferenceId\":\"3\"", page);
        // The picker opens the tenant's selection widget.
        Assert.Contains($"\"pluginBaseUrl\":\"{sites.TenantUrl}/fotoweb/widgets/selection\"", page);
        // The module loader maps the "cymevex" prefix to the module's versioned ClientResources,
        // so the require of cymevex/widget/CymeVexPicker below can load the picker.
        Assert.Contains($"paths: {{\"cymevex\":\"/EPiServer/Cymevex.Norravan.Plugins.Optimizely/{VersionResolver.Resolve()}/ClientResources\"}}", page);
        Assert.Contains("require([\"cymevex/widget/CymeVexPicker\"]", page);
        // The registered script is really served.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(script)).StatusCode);
    }
}
