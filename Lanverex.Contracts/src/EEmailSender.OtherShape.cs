namespace Lanverex.Contracts;

// Quién le envía el correo con la factura electrónica al cliente: el proveedor o la plataforma.
public enum EEmailSender
{
    /// <summary>
    /// The value 0 is also default(EEmailSender), the same sender the settings record uses when
    /// none is given.
    /// </summary>
    Provider = 0,                     // el proveedor manda la factura al correo.
    /// <summary>
    /// The numbers are set explicitly, so reordering the members does not change their values.
    /// </summary>
    LanverexMail = 1,                  // la plataforma la manda por su cuenta.
}
