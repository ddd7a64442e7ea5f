using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Supplies the report designs bundled with the application.
/// </summary>

public interface IFactoryDesignProvider
{
    /// <summary>
    /// The bundled designs, as a sequence that may be empty.
    /// </summary>
    IEnumerable<FactoryDesign> FactoryDesigns ();
    }
