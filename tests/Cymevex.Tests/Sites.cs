/*
 * Starts the tenant stand-in and the example site on loopback ports, as their README commands do,
 * with the tenant serving a copy of its sample folder that tests may change.
 */
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.AspNetCore.Builder;

namespace Cymevex.Tests;

[CollectionDefinition("sites")]
public class SitesCollection : ICollectionFixture<Sites> { }

public sealed class Sites : IAsyncLifetime
{
    public WebApplication Tenant { get; private set; }
    public WebApplication Example { get; private set; }
    public string TenantUrl { get; private set; }
    public string ExampleUrl { get; private set; }
    public string Root { get; private set; }
    public string AssetsFolder { get; } = Directory.CreateTempSubdirectory("cymevex-assets").FullName;

    public IServiceProvider Services => Example.Services;

    // Before the example site's assembly, as a host may load an assembly whose dependency is missing.
    public Sites() => LoadAnAssemblyWithAMissingDependency();

    /// <summary>Loads an assembly whose type derives from one in an assembly that is nowhere to be found.</summary>
    static void LoadAnAssemblyWithAMissingDependency()
    {
        var missing = new PersistedAssemblyBuilder(new AssemblyName("Cymevex.Tests.Missing"), typeof(object).Assembly);
        var baseType = missing.DefineDynamicModule("Missing").DefineType("MissingBase", TypeAttributes.Public);
        baseType.CreateType();
        var broken = new PersistedAssemblyBuilder(new AssemblyName("Cymevex.Tests.Broken"), typeof(object).Assembly);
        broken.DefineDynamicModule("Broken").DefineType("Derived", TypeAttributes.Public, baseType).CreateType();
        using var image = new MemoryStream();
        broken.Save(image);
        Assembly.Load(image.ToArray());
    }

    public async Task InitializeAsync()
    {
        var root = Root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Root = Path.GetDirectoryName(root);
        foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs", "Tenant", "Samples")))
            File.Copy(file, Path.Combine(AssetsFolder, Path.GetFileName(file)));

        Tenant = TenantApp.Build(["--urls", "http://127.0.0.1:0", "--contentRoot", Path.Combine(root, "stubs", "Tenant"), "--Tenant:AssetsFolder", AssetsFolder]);
        await Tenant.StartAsync();
        TenantUrl = Tenant.Urls.First();
        Example = ExampleSite.Build(["--urls", "http://127.0.0.1:0", "--contentRoot", Path.Combine(root, "example"), "--CymeVex:TenantUrl", TenantUrl]);
        await Example.StartAsync();
        ExampleUrl = Example.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await Example.DisposeAsync();
        await Tenant.DisposeAsync();
        Directory.Delete(AssetsFolder, true);
    }

    /// <summary>A copy of a sample under a new name, so a test has an asset no other test imported.</summary>
    public string NewAsset(string sample)
    {
        var name = Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(sample);
        File.Copy(Path.Combine(AssetsFolder, sample), Path.Combine(AssetsFolder, name));
        return name;
    }

    public static string Href(string name) => $"/fotoweb/archives/5000/Samples/{name}.info";

    /// <summary>A browser-like client of the example, signed in as the user given.</summary>
    public async Task<HttpClient> SignedIn(string user = "editor")
    {
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(ExampleUrl) };
        var signIn = await client.PostAsync("/signin", new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = user }));
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        return client;
    }

    /// <summary>Login and the tenant's authorize redirect; returns the Callback URL it sends the user to.</summary>
    public static async Task<string> CallbackUrl(HttpClient client)
    {
        var login = await client.GetAsync("/Authentication/Login");
        using var tenant = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var authorize = await tenant.GetAsync(login.Headers.Location);
        return authorize.Headers.Location.PathAndQuery;
    }

    /// <summary>Login, the tenant's authorize redirect, and the Callback; returns the Callback's answer.</summary>
    public async Task<HttpResponseMessage> LogIn(HttpClient client) => await client.GetAsync(await CallbackUrl(client));
}
