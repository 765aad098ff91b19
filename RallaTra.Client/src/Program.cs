using RallaTra.Client.Cli;
using RallaTra.Client.Config;
using RallaTra.Client.Services;
using Serilog;

// --setup abre o assistente de terminais; --setup --editar carrega o terminals.json salvo.
if (args.Contains("--setup"))
    return await SetupWizard.RunAsync(editar: args.Contains("--editar"));

// Serviço do Windows quando instalado; console nos demais casos. As configurações e o log ficam
// na pasta do programa, de onde quer que ele seja iniciado.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddWindowsService(o => o.ServiceName = "RallaTraClient");

var secao = builder.Configuration.GetSection(AppSettings.SectionName);
builder.Services.Configure<AppSettings>(secao);
var log = secao.Get<AppSettings>()?.Log ?? new LogSettings();

builder.Services.AddSerilog(c => c
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(AppContext.BaseDirectory, log.Path),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: log.RetentionDays));

builder.Services.AddHostedService<TerminalManager>();

await builder.Build().RunAsync();
return 0;
