using System.Net;
using System.Security.Cryptography.X509Certificates;
using StageCueLive.AudioEngine.Host;
using StageCueLive.Server.Hubs;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Security;
using StageCueLive.Server.Services.Ui;
using StageCueLive.Server.Startup;

// The same executable is the audio engine when the server starts it with --audio-engine.
if (args.Contains(AudioEngineHost.CommandLineSwitch))
{
    using var engineLogging = LoggerFactory.Create(logging => logging.AddSimpleConsole(o => o.SingleLine = true));
    return AudioEngineHost.Run(engineLogging.CreateLogger("StageCueLive.AudioEngine"));
}

ConsoleAttach.AttachIfRequested(args);
AppIdentity.SetAppUserModelId();

var builder = WebApplication.CreateBuilder(args);
// Serves the framework's Blazor script from the build output too, not only from a publish.
builder.WebHost.UseStaticWebAssets();

// The live minimum log level, changed from Settings > Advanced.
var logLevelSwitch = new LogLevelSwitch();
builder.Logging.SetMinimumLevel(LogLevel.Trace);
builder.Logging.AddFilter((_, level) => level >= logLevelSwitch.Current);
builder.Services.AddSingleton(logLevelSwitch);

// The LAN certificate tablets trust for HTTPS.
var dataDirectory = AppDataPaths.GetDataDirectory();
X509Certificate2? certificate = null;
string? certificateError = null;
using (var startupLogging = LoggerFactory.Create(logging => logging.AddSimpleConsole(o => o.SingleLine = true)))
{
    try { certificate = SelfSignedCertificateProvider.GetOrCreate(dataDirectory, startupLogging.CreateLogger("Certificate")); }
    catch (Exception e) { certificateError = e.Message; }
}

var listenAddress = IPAddress.Parse(builder.Configuration["ListenAddress"] ?? "0.0.0.0");
var httpPort = builder.Configuration.GetValue("HttpPort", 5000);
var httpsPort = builder.Configuration.GetValue("HttpsPort", 5001);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(listenAddress, httpPort);
    if (certificate is not null)
        kestrel.Listen(listenAddress, httpsPort, listen => listen.UseHttps(certificate));
});
builder.Services.AddSingleton(new LanConnectionInfo
{
    HttpPort = httpPort,
    HttpsPort = httpsPort,
    LanAddresses = SelfSignedCertificateProvider.GetLocalIPv4Addresses(),
    Certificate = certificate,
    CertificateError = certificateError,
});

builder.Services.AddStageCueLiveServices(builder.Configuration);

var app = builder.Build();
app.RunStartupMigrations(logLevelSwitch);
// Cues go out over the hub, OSC and MIDI from the start, not only once a tablet page opens.
app.Services.GetRequiredService<CueBroadcaster>();
app.UseStageCueLiveStaticFiles();
app.UseRouting();
app.MapStaticAssets();
app.MapStageCueLiveEndpoints();
app.MapBlazorHub();
app.MapHub<StageCueHub>("/hubs/stagecue");
app.MapFallbackToPage("/_Host");
app.Run();
return 0;
