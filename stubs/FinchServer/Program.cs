// Stand-in for the design server and its sign-in service: one small program on 127.0.0.1 over
// TLS, holding its data in memory (loaded from seed.json and seed-variants.json, then changed by
// what clients send).
//   FinchServer [--port 5443] [--make-cert]
// The self-signed certificate for localhost is made on first start and kept in ~/.finchserver/
// (localhost.crt is the part the machine trusts); --make-cert makes it, prints its path and exits,
// so that it can be trusted before the first start.
using System.Net;
using FinchServer;

var port = 5443;
for (int i = 0; i < args.Length; i++)
    if (args[i] == "--port") port = int.Parse(args[++i]);

var certDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".finchserver")).FullName;
var certificate = Certificate.LoadOrCreate(certDir);
if (args.Contains("--make-cert"))
{
    Console.WriteLine(Path.Combine(certDir, Certificate.CrtName));
    return;
}

Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
VariantStore.Load(Path.Combine(AppContext.BaseDirectory, "seed-variants.json"));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();

SignIn.Map(app);
Api.Map(app);
Realtime.Map(app);
VariantStore.Map(app);
Libraries.Map(app);
GeneratePlanJobs.Map(app);

Console.WriteLine($"FinchServer listening on https://localhost:{port}");
app.Run();
