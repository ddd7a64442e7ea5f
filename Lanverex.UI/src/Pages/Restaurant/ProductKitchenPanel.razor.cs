using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Lo que la cocina necesita para un plato (<c>plans/03</c>, F7): a
/// dónde va y qué se puede pedir, con qué reglas. Hablar es una
/// mejora, no un requisito: el mesero de 18 años toca
/// <c>Hamburguesa</c> y sale; el plato puntual usa
/// <c>Hamburguesa (sin cebolla, tocino extra)</c>.
/// </summary>
/// <remarks>
/// El componente no guarda: lo gobierna el editor del plato (que
/// pertenece a la categoría), como el recargo de domicilio. Por eso
/// es <c>Changed</c> y <c>SaveAsync</c> y no un botón propio.
///
/// El desorden es el peligroso, no el «no sé»: el catálogo toma la
/// estación de la CATEGORÍA si el plato no tiene, y un plato sin
/// ninguna no sale ni a la impresora. Así que el texto dice de dónde
/// sale hoy.
/// </remarks>
public partial class ProductKitchenPanel
{
    /// <summary>Plato que se está editando. <c>null</c> en el alta (aún no tiene id al que guardar reglas: hoy no hay a qué colgar un grupo de opciones por producto hasta que existe).</summary>
    [Parameter] public Guid? ProductId { get; set; }

    /// <summary>
    /// Categoría del plato. Sirve para decir de dónde tomaría la
    /// estación si aquí no se define una (el desorden por defecto del
    /// catálogo). <c>null</c> mientras el alta no tiene categoría
    /// (<c>plans/03</c>, F10).
    /// </summary>
    [Parameter] public Guid? CategoryId { get; set; }

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    private IReadOnlyList<StationDto>? _stations;
    private List<ModifierGroupDto> _groups = [];
    private Dictionary<Guid, Guid?> _categoryStations = [];
    private Dictionary<Guid, int> _uses = [];

    private HashSet<Guid> _savedGroups = [];
    private Guid? _station;
    private CourseKind _course;
    private decimal _prep;
    private List<ModifierGroupDto> _chosen = [];
    private string? _error;

    /// <summary>
    /// Estación de la categoría, hablada.
    ///
    /// Es el desorden por defecto del catálogo y por eso se dice
    /// siempre: un plato sin estación propia sale a la estación de su
    /// categoría, y si la categoría no tiene ninguna, no sale a
    /// cocina. Hablar no es negociable.
    /// </summary>
    private string CategoryStationText
    {
        get
        {
            // _stations is set here because this text only renders after loading. A missing
            // category, a category with no station, or an unknown station id all fall through to
            // the "no sale a cocina" text.
            if (CategoryId is Guid c
                && _categoryStations.GetValueOrDefault(c) is Guid g
                && _stations!.FirstOrDefault(s => s.Id == g) is StationDto st)
                return $"La de su categoría: {st.Name}";

            return "La de su categoría (no tiene: no sale a cocina)";
        }
    }

    /// <summary>
    /// Inactive groups cannot be added. One that is already chosen stays listed and is shown as
    /// off.
    /// </summary>
    private IEnumerable<ModifierGroupDto> Available =>
        _groups.Where(g => g.IsActive && _chosen.All(c => c.Id != g.Id));

    /// <summary>
    /// Estado comparable: tres datos y el orden de los grupos. No es
    /// lo mismo «Bebidas, autorretiro, Postre» que «Postre, Bebidas,
    /// autorretiro»: el orden es la regla que el mesero ve al pedirlo.
    /// </summary>
    private string State => $"{_station}|{_course}|{_prep}|{string.Join(',', _chosen.Select(g => g.Id))}";

    /// <summary>
    /// Si hay que guardar al salir del plato.
    /// </summary>
    public bool Changed => _stations is not null && State != _savedState;

    private string _savedState = "";

    /// <summary>
    /// Que el componente contenedor sepa que cambió: sin esto el botón
    /// del plato o el resumen no se activan al tocar una opción, y la
    /// configuración se pierde en silencio. Se llama después del
    /// render, donde el cálculo ya refleja lo nuevo. NO se usa
    /// <c>StateHasChanged</c> suelto: el contenedor mira
    /// <c>Changed</c>, y <c>Changed</c> aún no cambió en ese momento.
    /// </summary>
    [Parameter] public EventCallback Updated { get; set; }

    /// <summary>Si el plato tiene algo que guardar (<c>plans/03</c>: el resumen no lo ofrece en blanco).</summary>
    public bool HasData =>
        _station is not null || _prep > 0 || _chosen.Count > 0;

    private static readonly IReadOnlyList<NxSegmented<CourseKind>.Option> Courses =
    [
        new(CourseKind.None, "Sin tiempo"),
        new(CourseKind.Starter, "Entrada"),
        new(CourseKind.Main, "Fuerte"),
        new(CourseKind.Dessert, "Postre"),
    ];

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var stations = await Rest.GetStationsAsync();
            _stations = stations;

            var groups = await Rest.GetModifierGroupsAsync();
            _groups = [.. groups];

            var categories = await Rest.GetCategoryStationsAsync();
            _categoryStations = categories.ToDictionary(c => c.CategoryId, c => c.StationId);

            // Cuántos platos usa cada grupo, para advertir antes de
            // cambiarlo: cambiarlo cambia a todos los platos que lo
            // tienen (es su definición).
            var uses = await Rest.GetModifierUsesAsync();
            _uses = uses.ToDictionary(kv => kv.Key, kv => kv.Value);

            if (ProductId is Guid id)
            {
                var mine = await Rest.GetProductKitchenAsync(id);
                if (mine is not null)
                {
                    _station = mine.StationId;
                    _course = mine.Course;
                    // A missing preparation time shows as 0, and SaveAsync turns 0 back into null.
                    _prep = mine.PrepMinutes ?? 0;
                    _savedGroups = [.. mine.ModifierGroupIds];
                    // The saved order is kept. Ids with no loaded group are skipped because
                    // FirstOrDefault returns null and OfType drops it.
                    _chosen = [.. mine.ModifierGroupIds.Select(g => _groups.FirstOrDefault(x => x.Id == g)).OfType<ModifierGroupDto>()];
                }
            }

            // This baseline is taken after loading, so a dish that was just opened reports no
            // change.
            _savedState = State;
        }
        catch (ApiException ex)
        {
            _stations = null;
            _error = ex.Message;
        }

        // El contenedor lee Changed al renderizar el plato: sin esto
        // queda apagado aunque el mesero cambie la estación.
        await Updated.InvokeAsync();
    }

    /// <summary>
    /// Avisa al contenedor de cada cambio de la pregunta del plato
    /// (que arranca en falso: el contenedor leería el valor viejo hasta
    /// que algo más vuelva a renderizar).
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The first render only records the state, because OnInitializedAsync has already told the
        // container. Later renders call Updated only when the station, course, minutes or group
        // order actually differ from what was last reported.
        if (_stations is null || State == _notified)
            return;

        _notified = State;
        if (!firstRender)
            await Updated.InvokeAsync();
    }

    private string _notified = "";

    /// <summary>
    /// Guarda lo que se definió en este plato. Si no hay nada que
    /// guardar, no hace nada: así el contenedor puede llamarlo siempre.
    /// </summary>
    /// <remarks>
    /// Guardar en bloque, no línea por línea: así entran estación,
    /// tiempo y grupos juntos, y el orden de los grupos queda
    /// completo (no hay nada que reordenar después).
    /// </remarks>
    public async Task SaveAsync(Guid productId)
    {
        if (!Changed)
            return;

        // Zero minutes is sent as null and anything above 240 is capped. For example, 0 becomes
        // null, 45 stays 45, and 300 becomes 240.
        await Rest.SaveProductKitchenAsync(productId, new SaveProductKitchenRequest(
            _station,
            _course,
            [.. _chosen.Select(g => g.Id)],
            _prep > 0 ? (int?)Math.Min(240, _prep) : null));

        // The markup's "also in N dishes" count subtracts this dish only for groups in
        // _savedGroups. For example, if a group is used by 3 dishes including this one, the count
        // shows 2.
        _savedGroups = [.. _chosen.Select(g => g.Id)];
        // The state is taken again so that Changed turns false until the next edit.
        _savedState = State;
    }

    /// <summary>
    /// De un vistazo: el ticket de ejemplo. Más explícito que decir
    /// "opción única con 4 reglas".
    /// </summary>
    private static string Preview(ModifierGroupDto g)
    {
        // Only active options appear. For example, with 6 active options the first 4 are listed,
        // followed by "y 2 más".
        var active = g.Options.Where(o => o.IsActive).ToList();
        var sample = string.Join(", ", active.Take(4)
            .Select(o => RestaurantUi.OptionText(g, o) + (o.Price > 0 ? $" (+{o.Price:N0})" : "")));

        return active.Count > 4 ? $"{sample} y {active.Count - 4} más" : sample;
    }

    /// <summary>Sube o baja un grupo en el orden de las preguntas.</summary>
    private void Move(int index, int delta)
    {
        var to = index + delta;
        // This guards against out-of-range moves even though the arrow buttons are disabled at the
        // ends.
        if (to < 0 || to >= _chosen.Count)
            return;

        (_chosen[index], _chosen[to]) = (_chosen[to], _chosen[index]);
    }

    private void Add(Guid? id)
    {
        // A null id or a group that is already chosen is ignored. The select's value stays null,
        // so it is empty again for the next pick.
        if (id is Guid g && _groups.FirstOrDefault(x => x.Id == g) is ModifierGroupDto hit && _chosen.All(c => c.Id != g))
            _chosen.Add(hit);
    }

    /// <summary>Crea un grupo aparte del plato y lo deja marcado.</summary>
    private async Task CreateAsync()
    {
        var dialog = await Dialogs.ShowAsync<ModifierGroupDialog>("Nuevo grupo de opciones", new DialogParameters<ModifierGroupDialog>(),
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        // A closed or canceled dialog adds nothing. A new group is both offered and already
        // chosen.
        if (result is not null && !result.Canceled && result.Data is ModifierGroupDto saved)
        {
            _groups.Add(saved);
            _chosen.Add(saved);
        }
    }

    /// <summary>
    /// Corrige un grupo (precios, opciones, regla). Define lo que
    /// pregunta TODO plato que lo tiene.
    /// </summary>
    private async Task EditAsync(ModifierGroupDto group)
    {
        var dialog = await Dialogs.ShowAsync<ModifierGroupDialog>(group.Name,
            new DialogParameters<ModifierGroupDialog> { { x => x.Group, group } },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
        {
            // «eliminado» es el texto del diálogo cuando borra el
            // grupo: se distingue así de «no hubo cambio».
            if (result.Data is string action && action == "eliminado")
            {
                // The group is dropped from both lists, so it can neither be offered nor saved for
                // this dish.
                _groups.RemoveAll(g => g.Id == group.Id);
                _chosen.RemoveAll(g => g.Id == group.Id);
                return;
            }

            if (result.Data is not ModifierGroupDto saved)
                return;

            // Every chosen group was taken from _groups or added to both lists, so both indexes
            // are found.
            _groups[_groups.FindIndex(g => g.Id == saved.Id)] = saved;
            _chosen[_chosen.FindIndex(g => g.Id == saved.Id)] = saved;
        }
    }
}
