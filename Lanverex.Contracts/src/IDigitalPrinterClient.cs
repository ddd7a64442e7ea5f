/*
 * Declares read, save and test calls for the digital printer settings, plus a listing of digital
 * documents and a retry for one document.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Impresora de documentos digitales: el maestro y el registro de lo pendiente.
/// </summary>
public interface IDigitalPrinterClient
{
    Task<DigitalPrinterSettingsDto> GetDigitalPrinterSettingsAsync(CancellationToken ct = default);
    Task<DigitalPrinterSettingsDto> SaveDigitalPrinterSettingsAsync(SaveDigitalPrinterSettingsRequest request,
        CancellationToken ct = default);
    Task<DigitalPrinterTestDto> TestDigitalPrinterAsync(CancellationToken ct = default);
    /// <summary>
    /// Passing true for onlyProblems asks for only the documents that have problems.
    /// </summary>
    Task<IReadOnlyList<DigitalDocumentDto>> GetDigitalDocumentsAsync(bool onlyProblems,
        CancellationToken ct = default);
    /// <summary>
    /// Takes the id of one digital document and returns that document.
    /// </summary>
    Task<DigitalDocumentDto> RetryDigitalDocumentAsync(Guid id, CancellationToken ct = default);
}
