/*
 * Exposes the current software maker details as one read-only DTO.
 */
namespace Lanverex.Application.Abstractions;

public interface ISoftwareMaker
{
    SoftwareMakerDto Current { get; }
}
