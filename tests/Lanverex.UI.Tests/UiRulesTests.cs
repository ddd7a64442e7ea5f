/*
 * Uses bUnit to check that rendered UI components follow the signed-in session's permissions and
 * licensed modules. Each test signs one shared ClientSession in with chosen permissions, renders a
 * component and inspects its markup. The session is registered as a singleton, so the Home test
 * can change it after rendering and wait for the markup to follow.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Layout;
using Lanverex.UI.Pages;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Tests;

public class UiRulesTests : BunitContext
{
    private readonly ClientSession _session = new([]);

    public UiRulesTests()
    {
        // Loose mode returns defaults for unplanned JS interop calls instead of throwing, so
        // MudBlazor components can render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_session);
    }

    /// <summary>
    /// Only the permissions vary; the token expires eight hours ahead.
    /// </summary>
    private void SignIn(params string[] permissions) => _session.SignIn(new SessionDto(
        "token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Cajero", permissions, 0));

    /// <summary>
    /// A minimal page carrying the users.manage requirement, so the gate's decision can be checked
    /// directly.
    /// </summary>
    [RequirePermission("users.manage")]
    private sealed class UsersOnly : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b)
            => b.AddMarkupContent(0, "<p id=\"users-page\">usuarios</p>");
    }

    [Fact]
    public void Permission_gate_shows_the_notice_instead_of_a_page_the_user_may_not_open()
    {
        SignIn("sales.create");
        var route = new RouteData(typeof(UsersOnly), new Dictionary<string, object?>());

        var gate = Render<PermissionGate>(p => p.Add(g => g.RouteData, route));

        Assert.Empty(gate.FindAll("#users-page"));
        Assert.Contains("No tiene permiso para esta sección", gate.Markup);
    }

    [Fact]
    public void Menu_shows_only_the_sections_and_modules_the_role_allows()
    {
        SignIn("inventory.view", "payroll.run");

        var menu = Render<NavMenu>();

        var sections = menu.FindAll(".nx-nav-section").Select(s => s.GetAttribute("data-section")).ToList();
        // Assert.Equal compares sequences, so the sections must also appear in this order.
        Assert.Equal(["operacion", "gestion"], sections);
        Assert.Contains("Inventario", menu.Markup);
        // Payroll permission without the licensed module: the group stays hidden.
        Assert.DoesNotContain("Nómina", menu.Markup);
    }

    [Fact]
    public void Home_shows_the_menus_entries_once_the_licences_modules_arrive()
    {
        Services.AddLanverexUi();
        // Registered again after AddLanverexUi because the last registration wins when one service
        // is resolved, so Home gets this session.
        Services.AddSingleton(_session);
        new Fakes().AddTo(Services);
        SignIn("payroll.pay");

        var home = Render<Home>();
        // Modules arrive only after the first render; WaitForAssertion retries until the
        // re-rendered markup shows the entry or times out.
        home.InvokeAsync(() => _session.SetModules(["Payroll"]));

        home.WaitForAssertion(() => Assert.Contains("Liquidar nómina", home.Markup));
    }
}
