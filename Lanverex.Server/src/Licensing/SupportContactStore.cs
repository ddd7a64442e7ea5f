/*
 * Keeps two optional contact records, support and manufacturer, as JSON files in a data directory,
 * plus a manufacturer logo stored as a raw JPEG file. Each record goes through its own private
 * Slot, which reads its file once on first access, caches the result under a lock, and writes to
 * the file on every changed save. Read and write failures are logged as warnings instead of being
 * thrown. The logo is not cached, so each read goes to disk.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

public sealed class SupportContactStore
{
    private readonly ILogger<SupportContactStore> _logger;
    private readonly Slot _support;
    private readonly Slot _manufacturer;

    public SupportContactStore(string dataDirectory, ILogger<SupportContactStore> logger)
    {
        _logger = logger;
        _support = new Slot(Path.Combine(dataDirectory, "support.json"), _logger);
        _manufacturer = new Slot(Path.Combine(dataDirectory, "manufacturer.json"), _logger);
        LogoPath = Path.Combine(dataDirectory, "manufacturer-logo.jpg");
    }

    public SupportContact? Current => _support.Value;
    public SupportContact? Manufacturer => _manufacturer.Value;

    public void Save(SupportContact contact) => _support.Save(contact);
    public void SaveManufacturer(SupportContact contact) => _manufacturer.Save(contact);

    public string LogoPath { get; }
    /// <summary>
    /// Reads the file again on every access and returns null when it does not exist.
    /// </summary>
    public byte[]? Logo => File.Exists(LogoPath) ? File.ReadAllBytes(LogoPath) : null;

    public void SaveLogo(byte[]? jpeg)
    {
        try
        {
            // Passing null clears the logo by deleting the file; File.Delete does not throw when
            // the file is already absent.
            if (jpeg is null)
                File.Delete(LogoPath);
            else
                File.WriteAllBytes(LogoPath, jpeg);
        }
        catch (IOException ex)
        {
            _logger.LogWarning("No se pudo guardar el logo del fabricante: {Message}", ex.Message);
        }
    }

    private sealed class Slot
    {
        private readonly string _path;
        private readonly ILogger _logger;
        private readonly Lock _gate = new();
        private SupportContact? _cached;
        private bool _loaded;

        public Slot(string path, ILogger logger)
        {
            _path = path;
            _logger = logger;
        }

        public SupportContact? Value
        {
            get
            {
                using var _ = _gate.EnterScope();
                if (_loaded) return _cached;

                // This is set before the read, so a missing or corrupt file is not retried. For
                // example, an unreadable manufacturer.json logs one warning, and later reads
                // return null without touching the file again.
                _loaded = true;
                try
                {
                    _cached = File.Exists(_path)
                        ? JsonSerializer.Deserialize<SupportContact>(File.ReadAllText(_path))
                        : null;
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    _logger.LogWarning("No se pudo leer {File}: {Message}", Path.GetFileName(_path), ex.Message);
                }
                return _cached;
            }
        }

        public void Save(SupportContact contact)
        {
            using var _ = _gate.EnterScope();
            // Skips the disk write when the contact is equal under SupportContact's == operator to
            // what is cached.
            if (contact == _cached) return;
            // The cache is updated before the write, so if the write fails, the new value is still
            // returned from memory for the life of this instance.
            _cached = contact;
            _loaded = true;
            try
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(contact));
            }
            catch (IOException ex)
            {
                _logger.LogWarning("No se pudo guardar {File}: {Message}", Path.GetFileName(_path), ex.Message);
            }
        }
    }
}
