using TorvaRix.ServerGuard.Agent;
using TorvaRix.ServerGuard.Core;

// Apply the explicit portable data root before anything reads a path; the portable service's
// binPath passes it.
var index = Array.FindIndex(args, x => x.Equals("--portable-data-directory", StringComparison.OrdinalIgnoreCase));
if (index >= 0 && index + 1 < args.Length && !string.IsNullOrWhiteSpace(args[index + 1]))
    Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, Path.GetFullPath(args[index + 1]));

// The content root is the executable's folder, so appsettings.json is found when the service
// control manager starts it from System32.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
// A Windows service when the service control manager starts it, a console process otherwise.
builder.Services.AddWindowsService(options => options.ServiceName = "TorvaRixServerGuardAgent");
builder.Logging.AddProvider(new ProductLogProvider());
builder.Services.Configure<CentralManagementOptions>(builder.Configuration.GetSection("CentralManagement"));
builder.Services.Configure<PortableMonitoringOptions>(builder.Configuration.GetSection("PortableMonitoring"));
builder.Services.Configure<ProtectionOptions>(builder.Configuration.GetSection("Protection"));
builder.Services.Configure<RansomwareProtectionOptions>(builder.Configuration.GetSection("RansomwareProtection"));
builder.Services.AddSingleton<CentralManagementClient>();
builder.Services.AddSingleton<ActivePolicyProvider>();
builder.Services.AddHostedService<AuditDefenseWorker>();
builder.Services.AddHostedService<AuditPolicyWorker>();
builder.Services.AddHostedService<ProtectionStatusWorker>();
builder.Services.AddHostedService<RansomwareProtectionWorker>();
builder.Services.AddHostedService<TrayWatchdogWorker>();
builder.Services.AddHostedService<ExternalFileSharingFirewallWorker>();
builder.Services.AddHostedService<CentralManagementWorker>();
await builder.Build().RunAsync();
