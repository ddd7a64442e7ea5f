namespace Lanverex.Application.Abstractions;

/// <summary>Adjunto del correo: nombre, tipo de contenido y bytes ya listos.</summary>
public sealed record OutgoingAttachment(string FileName, string ContentType, byte[] Content);
