using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// El modelo cambia según con qué se arranca el contexto: con el protector de la instalación las columnas marcadas se cifran y sin él
/// no. Por eso la clave de la caché del modelo incluye, además de la clase y del modo de diseño, el protector del contexto.
/// </summary>
internal sealed class ProtectorModelCacheKeyFactory : IModelCacheKeyFactory
{
    /// <summary>
    /// Tuple equality also compares the protector, so contexts with different protectors, or none,
    /// each build and keep their own model.
    /// </summary>
    public object Create(DbContext context, bool designTime)
        => (context.GetType(), (context as LanverexDbContext)?.Protector, designTime);
}
