/*
 * The add-on's own client classes against the tenant stand-in: paging, one asset, export,
 * renditions and downloads, and the refusals and errors on the way.
 */
using Cymevex.Norravan.Plugins.Optimizely;
using Cymevex.Norravan.Plugins.Optimizely.Events;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Cymevex.Tests;

/// <summary>
/// Tests in the "sites" collection share one Sites fixture, so the tenant, the example site, its
/// services and the assets folder are common to them all.
/// </summary>
[Collection("sites")]
public class TenantTests(Sites sites)
{
    class WrongSecretSettings : CymeVexSettings
    {
        public override string ServerClientSecret => "wrong";
    }

    /// <summary>
    /// Resolved from the example site's container, so these are the settings the running site
    /// itself uses.
    /// </summary>
    ICymeVexSettings Settings => sites.Services.GetRequiredService<ICymeVexSettings>();

    /// <summary>
    /// A new client on each call; a settings argument replaces only the settings, while the events,
    /// site definition and authorization provider still come from the example site.
    /// </summary>
    CymeVexHttpClient Client(ICymeVexSettings settings = null) => new(settings ?? Settings, sites.Services.GetRequiredService<CymeVexEvents>(),
        SiteDefinition.Current, sites.Services.GetRequiredService<IAuthorizationProvider>());

    [Fact]
    public async Task GetItems_pages_through_the_archive()
    {
        // Every file in the assets folder except the metadata.json ones should come back as
        // exactly one item.
        var files = Directory.GetFiles(sites.AssetsFolder).Count(f => !f.EndsWith("metadata.json"));
        var items = new List<CymeVexItemMetadata>();
        // Follows next-page links until GetNextPageUrl gives null, collecting each page's items.
        for (var url = "/fotoweb/archives/5000/"; url != null;)
        {
            var page = await Client().GetItems(url);
            items.AddRange(page.GetItems(Settings));
            url = page.GetNextPageUrl();
        }
        Assert.Equal(files, items.Count);
        var forest = items.Single(i => i.Filename == "forest.jpg");
        Assert.Equal(sites.TenantUrl + Sites.Href("forest.jpg"), forest.Url);
        Assert.Equal("/fotoweb/previews/forest.jpg?size=800", forest.PreviewUrl);
        // Width comes back as the string "640", and the item id is 12 characters long.
        Assert.Equal(("640", 12), (forest.Width, forest.ItemId.Length));
    }

    [Fact]
    public async Task An_unknown_asset_raises_the_deleted_event_and_throws()
    {
        var events = sites.Services.GetRequiredService<CymeVexEvents>();
        var deleted = new List<CymeVexImageEventArgs>();
        // The handler is kept in a variable so the finally block can detach it. The events object
        // is shared through the fixture, so a handler left attached would collect other tests'
        // deletions.
        EventHandler<CymeVexImageEventArgs> handler = (_, e) => deleted.Add(e);
        events.ImageDeleted += handler;
        try
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => Client().GetItem(Sites.Href("gone.jpg"), new ContentReference(42)));
        }
        finally { events.ImageDeleted -= handler; }
        // The event carries the requested href and the content link's ID 42.
        Assert.Equal((Sites.Href("gone.jpg"), 42), (deleted.Single().ImageUrl, deleted.Single().ContentLink.ID));
    }

    [Fact]
    public async Task GetExport_asks_for_no_more_than_the_preferred_width()
    {
        var client = Client();
        var wide = client.GetExport(await client.GetItem(Sites.Href("harbour.jpg"), null));
        var narrow = client.GetExport(await client.GetItem(Sites.Href("logo.png"), null));
        // harbour.jpg is exported at w=400 and logo.png at w=320.
        Assert.Equal(sites.TenantUrl + "/fotoweb/exports/harbour.jpg?w=400", wide.PreviewUrl);
        Assert.Equal(sites.TenantUrl + "/fotoweb/exports/logo.png?w=320", narrow.PreviewUrl);
    }

    [Fact]
    public async Task A_rendition_download_waits_while_it_is_prepared()
    {
        var client = Client();
        var href = await client.GetRendition("/fotoweb/services/renditions", Sites.Href("logo.png") + "/__renditions/ORIGINAL");
        // GetRendition gives an href relative to the tenant, so TenantUrl is prefixed.
        using var stream = await client.GetDownloadStream(sites.TenantUrl + href);
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);
        // The download must match the sample's bytes exactly.
        Assert.Equal(File.ReadAllBytes(Path.Combine(sites.AssetsFolder, "logo.png")), bytes.ToArray());
    }

    [Fact]
    public void A_wrong_server_secret_gets_no_token()
    {
        var provider = new AuthorizationProvider(new WrongSecretSettings(), sites.Services.GetRequiredService<IContentLoader>(), new HttpContextAccessor());
        // A secret the tenant refuses gives null, not an exception.
        Assert.Null(provider.FetchAccessToken());
        var token = sites.Services.GetRequiredService<IAuthorizationProvider>().FetchAccessToken();
        // The site's own provider gets a 64-character access token and no refresh token.
        Assert.Equal((64, null), (token.AccessToken.Length, token.RefreshToken));
    }

    [Fact]
    public async Task A_refused_token_is_reported_as_unauthorized()
    {
        // With the expiry an hour ahead, the bogus token is not treated as expired. It is sent as
        // it is, and the tenant's refusal must surface as UnauthorizedAccessException.
        var settings = new CymeVexSettings { ServerAccessToken = "not-a-token", ServerAccessTokenExpireTime = DateTime.Now.AddHours(1) };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Client(settings).GetItem(Sites.Href("forest.jpg"), null));
    }

    [Fact]
    public async Task Another_failure_status_of_an_item_is_thrown_unparsed()
    {
        // ThrowsAsync requires exactly Exception, not a subtype. Getting the token endpoint as an
        // item yields MethodNotAllowed, reported in the message.
        var error = await Assert.ThrowsAsync<Exception>(() => Client().GetItem("/fotoweb/oauth2/token", null));
        Assert.Contains("Status code is: MethodNotAllowed", error.Message);
    }
}
