namespace Lanverex.Application.Abstractions;

/// <summary>
/// Ajustes SMTP editables por UI (Admin): se guardan en la fila
/// <c>app_setting(category='mail')</c>.
/// </summary>
public sealed record SmtpSettings(
    string Host, int Port, bool UseSsl, string User, string Password,
    string FromAddress, string FromName);
