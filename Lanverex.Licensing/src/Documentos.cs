namespace Lanverex.Licensing;

/// <summary>Tipo de licencia.</summary>
public enum LicenseKind
{
    /// <summary>
    /// Numbering starts at one, so zero matches no kind and an unset value stays distinguishable.
    /// </summary>
    Demo = 1,
    Subscription = 2,
    Perpetual = 3
}

/// <summary>Estado comercial que emite el panel.</summary>
public enum LicenseState { Active = 1, Suspended = 2, Revoked = 3 }

/// <summary>En qué canal se activó el módulo.</summary>
public enum LicenseChannel { Direct = 1, Distributor = 2 }

/// <summary>Modo resuelto del módulo, ya con la verificación de fecha y máquina aplicada.</summary>
public enum LicenseMode { Demo = 1, Licensed = 2, Expired = 3, Suspended = 4, Revoked = 5, WrongMachine = 6, ClockTampered = 7, None = 8 }
