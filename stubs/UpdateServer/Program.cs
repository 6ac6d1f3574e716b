// Stand-in for the EvelRise update server, which can't be had here. It serves only what the
// bootstrap calls: the manifest at /api/launcher/latest and the package zip it points to.
// Start: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5080 --version 1.0.0
// Options: --version (the version it announces, default 1.0.0), --app (the folder it zips,
// default ../launcher-app; dotnet run starts it in this project's folder).
using System.IO.Compression;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string version = app.Configuration["version"] ?? "1.0.0";
string folder = app.Configuration["app"] ?? Path.Combine("..", "launcher-app");

// The package is zipped once at start; its hash and size come from those very bytes.
var zip = new MemoryStream();
ZipFile.CreateFromDirectory(folder, zip);
byte[] package = zip.ToArray();
string sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

app.MapGet("/api/launcher/latest", (HttpRequest req) => Results.Json(new
{
    version,
    // Built from the request's own scheme and host, so it passes the bootstrap's same-host check.
    url = $"{req.Scheme}://{req.Host}/launcher/{version}.zip",
    sha256,
    size = package.LongLength,
}));
app.MapGet("/launcher/{file}", () => Results.File(package, "application/zip"));

app.Run();
