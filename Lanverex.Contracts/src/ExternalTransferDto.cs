/*
 * Immutable record of an external transfer: origin and destination ids, status text, send time,
 * optional receipt time and lines.
 */
using System;
using System.Collections.Generic;
using Lanverex.Contracts;

namespace Lanverex.Contracts
{
    public sealed record ExternalTransferDto(
        Guid Id,
        string Numero,
        Guid OrigenId,
        Guid DestinoId,
        string Estado,
        DateTime Enviado,
        DateTime? Recibido,
        IReadOnlyList<ExternalDocumentLineDto> Lineas);
}
