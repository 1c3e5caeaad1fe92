// Stand-ins for the outside servers cyrelor calls, used by cyrelor's tests and local runs:
// Google Cloud Storage, Stripe, OpenAI chat and the OAuth token endpoint on one HTTP port,
// an SMTP server on another. Everything binds to 127.0.0.1 only.
//
//   dotnet run --project stubs/StandIns -- --data <folder> --http-port <p> --smtp-port <q>
//
// Defaults: --data .run/standins (relative to the current directory), --http-port 5280,
// --smtp-port 2525. Add --verbose to print one line per HTTP request.
using System.Net;
using StandIns;

var dataDir = Path.GetFullPath(".run/standins");
int httpPort = 5280, smtpPort = 2525;
var verbose = false;
for (var i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--data": dataDir = Path.GetFullPath(Next()); break;
        case "--http-port": httpPort = int.Parse(Next()); break;
        case "--smtp-port": smtpPort = int.Parse(Next()); break;
        case "--verbose": verbose = true; break;
        default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
    }
}
Directory.CreateDirectory(dataDir);
var baseUrl = $"http://127.0.0.1:{httpPort}/";

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, httpPort);
    k.Limits.MaxRequestBodySize = 1L << 30;
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddRequestDecompression(); // the Google client gzips its JSON request bodies

var app = builder.Build();
app.UseRequestDecompression();
if (verbose)
    app.Use(async (ctx, next) =>
    {
        await next();
        Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
    });

var account = ServiceAccount.LoadOrCreate(Path.Combine(dataDir, "service-account-key.json"), baseUrl + "token");
account.Map(app);
new CloudStorage(Path.Combine(dataDir, "storage"), account, baseUrl).Map(app);
new StripeStandIn().Map(app);
OpenAiStandIn.Map(app);

using var smtp = SmtpStandIn.Start(smtpPort, Path.Combine(dataDir, "mail"));
await app.StartAsync();

Console.WriteLine($"smtp: listening on 127.0.0.1:{smtpPort}; mail goes to {Path.Combine(dataDir, "mail")}");
Console.WriteLine($"http: listening on {baseUrl}; storage {baseUrl}storage/v1/ (key {account.KeyFile}), token {baseUrl}token, stripe {baseUrl}stripe, openai {baseUrl}openai/v1/");
await app.WaitForShutdownAsync();
return 0;
