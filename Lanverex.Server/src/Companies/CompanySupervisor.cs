using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Lanverex.Server.Hosting;
namespace Lanverex.Server.Companies;
/// <summary>
/// Arranca junto con la principal y levanta las empresas que no están detenidas. Anota el
/// puerto real de la principal cuando cambió.
/// </summary>
public sealed class CompanySupervisor(
    CompanyCatalog catalog,
    ICompanyRunner runner,
    CompanyHostInfo host,
    CompanyScales scales,
    IServiceScopeFactory scopes,
    ILogger<CompanySupervisor> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var data = catalog.Load();
        // The main instance takes the scales unless an existing company owns them.
        var owner = data.ScalesOwner;
        // An owner that names no listed company, such as a deleted one, falls back to the main
        // instance.
        if (owner == "principal" || data.Companies.All(c => c.Code != owner))
            await scales.StartAsync(cancellationToken);
        // The scales start before this return, so a main instance with no companies still owns
        // them.
        if (data.Companies.Count == 0) return;
        if (data.MainPort != host.MainPort)
            catalog.Update(d => d.MainPort = host.MainPort);
        using var scope = scopes.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<CompanyService>();
        // Iterates the snapshot loaded above. Companies marked Stopped stay down.
        foreach (var company in data.Companies.Where(c => !c.Stopped))
        {
            // An IO or access failure for one company is logged and the rest still start. Any
            // other exception ends the loop.
            try
            {
                service.RefreshSettings(company);
                runner.Start(company);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogError(ex, "No se pudo preparar la empresa {Code}", company.Code);
            }
        }
    }
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Company instances stop first, then the scales.
        await runner.StopAllAsync(cancellationToken);
        await scales.StopAsync(cancellationToken);
    }
}
