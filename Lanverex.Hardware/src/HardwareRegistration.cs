/*
 * Registers the point-of-sale peripherals as singletons, all sharing one data directory. The
 * fingerprint reader depends on whether a host executable path is given. The label and fiscal
 * printers resolve the same settings store instance.
 */
using Lanverex.Contracts;
using Lanverex.Hardware.Fingerprint;
using Lanverex.Hardware.Fiscal;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Hardware;

/// <summary>Registra los periféricos de la caja en el contenedor de DI.</summary>
public static class HardwareRegistration
{
    public static IServiceCollection AddLanverexHardware(
        this IServiceCollection services, string dataDirectory, string? fingerHostExe = null)
    {
        // A null path registers the NoFingerprintReader implementation, so consumers of
        // IFingerprintReader always resolve something.
        if (fingerHostExe is null)
            services.AddSingleton<IFingerprintReader, NoFingerprintReader>();
        else
            services.AddSingleton(_ => (IFingerprintReader)new FingerprintReader(fingerHostExe));

        // GetService, unlike GetRequiredService, returns null when no HardwareBridgeAccessor is
        // registered, so PosDevices must accept a missing bridge.
        services.AddSingleton<IPosDevices>(sp => new PosDevices(
            dataDirectory, sp.GetService<HardwareBridgeAccessor>()));
        services.AddSingleton<IPeripheralSettingsStore>(_ => new PeripheralSettingsStore(dataDirectory));
        services.AddSingleton<IScale, SerialScale>();
        services.AddSingleton<IPaymentTerminal, PaymentTerminal>();
        services.AddSingleton<ICustomerDisplay, SerialCustomerDisplay>();
        services.AddSingleton<ILabelPrinter>(sp => new LabelPrinter(
            sp.GetRequiredService<IPeripheralSettingsStore>(), dataDirectory));
        services.AddSingleton<IFiscalPrinter>(sp => new FiscalPrinter(
            sp.GetRequiredService<IPeripheralSettingsStore>(), dataDirectory));

        return services;
    }
}
