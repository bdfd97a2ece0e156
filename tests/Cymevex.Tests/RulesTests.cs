/*
 * The rules the jobs rest on: parsing the tenant's asset JSON, the crypto of the token store, URL
 * tokens, which files take the original rendition, and the settings' defaults.
 */
using System.Json;
using Cymevex.Norravan.Plugins.Optimizely;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using Example.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Cymevex.Tests;

/// <summary>
/// These tests need no site, because parsing, crypto and URL tokens are called directly.
/// </summary>
public class ParsingTests
{
    /// <summary>
    /// Asset builds a tenant asset JSON with the given previews array; unless attributes are
    /// passed, it adds a pixelwidth of 900.
    /// </summary>
    static JsonObject Asset(string previews, string attributes = ", \"attributes\": {\"imageattributes\": {\"pixelwidth\": 900}}") => (JsonObject)JsonValue.Parse(
        $"{{\"filename\": \"a.jpg\", \"created\": \"2026-01-01T00:00:00Z\", \"modified\": \"2026-02-01T00:00:00Z\", \"href\": \"/a.jpg.info\", \"previews\": [{previews}]{attributes}}}");

    [Fact]
    public void The_preview_is_the_exact_width_else_the_first_larger_one()
    {
        // An exact width match wins even though a larger preview comes before it in the list.
        Assert.Equal("/800", CymeVexItemMetadata.ParseFromJson(Asset("{\"size\": 2400, \"href\": \"/2400\"}, {\"size\": 800, \"href\": \"/800\"}"), 800, "http://t").PreviewUrl);
        // With no exact match for 1920, the first larger preview in list order is taken, so 2400
        // beats the closer 2000.
        Assert.Equal("/2400", CymeVexItemMetadata.ParseFromJson(Asset("{\"size\": 800, \"href\": \"/800\"}, {\"size\": 2400, \"href\": \"/2400\"}, {\"size\": 2000, \"href\": \"/2000\"}"), 1920, "http://t").PreviewUrl);
        // When every preview is smaller than the wanted width, there is no preview URL.
        Assert.Null(CymeVexItemMetadata.ParseFromJson(Asset("{\"size\": 200, \"href\": \"/200\"}"), 1920, "http://t").PreviewUrl);
    }

    [Fact]
    public void A_missing_key_is_read_again_leniently()
    {
        var item = CymeVexItemMetadata.ParseFromJson(Asset("", attributes: ""), 1920, "http://t");
        // Without attributes, the width falls back to the requested 1920 as text, the URL is the
        // base joined to the href, and ItemId is null because the JSON has no id.
        Assert.Equal(("a.jpg", "http://t/a.jpg.info", "1920", null), (item.Filename, item.Url, item.Width, item.ItemId));
        Assert.Equal(new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), item.Modified.ToUniversalTime());

        var noPreviews = (JsonObject)JsonValue.Parse("{\"id\": \"x1\"}");
        var fallback = CymeVexItemMetadata.ParseFromJson(noPreviews, 800, "http://t");
        // With only an id present, the second pass fills the filename and preview URL with fixed
        // notes instead of throwing.
        Assert.Equal(("x1", "Filename missing in Cymevex export", "Cymevex: previews are missing in json"), (fallback.ItemId, fallback.Filename, fallback.PreviewUrl));
    }

    [Fact]
    public void A_key_missing_in_both_passes_is_thrown()
    {
        // A preview without a size is missing a key in both passes, so the KeyNotFoundException
        // escapes.
        Assert.Throws<KeyNotFoundException>(() => CymeVexItemMetadata.ParseFromJson(Asset("{\"href\": \"/nosize\"}"), 800, "http://t"));
    }

    [Fact]
    public void Encryption_round_trips_and_passes_other_values_through()
    {
        var crypto = new CryptographyService();
        var encrypted = crypto.Encrypt("editor");
        Assert.StartsWith("!=!enc!=!", encrypted);
        // Encryption gives the same output for the same input, and a value that already starts
        // with the marker is returned as it is, so a value is never encrypted twice.
        Assert.Equal(encrypted, crypto.Encrypt("editor"));
        Assert.Equal(encrypted, crypto.Encrypt(encrypted));
        Assert.Equal("editor", crypto.Decrypt(encrypted));
        // Text without the marker passes through Decrypt unchanged.
        Assert.Equal("plain text", crypto.Decrypt("plain text"));
        // A different key cannot open the value, and TryDecrypt reports this with false instead of
        // throwing.
        Assert.False(new CryptographyService { CryptoKey = "other" }.TryDecrypt(encrypted, out _));
    }

    [Fact]
    public void Url_tokens_are_url_safe_and_decode_back()
    {
        Assert.Equal("QQ2", HttpServerUtility.UrlTokenEncode([0x41]));
        // The encoded form uses '-' and '_' in place of the Base64 characters that are unsafe in a
        // URL, and replaces the padding with a trailing digit that counts it.
        Assert.Equal("-_8-0", HttpServerUtility.UrlTokenEncode([0xfb, 0xff, 0x3e]));
        Assert.Equal(new byte[] { 0xfb, 0xff, 0x3e }, HttpServerUtility.UrlTokenDecode("-_8-0"));
        // A last character that is not a valid padding count makes decoding answer null.
        Assert.Null(HttpServerUtility.UrlTokenDecode("QQx"));
    }
}

[Collection("sites")]
public class SettingsRulesTests(Sites sites)
{
    [Fact]
    public void Files_that_the_export_api_cannot_open_take_the_original()
    {
        // The cast to the concrete class reaches CheckFileExtension, which the interface does not
        // expose.
        var synchronizer = (CymeVexSynchronizer)sites.Services.GetRequiredService<ICymeVexSynchronizer>();
        // SVG takes the original whatever the case of its extension; JPEG takes it only when the
        // second argument is true.
        Assert.True(synchronizer.CheckFileExtension("/x/Logo.SVG.info", false));
        Assert.False(synchronizer.CheckFileExtension("/x/photo.jpg.info", false));
        Assert.True(synchronizer.CheckFileExtension("/x/photo.jpg.info", true));
    }

    [Fact]
    public void Settings_read_the_configuration_with_defaults()
    {
        var settings = new CymeVexSettings();
        // The root folder id of 2 matches the parent of the year folders checked in the Fetch
        // test.
        Assert.Equal((400, 2, true), (settings.PreferredDownloadWidth, settings.RootFolderId.ID, settings.UseOauth));
        Assert.Equal((true, true, true, false, false), (settings.EnableOnAllImages, settings.ExportWidgetEnableOnAllImages, settings.ImportOriginalSelection,
            settings.DisableAssetPane, settings.DisableEpiserverDefaultMediaSelector));
        Assert.Empty(settings.ArchiveUrlsToSynchronize);
        // These are the tenant metadata field ids that the metadata mapping reads.
        Assert.Equal(["5", "25", "80", "116", "120"], settings.MetadataConfiguration.AllKeys);
    }

    [Fact]
    public void Metadata_leaves_media_without_its_section_and_stores_numbers_as_text()
    {
        var synchronizer = sites.Services.GetRequiredService<IMetadataSynchronizer>();
        var image = new ImageFile { Copyright = "kept" };
        synchronizer.SynchronizeMetadata(image, new CymeVexItemMetadata { MetadataAsJson = (JsonObject)JsonValue.Parse("{\"id\": \"x1\"}") });
        // JSON without a metadata section leaves the media's existing values untouched.
        Assert.Equal("kept", image.Copyright);

        synchronizer.SynchronizeMetadata(image, new CymeVexItemMetadata { MetadataAsJson = (JsonObject)JsonValue.Parse("{\"metadata\": {\"116\": {\"value\": 2026}, \"120\": {\"value\": \"A text\"}}}") });
        Assert.Equal(("2026", "A text"), (image.Copyright, image.Description));
    }
}
