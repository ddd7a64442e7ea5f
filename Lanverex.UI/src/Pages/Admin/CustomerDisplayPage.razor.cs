/*
 * Loads the ads, active branches and retail settings when the page opens. The admin can then add,
 * edit, toggle or reorder display ads and save the customer display messages. Most ad changes
 * re-fetch the list from the server, while a reorder takes the list the server returns. _busy is
 * set during reorders and message saves.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Administración de la Pantalla del cliente: sube y ordena la publicidad (imágenes y videos)
/// que el visor muestra al cliente, y edita los mensajes de bienvenida. Ruta: /admin/visor.
/// </summary>
[RequirePermission("settings.manage")]
public partial class CustomerDisplayPage : ComponentBase
{
  [Inject]
  private ISnackbar Snackbar { get; set; } = null!;
  [Inject]
  private IDialogService Dialogs { get; set; } = null!;
  [Inject]
  private IStoreClient Stores { get; set; } = null!;
  [Inject]
  private IPosExtrasClient Extras { get; set; } = null!;
  [Inject]
  private IDisplayAdsClient Ads { get; set; } = null!;

  private List<DisplayAdDto>? _ads;
  private RetailSettingsDto? _settings;
  private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
  private string? _messages;
  private bool _busy;

  /// <summary>
  /// The three loads run in order inside one try block, so a failure skips the later ones. For
  /// example, if loading branches fails, _ads is filled but _branches stays empty and _settings
  /// stays null.
  /// </summary>
  protected override async Task OnInitializedAsync()
  {
    try
    {
      var ads = await Ads.GetDisplayAdsAsync();
      _ads = ads.ToList();

      var branches = await Stores.GetBranchesAsync();
      _branches = branches.Where(b => b.IsActive).ToList();

      var settings = await Extras.GetRetailSettingsAsync();
      _settings = settings;
      _messages = settings.CustomerDisplayMessages;
    }
    catch (ApiException e) { Snackbar.Add(e.Message, Severity.Error); }
  }

  /// <summary>
  /// Nothing is caught here, so a failed reload throws to the caller. ToggleAsync catches it, but
  /// EditAsync does not.
  /// </summary>
  private async Task ReloadAsync()
  {
    var ads = await Ads.GetDisplayAdsAsync();
    _ads = ads.ToList();
  }

  private async Task EditAsync(DisplayAdDto? ad)
  {
    var dialog = await Dialogs.ShowAsync<DisplayAdDialog>(ad is null ? "Agregar publicidad" : ad.Title, new DialogParameters<DisplayAdDialog>
    {
      { x => x.Ad, ad },
      { x => x.Branches, _branches },
    }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
    var result = await dialog.Result;
    if (result is null || result.Canceled) return;

    await ReloadAsync();
    // The dialog returns the string "eliminado" after a deletion, so the list is reloaded but no
    // success message is shown.
    if (result.Data as string == "eliminado") return;
    Snackbar.Add(ad is null ? "Publicidad agregada. Ya rota en el visor." : "Publicidad guardada.", Severity.Success);
  }

  private async Task ToggleAsync(DisplayAdDto ad, bool active)
  {
    try
    {
      // Resends the ad's current title, duration and branch, changing only the active flag.
      await Ads.SaveDisplayAdAsync(ad.Id, new SaveDisplayAdRequest(ad.Title, ad.DurationSeconds, active, ad.BranchId));
      await ReloadAsync();
    }
    catch (ApiException e) { Snackbar.Add(e.Message, Severity.Warning); }
  }

  private async Task MoveAsync(int index, int delta)
  {
    if (_ads is null) return;
    var ids = _ads.Select(a => a.Id).ToList();
    (ids[index], ids[index + delta]) = (ids[index + delta], ids[index]);
    _busy = true;
    try
    {
      var reordered = await Ads.ReorderDisplayAdsAsync(new ReorderDisplayAdsRequest(ids));
      _ads = reordered.ToList();
    }
    catch (ApiException e) { Snackbar.Add(e.Message, Severity.Warning); }
    finally { _busy = false; }
  }

  private async Task SaveMessagesAsync()
  {
    if (_settings is null) return;
    _busy = true;
    try
    {
      // Fetches fresh settings and replaces only the messages, so other fields changed since the
      // page loaded are kept.
      var current = await Extras.GetRetailSettingsAsync();
      var saved = await Extras.SaveRetailSettingsAsync(current with { CustomerDisplayMessages = _messages });
      _settings = saved;
      Snackbar.Add("Mensajes guardados.", Severity.Success);
    }
    catch (ApiException e) { Snackbar.Add(e.Message, Severity.Warning); }
    finally { _busy = false; }
  }
}
