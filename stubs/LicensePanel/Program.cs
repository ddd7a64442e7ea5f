// Stand-in for the maker's licence panel (Lanverex:Licensing:PanelUrl), which cannot be had here.
// It ALWAYS REFUSES: every route of PanelApiRoutes (demo, activate, sync, brand, company logo, backups, auth tokens,
// owner account and dashboard, updates, owner panel), any other path the server asks (rates, tunnel pass...) and
// any method answer 403 with a PanelError body, the shape LicenseService.SafeErrorAsync reads, so the server's code
// takes it as the panel's refusal with its message. It issues no licence, token, key, backup, rate or pass, whatever it is sent.
// Start: dotnet run --project stubs/LicensePanel -- --port 5090   (listens on http://127.0.0.1:PORT only)
using Lanverex.Licensing;

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5090)}");
var app = builder.Build();

IResult Refuse(HttpRequest request) => Results.Json(
    new PanelError("panel.refused",
        "El panel de licencias no está disponible en esta instalación (sustituto local que siempre rechaza): " +
        $"se rechazó {request.Method} {request.Path}."),
    statusCode: StatusCodes.Status403Forbidden);

// A catch-all, so dotted paths and any method are refused too, not only what MapFallback would take.
app.Map("{**path}", Refuse);

app.Run();
