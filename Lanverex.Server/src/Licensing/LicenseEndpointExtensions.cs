/*
 * Lets an endpoint require a selling license by adding the RequireSellingLicenseFilter endpoint
 * filter.
 */
namespace Lanverex.Server.Licensing;

public static class LicenseEndpointExtensions
{
    public static RouteHandlerBuilder RequireSellingLicense(this RouteHandlerBuilder builder)
        => builder.AddEndpointFilter<RequireSellingLicenseFilter>();
}
