namespace Lanverex.Domain.Common;

/// <summary>
/// Diseño de un reporte o documento guardado por el negocio: su fuente de datos y su diagrama en JSON. Los de fábrica
/// traen su clave, la huella del diseño de fábrica y una versión que sube con cada actualización.
/// </summary>
public class ReportTemplate : Entity, IDeletable
{
    private ReportTemplate()
    {
        Name = SourceKey = LayoutJson = string.Empty;
    }

    public ReportTemplate(string name, string? description, string sourceKey, string layoutJson, DateTime nowUtc)
    {
        Name = name;
        Description = description;
        SourceKey = sourceKey;
        LayoutJson = layoutJson;
        CreatedUtc = UpdatedUtc = nowUtc;
    }

    public static ReportTemplate Factory(string key, string hash, string name, string? description, string sourceKey,
        string layoutJson, DateTime nowUtc)
        => new(name, description, sourceKey, layoutJson, nowUtc) { FactoryKey = key, FactoryHash = hash, FactoryVersion = 1 };

    public string Name { get; private set; }
    public string? Description { get; private set; }
    public string SourceKey { get; private set; }
    public string LayoutJson { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateTime UpdatedUtc { get; private set; }

    public string? FactoryKey { get; private set; }
    public string? FactoryHash { get; private set; }
    public int FactoryVersion { get; private set; }
    public bool IsFactory => FactoryKey != null;

    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void Update(string name, string? description, string sourceKey, string layoutJson, DateTime nowUtc)
    {
        Name = name;
        Description = description;
        SourceKey = sourceKey;
        LayoutJson = layoutJson;
        UpdatedUtc = nowUtc;
    }

    /// <summary>Toma el diseño de fábrica de esa huella; la versión sube en uno.</summary>
    public void ApplyFactory(string hash, string name, string? description, string layoutJson, DateTime nowUtc)
    {
        Update(name, description, SourceKey, layoutJson, nowUtc);
        FactoryHash = hash;
        FactoryVersion++;
    }

    public void Restore() => (DeletedUtc, DeletedById) = (null, null);

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }
}

/// <summary>Qué plantilla imprime un tipo de documento, en una sede o (sin sede) en toda la empresa.</summary>
public class DocumentDesign : Entity
{
    private DocumentDesign()
    {
        Kind = string.Empty;
    }

    public DocumentDesign(string kind, Guid? siteId, Guid templateId)
    {
        Kind = kind;
        SiteId = siteId;
        TemplateId = templateId;
    }

    public string Kind { get; private set; }
    public Guid? SiteId { get; private set; }
    public Guid TemplateId { get; private set; }

    public void Use(Guid templateId) => TemplateId = templateId;
}
