namespace Lanverex.Domain.Common;

/// <summary>
/// Base de todo registro guardado: su clave es un Guid que pone la aplicación al crearlo, nunca la base.
/// </summary>
public abstract class Entity
{
    public Guid Id { get; protected set; } = Guid.NewGuid();
}

/// <summary>
/// Documento que no se edita una vez emitido: un error se corrige con otro documento (anulación,
/// devolución, ajuste), nunca cambiando este.
/// </summary>
public interface IImmutableDocument;
