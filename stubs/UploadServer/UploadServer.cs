// Stand-in for the upload server at http://file-upload.example, which can't be had here.
// It listens on 127.0.0.1 only (setting --urls) and stores each POSTed body as it arrives in the
// uploads folder (setting --uploads, default uploads/), named from appId and type.
using System.Diagnostics;

public static class UploadServer
{
  public static WebApplication Start(params string[] args)
  {
    var builder = WebApplication.CreateBuilder(args);
    if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
    // The client sends slowly on purpose, and files may be large.
    builder.WebHost.ConfigureKestrel(o => { o.Limits.MinRequestBodyDataRate = null; o.Limits.MaxRequestBodySize = null; });
    var app = builder.Build();
    string folder = Directory.CreateDirectory(app.Configuration["uploads"] ?? "uploads").FullName;

    // A proxied request carries the absolute URL; any Host is taken.
    app.MapPost("/", async (HttpRequest request, string? appId, string? type) =>
    {
      if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(type))
        return Results.BadRequest(string.IsNullOrEmpty(appId) ? "missing appId" : "missing type");
      string name = Path.GetFileName(appId + "." + type);
      var sw = Stopwatch.StartNew();
      long bytes;
      using (var file = File.Create(Path.Combine(folder, name)))
      {
        await request.Body.CopyToAsync(file);
        bytes = file.Length;
      }
      return Results.Text($"stored {name}: {bytes} bytes in {sw.ElapsedMilliseconds} ms");
    });
    app.Start();
    return app;
  }
}
