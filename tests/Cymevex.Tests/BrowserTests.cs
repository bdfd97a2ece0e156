/*
 * The TinyMCE plug-in in its real host: tests/e2e/editor.mjs drives the example's editor page in
 * headless Chromium (Debian's chromium) against both running sites.
 */
using System.Diagnostics;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Cymevex.Tests;

/// <summary>
/// Tests in the "sites" collection share one Sites fixture and, as xUnit runs a collection one test
/// at a time, they never drive the two running sites at the same moment.
/// </summary>
[Collection("sites")]
public class BrowserTests(Sites sites)
{
    [Fact]
    public async Task The_editor_button_and_the_property_picker_import_the_chosen_asset()
    {
        // The name NewAsset returns is the one the script picks in the widget, and every later
        // check expects it as the imported media's name.
        var name = sites.NewAsset("forest.jpg");
        var e2e = Path.Combine(sites.Root, "tests", "e2e");
        var start = new ProcessStartInfo("node", ["editor.mjs", sites.ExampleUrl, name]) { WorkingDirectory = e2e, RedirectStandardOutput = true, RedirectStandardError = true };
        using var node = Process.Start(start);
        // Both pipes are read before the wait starts, so the child cannot stall on a full output
        // buffer while the test waits for it to exit.
        var output = node.StandardOutput.ReadToEndAsync();
        var errors = node.StandardError.ReadToEndAsync();
        // After two minutes the token cancels the wait, which then throws instead of hanging on a
        // stuck browser.
        await node.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        // On a nonzero exit, the script's standard error becomes the failure message.
        Assert.True(node.ExitCode == 0, await errors);

        // Only the last line of standard output is parsed as the JSON result, so the script may
        // log freely on the lines before it.
        var result = JsonDocument.Parse((await output).Trim().Split('\n').Last()).RootElement;
        Assert.Equal("The window was closed.", result.GetProperty("status").GetString());
        // The image id the page reports must also be the id it shows, appear in the src path, and
        // load from the site's repository as media with the same name.
        var id = int.Parse(result.GetProperty("image").GetString());
        Assert.Equal(id.ToString(), result.GetProperty("shown").GetString());
        Assert.Equal($"/media/{id}/{name}", result.GetProperty("src").GetString());
        Assert.Equal(name, sites.Services.GetRequiredService<IContentLoader>().Get<MediaData>(new ContentReference(id)).Name);
        using var client = await sites.SignedIn();
        // The site's media list links to the new media under the same path as the inserted image.
        Assert.Contains($"<a href='/media/{id}/{name}'>", await client.GetStringAsync("/medialist"));
    }
}
