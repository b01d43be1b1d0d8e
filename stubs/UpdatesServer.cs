// Stand-in for the updates server: serves a folder holding manifest.json and files/<name> on
// 127.0.0.1 at a free port, with HTTP Range requests (206, and 416 for a range past the end), through
// ASP.NET Core's static files. ELRIVAN_UPDATES_URL set to its Url points the installer at it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace ElriVan.Setup.Stubs;

sealed class UpdatesServer : IAsyncDisposable
{
    readonly WebApplication _app;

    UpdatesServer(WebApplication app) => _app = app;

    /// <summary>The server's base address, such as http://127.0.0.1:41234.</summary>
    public string Url => _app.Urls.First();

    public static async Task<UpdatesServer> StartAsync(string folder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();

        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();

        return new UpdatesServer(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
