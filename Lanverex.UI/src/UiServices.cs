using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;

namespace Lanverex.UI;

/// <summary>Marks this assembly for the router: its routable pages are found through it.</summary>
public sealed class UiAssembly;

public static class UiServices
{
    /// <summary>
    /// Registers what the components inject. The defaults for what differs per host (offline store,
    /// local server setup, updater, customer display window, preference store) come first, so a
    /// host that registers its own afterwards replaces them.
    /// </summary>
    public static IServiceCollection AddLanverexUi(this IServiceCollection services)
    {
        services.AddMudServices();

        services.AddSingleton<IOfflineStore, NoOfflineStore>();
        services.AddSingleton<ILocalServerSetup, NoLocalServerSetup>();
        services.AddSingleton<IAppUpdater, NoAppUpdater>();
        services.AddSingleton<ICustomerDisplayWindow, NoCustomerDisplayWindow>();
        services.AddScoped<IUiPreferenceStore, InMemoryPreferenceStore>();

        // One session per circuit (or window); the API client takes its token from it.
        services.AddScoped<ClientSession>();
        services.AddScoped<IAccessTokenProvider>(sp => sp.GetRequiredService<ClientSession>());

        services.AddScoped<UiPreferences>();
        services.AddScoped<BrandState>();
        services.AddScoped<AppCloseConfirmation>();
        services.AddScoped<SessionExit>();
        services.AddScoped<ServerConnection>();
        services.AddScoped<SupervisorPrompt>();
        services.AddScoped<TrainingNotice>();
        services.AddScoped<LicenseNotifier>();
        services.AddScoped<BrowserFiles>();
        services.AddScoped<DocumentPrinter>();
        services.AddScoped<TerminalRegister>();
        services.AddScoped<ReorderBasket>();
        services.AddScoped<TourService>();
        services.AddScoped<PosJs>();
        services.AddScoped<OfflineSync>();
        services.AddScoped<OfflinePosEngine>();
        services.AddScoped<PosState>();
        services.AddScoped<PosView>();
        return services;
    }
}
