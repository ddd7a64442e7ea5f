namespace Lanverex.Contracts;

/// <summary>Proveedores de imprenta digital.</summary>
public enum DigitalPrinterProviderKind { CloudPrinter, QzTray }
