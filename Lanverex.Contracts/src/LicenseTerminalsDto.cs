/*
 * Immutable record carrying one integer count per terminal platform.
 */
namespace Lanverex.Contracts;

public sealed record LicenseTerminalsDto(int Windows, int Android, int Web, int Ios);
