/*
 * Core holds zero; the five other modules number one to five.
 */
namespace Lanverex.Domain.Modules;

/// <summary>Licensable modules.</summary>
public enum ModuleKind
{
    Core = 0,
    Retail = 1,
    Restaurant = 2,
    EInvoicing = 3,
    Payroll = 4,
    Integrations = 5,
}
