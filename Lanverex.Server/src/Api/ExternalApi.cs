namespace Lanverex.Server.Api;

/// <summary>The external API (machine-to-machine, integration keys) as the start maps it.</summary>
public static class ExternalApi
{
    public static void MapExternalApi(this WebApplication app) => Endpoints.ExternalEndpoints.MapExternalEndpoints(app);
}
