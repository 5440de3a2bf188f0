using DYMO.PnpService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Runs as a Windows service when started as one, and as a console program otherwise.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddHostedService<PnpService>();
builder.Build().Run();
