// Stand-in for the app's cloud service: app info, push log, tenants and static pages/images from a data folder.
// Usage: dotnet TouchServer.dll --urls http://127.0.0.1:5080 --data DIR
// DIR holds apps/<appId>/appinfo.xml, users.txt, pushlog.json, tenants.json; every other file is served as is.
// Data files are read at each request, so they may be edited while the server runs.
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
// Default data: the sample folder beside the project (bin/Debug/net10.0 is three levels down).
string data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "../../../sample"));
var app = builder.Build();

string ReadAppFile(string appId, string name)
{
    string path = Path.Combine(data, "apps", appId, name);
    return File.Exists(path) ? File.ReadAllText(path) : null;
}

IResult Reason(int status, string text)
{
    return Results.Text(text, statusCode: status);
}

app.MapGet("/apps/{appId}/appinfo", (string appId, string email) =>
{
    string xml = ReadAppFile(appId, "appinfo.xml");
    if (xml == null)
        return Reason(404, "Unknown App ID " + appId + ".");
    if (!string.IsNullOrEmpty(email))
    {
        string users = ReadAppFile(appId, "users.txt") ?? "";
        bool known = users.Split('\n').Any(u => string.Equals(u.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!known)
            return Reason(403, email + " is not a user of App ID " + appId + ".");
    }
    return Results.Text(xml, "application/xml");
});

app.MapGet("/apps/{appId}/pushlog", (string appId) =>
{
    string json = ReadAppFile(appId, "pushlog.json");
    return json == null ? Reason(404, "No messages for App ID " + appId + ".") : Results.Text(json, "application/json");
});

app.MapGet("/apps/{appId}/pushlog/{id:int}", (string appId, int id) =>
{
    string json = ReadAppFile(appId, "pushlog.json");
    var item = json == null ? null : JsonNode.Parse(json).AsArray().FirstOrDefault(n => (int)n["Id"] == id);
    return item == null ? Reason(404, "No message " + id + " for App ID " + appId + ".") : Results.Text(item.ToJsonString(), "application/json");
});

app.MapGet("/apps/{appId}/tenants", (string appId) =>
{
    string json = ReadAppFile(appId, "tenants.json");
    return json == null ? Reason(404, "No tenants for App ID " + appId + ".") : Results.Text(json, "application/json");
});

// Everything else: files of the data folder; the middleware answers Last-Modified, ETag and 304 itself.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(data),
    OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "max-age=60"
});

app.Run();
