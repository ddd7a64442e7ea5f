namespace Lanverex.Contracts;

/// <summary>Documento serializado en bytes, con su nombre de archivo y tipo de contenido.</summary>
public sealed record GeneratedFileDto(string FileName, string ContentType, byte[] Content);
