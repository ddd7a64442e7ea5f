/*
 * Loads the business profile through the settings client into an editable model, lets a user with
 * the settings permission edit identification, location, contact and logo data, and writes it all
 * back on Save. OnInitializedAsync fills _m once. Until then the page shows skeleton placeholders
 * and the Save button stays disabled. Field callbacks write straight into _m, and SetTaxId,
 * DepartmentChanged and ResponsibilitiesChanged add extra rules on the way. A picked logo is kept
 * in memory with a data-URL preview until SaveAsync uploads it, or sends a pending removal, after
 * the profile itself has been saved. Labels, catalogs and the choice between select lists and
 * free-text fields follow CountryFormat.Current, which is read again on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

// Esta página lee y guarda los datos del negocio y el logo del emisor.
namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// The same permission string is checked again through Session.Has in OnInitializedAsync and
/// BuildRenderTree, so the three must stay in step.
/// </summary>
[RequirePermission("settings.manage")]
[Route("/admin/negocio")]
public class BusinessSettings : ComponentBase
{
    /// <summary>
    /// The snackbar is the page's only feedback channel: validation warnings, read errors, API
    /// errors and the success message all go through it.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// The session answers two questions here: Has("settings.manage") gates loading and rendering,
    /// and HasModule("EInvoicing") only changes wording.
    /// </summary>
    [Inject] private ClientSession Session { get; set; } = default!;
    /// <summary>
    /// GetBusinessAsync is called once on load and again on every save, so each save starts from a
    /// fresh server copy. The other calls used are SaveBusinessAsync, UploadBusinessLogoAsync,
    /// DeleteBusinessLogoAsync and BusinessLogoUrl.
    /// </summary>
    [Inject] private ISettingsClient Settings { get; set; } = default!;

    // Dígito de verificación del NIT: se calcula mientras se escribe y se
    // muestra al lado.
    private string CheckDigit => _m?.TaxId is { Length: > 0 } nit
        ? TaxCatalog.CheckDigit(nit).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "";

    // Dígitos del NIT, sin el dígito de verificación que va tras el guion.
    private static string NitDigits(string text)
        => new([.. (text ?? "").Split('-')[0].Where(char.IsAsciiDigit)]);

    /// <summary>
    /// Runs on every keystroke of the NIT field, because that field is Immediate, so the model only
    /// ever holds what NitDigits keeps: the text before the first hyphen, reduced to ASCII digits.
    /// Typing "900.123.456-7" stores "900123456", and a null or empty value stores "". The _m! is
    /// only reached from a field that BuildRenderTree renders after _m is loaded.
    /// </summary>
    private void SetTaxId(string value)
        => _m!.TaxId = NitDigits(value);

    // Modelo editable, aparte del tipo del contrato.
    private sealed class Model
    {
        /// <summary>
        /// OnInitializedAsync sets every property of this model from the server record, so these
        /// initial values are replaced on a successful load. Only Responsibilities changes shape:
        /// it is a list here and a ';'-separated string in the contract.
        /// </summary>
        public string Name { get; set; } = "";
        public string TaxId { get; set; } = "";
        public string CountryCode { get; set; } = "CO";
        public string? City { get; set; }
        public string TimeZoneId { get; set; } = "America/Bogota";
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public bool IsCompany { get; set; }
        public string VatRegime { get; set; } = "48";
        /// <summary>
        /// This is the same single value that ResponsibilitiesChanged falls back to when the
        /// selection becomes empty.
        /// </summary>
        public IReadOnlyCollection<string> Responsibilities { get; set; } = ["R-99-PN"];
        public string? DepartmentCode { get; set; }
        public string? TownCode { get; set; }
        public string? PostalCode { get; set; }
        public string? TradeName { get; set; }
        public string? TaxNote { get; set; }
    }

    /// <summary>
    /// Stays null until GetBusinessAsync succeeds. It also stays null when the user lacks
    /// settings.manage or the read throws. Null drives the skeleton, disables Save and makes
    /// SaveAsync return at once.
    /// </summary>
    private Model? _m;
    /// <summary>
    /// Set while a logo is read and while saving. It disables the Save, pick and remove buttons,
    /// and each use resets it in a finally block so an exception cannot leave the buttons disabled.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// 1048576 is 1024 × 1024, the "1 MB" in the warning text. It is used three times: the size
    /// check in PickLogoAsync, the cap passed to OpenReadStream, and MudFileUpload's MaxFileSize.
    /// Changing it means changing the message as well.
    /// </summary>
    private const long LogoMaxBytes = 1048576L;
    /// <summary>
    /// Holds the bytes of a picked image that has not been uploaded yet. Non-null means the next
    /// save uploads it. A successful upload or RemoveLogo clears it.
    /// </summary>
    private MemoryStream? _logo;
    /// <summary>
    /// The file name sent with the upload. PickLogoAsync only ever sets "logo.png" or "logo.jpg",
    /// whatever the user's file was called.
    /// </summary>
    private string? _logoName;
    /// <summary>
    /// A data URL built from the same bytes as _logo, so the picked image shows before anything
    /// reaches the server.
    /// </summary>
    private string? _logoPreview;
    /// <summary>
    /// The server's version string for the stored logo, or null when there is none. It feeds
    /// BusinessLogoUrl for the preview image and is replaced by the upload result.
    /// </summary>
    private string? _logoVersion;
    /// <summary>
    /// Marks a pending removal. It hides the stored logo at once, but DeleteBusinessLogoAsync only
    /// runs at save time. A new pick or a finished save resets it.
    /// </summary>
    private bool _removeLogo;

    /// <summary>
    /// Worked cases: a pending image gives true whatever the other flags are. No pending image, a
    /// stored version and no removal gives true. After RemoveLogo, with no new pick, it gives
    /// false. The result picks the upload button label and whether the remove button is shown.
    /// </summary>
    private bool HasLogo => _logo is not null || (!_removeLogo && _logoVersion is not null);
    /// <summary>
    /// Only changes wording: one sentence in the identification card, the email label and the
    /// footnote about required fields.
    /// </summary>
    private bool EInvoicing => Session.HasModule("EInvoicing");

    // País actual: casillas y términos dependen de él.
    private static CountryInfoDto Country => CountryFormat.Current;

    /// <summary>
    /// True when the current country's Division2Catalog flag is set. It chooses NIT digits plus DV
    /// versus a free-text tax id, shows the responsibility chips, chooses a town select versus a
    /// free-text city, and makes SaveAsync send City as null.
    /// </summary>
    private bool IsColombia => Country.Division2Catalog;

    /// <summary>
    /// These term properties are evaluated on each access, so labels follow CountryFormat.Current
    /// at render time. Registry appears in the header subtitle and twice in the identification
    /// card.
    /// </summary>
    private static string Registry => CountryFormat.Term("registro_tributario", "RUT");
    private static string TaxIdTerm => CountryFormat.Term("id_tributario", "Identificación tributaria");
    private static string Division1Term => CountryFormat.Term("division_1", "Departamento");
    private static string Division2Term => CountryFormat.Term("division_2", "Municipio");

    /// <summary>
    /// Uses the country's own regime list when it is non-null. Otherwise it builds one from
    /// TaxCatalog.Regimes, mapped to the same CodeNameDto shape so the select code does not care
    /// which source it got.
    /// </summary>
    private static IReadOnlyList<CodeNameDto> Regimes =>
        Country.Regimes
        ?? [.. TaxCatalog.Regimes.Select(r => new CodeNameDto(r.Code, r.Name))];

    /// <summary>
    /// Same fallback pattern as Regimes: the country's first-level divisions when present,
    /// otherwise DaneCatalog.Departments mapped to CodeNameDto.
    /// </summary>
    private static IReadOnlyList<CodeNameDto> Divisions1 =>
        Country.Divisions1
        ?? [.. DaneCatalog.Departments.Select(d => new CodeNameDto(d.Code, d.Name))];

    /// <summary>
    /// Renders that happen before this task finishes see _m as null and show the skeleton.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is requested and _m stays null. BuildRenderTree makes the
        // same check and stops after the header, so such a user sees no endless skeleton.
        if (!Session.Has("settings.manage"))
            return;

        // Only ApiException is caught. Its message goes to the snackbar, and _m stays null, so the
        // page keeps its skeleton and Save stays disabled.
        try
        {
            var d = await Settings.GetBusinessAsync();
            // The model is built in one initializer and assigned after the await, so _m never
            // holds a half-filled model. For Colombia, TaxId passes through NitDigits: a stored
            // "900123456-7" shows as "900123456", and the DV field computes its digit again. Other
            // countries keep the stored text as it is. Responsibilities is split on ';' with empty
            // entries dropped and entries trimmed, so "A; B;" becomes ["A", "B"]. An empty string
            // gives an empty list.
            _m = new Model
            {
                Name = d.Name,
                TaxId = IsColombia ? NitDigits(d.TaxId) : d.TaxId,
                CountryCode = d.CountryCode,
                City = d.City,
                TimeZoneId = d.TimeZoneId,
                Address = d.Address,
                Phone = d.Phone,
                Email = d.Email,
                IsCompany = d.IsCompany,
                VatRegime = d.VatRegime,
                DepartmentCode = d.DepartmentCode,
                TownCode = d.TownCode,
                PostalCode = d.PostalCode,
                TradeName = d.TradeName,
                TaxNote = d.TaxNote,
                Responsibilities = d.Responsibilities.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            };
            // A version is kept only when the server reports a logo. Otherwise null makes HasLogo
            // false and the preview falls back to the icon.
            _logoVersion = d.HasLogo ? d.LogoVersion : null;
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Receives the department select's value, including null when the select is cleared.
    /// </summary>
    private void DepartmentChanged(string? code)
    {
        // Worked case: with TownCode "12345", choosing department "12" keeps the town because it
        // starts with "12". Choosing "34", or clearing the department, sets TownCode to null. A
        // null department also disables the town select. Outside the IsColombia case TownCode is
        // left untouched.
        _m!.DepartmentCode = code;
        // El municipio pertenece al departamento: al cambiar el
        // departamento, uno que ya no corresponde deja de estar elegido.
        if (IsColombia && _m.TownCode is not null
            && (code is null || !_m.TownCode.StartsWith(code, StringComparison.Ordinal)))
            _m.TownCode = null;
    }

    /// <summary>
    /// Receives the chip set's whole new selection and keeps "R-99-PN" from ever being selected
    /// together with other entries.
    /// </summary>
    private void ResponsibilitiesChanged(IReadOnlyCollection<string>? values)
    {
        // A null selection is treated as empty, so it falls through to the default below.
        var list = (values ?? []).ToList();
        // The previous selection still in _m tells which side was just added. If the previous list
        // was ["R-99-PN"] and the new one is ["R-99-PN", "X"], the result is ["X"]. If the
        // previous list was ["X", "Y"] and the new one is ["X", "Y", "R-99-PN"], the result is
        // ["R-99-PN"]. A selection of one entry passes through unchanged.
        if (list.Count > 1 && list.Contains("R-99-PN"))
        {
            // R-99-PN excluye a las demás: la que se agrega desplaza a las otras.
            list = [.. (_m!.Responsibilities.Contains("R-99-PN") ? list.Where(r => r != "R-99-PN") : ["R-99-PN"])];
        }
        // An empty selection is replaced by ["R-99-PN"], so after any change the list is never
        // empty.
        _m!.Responsibilities = list.Count == 0 ? ["R-99-PN"] : list;
    }

    // El logo se lee en memoria y se sube al guardar.
    private async Task PickLogoAsync(IBrowserFile? file)
    {
        // Called by MudFileUpload's FilesChanged. A null file does nothing.
        if (file is null)
            return;

        // The extension is taken from the file name and lowercased, so "LOGO.PNG" passes, and
        // ".jpg" and ".jpeg" are both accepted.
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg"))
        {
            Snackbar.Add("Use una imagen PNG o JPG.", Severity.Warning);
            return;
        }
        // The size reported by the browser is checked before any bytes are read. An oversized file
        // leaves the current pending image and preview as they were.
        if (file.Size > LogoMaxBytes)
        {
            Snackbar.Add("El logo supera 1 MB. Use una imagen más liviana.", Severity.Warning);
            return;
        }

        // Setting the flag before the await disables the pick, remove and save buttons while the
        // bytes are copied.
        _busy = true;
        // Only IOException is caught here. Its message is appended to the snackbar text, and the
        // finally block clears _busy either way.
        try
        {
            // The buffer is not disposed here because it outlives this method as _logo until
            // SaveAsync uploads it.
            var buffer = new MemoryStream();
            // OpenReadStream gets the same limit as the size check. The browser stream is disposed
            // right after the copy, which leaves the buffer's position at its end. SaveAsync
            // rewinds it before uploading.
            await using (var stream = file.OpenReadStream(LogoMaxBytes))
                await stream.CopyToAsync(buffer);

            // State changes only after the read succeeds, so a failed read keeps any earlier
            // pending image and its preview.
            _logo = buffer;
            // The name sent is normalized from the extension: "Foto.JPEG" becomes "logo.jpg" and
            // "x.png" becomes "logo.png".
            _logoName = "logo" + (ext is ".png" ? ".png" : ".jpg");
            // The MIME type follows the same png-or-jpeg choice. ToArray copies the whole buffer
            // whatever its position, so the base64 text covers every byte read.
            _logoPreview = "data:" + (ext is ".png" ? "image/png" : "image/jpeg")
                + ";base64," + Convert.ToBase64String(buffer.ToArray());
            // A new pick cancels a pending removal, so the next save uploads instead of deleting.
            _removeLogo = false;
        }
        catch (IOException ex) { Snackbar.Add("No se pudo leer la imagen: " + ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Only changes local state: the pending image and preview are dropped, and removal is flagged.
    /// Nothing is sent until SaveAsync. If the only logo was a pick that was never saved, no stored
    /// version exists, so the save makes no logo call at all.
    /// </summary>
    private void RemoveLogo()
    {
        _logo = null;
        _logoPreview = null;
        _removeLogo = true;
    }

    /// <summary>
    /// Order of work: validate email and phone, read the current record, save the profile, then
    /// upload or delete the logo. Each step runs only if the ones before it succeeded.
    /// </summary>
    private async Task SaveAsync()
    {
        // Returns at once while the model is not loaded. The Save button is disabled in that state
        // anyway.
        if (_m is null)
            return;

        // EmailProblem returns a message, or null when the address is acceptable. A message stops
        // the save before any request is made.
        var emailProblem = ContactInput.EmailProblem(_m.Email);
        if (emailProblem is not null)
        {
            Snackbar.Add(emailProblem, Severity.Warning);
            return;
        }

        // Un teléfono escrito debe tener al menos 7 números.
        if (_m.Phone is { Length: > 0 } phone && phone.Length < 7)
        {
            // A null or empty phone skips this check. A phone such as "12345" has 5 characters and
            // stops the save.
            Snackbar.Add("El teléfono debe tener al menos 7 números.", Severity.Warning);
            return;
        }

        // From here until the finally block, the Save and logo buttons are disabled.
        _busy = true;
        try
        {
            // A local reference to the same model object. The initializer below reads the fields
            // as they are at this moment.
            var m = _m;
            // A fresh read right before saving means the record copy below carries every contract
            // property this page does not edit, taken from the server's current values rather than
            // the load-time snapshot.
            var d = await Settings.GetBusinessAsync();
            // A non-destructive record copy. Edited fields are overwritten, TaxRegime is sent as
            // null explicitly, and Responsibilities is joined with ';', so ["A", "B"] becomes
            // "A;B", the reverse of the split done on load.
            await Settings.SaveBusinessAsync(d with
            {
                Name = m.Name,
                TaxId = m.TaxId,
                CountryCode = m.CountryCode,
                TimeZoneId = m.TimeZoneId,
                Address = m.Address,
                // En Colombia la ciudad es el municipio elegido: no se guarda
                // aparte.
                City = IsColombia ? null : m.City,
                Phone = m.Phone,
                Email = m.Email,
                TaxRegime = null,
                IsCompany = m.IsCompany,
                VatRegime = m.VatRegime,
                Responsibilities = string.Join(";", m.Responsibilities),
                DepartmentCode = m.DepartmentCode,
                TownCode = m.TownCode,
                PostalCode = m.PostalCode,
                TradeName = m.TradeName,
                TaxNote = m.TaxNote,
            });

            // The logo is handled only after SaveBusinessAsync returns. If that call throws, the
            // catch skips this block, so the pending image and the removal flag survive for
            // another try.
            if (_logo is not null)
            {
                // CopyToAsync in PickLogoAsync left the position at the end, and a second save
                // attempt would find it moved again. Without the rewind the upload would start at
                // the end of the buffer.
                _logo.Position = 0;
                // The fallback name only matters if _logoName is null, but PickLogoAsync sets
                // _logoName together with _logo.
                var result = await Settings.UploadBusinessLogoAsync(_logo, _logoName ?? "logo.png");
                // The new version switches the preview to the server URL. Clearing _logo and
                // _logoPreview makes the next save skip the upload.
                _logoVersion = result.LogoVersion;
                _logo = null;
                _logoPreview = null;
            }
            else if (_removeLogo && _logoVersion is not null)
            {
                // The delete is sent only when a stored logo exists. Removing a pick that was
                // never uploaded needs no call.
                await Settings.DeleteBusinessLogoAsync();
                _logoVersion = null;
            }
            // Reached only when every call above succeeded, so a failed delete keeps the flag set
            // for the next attempt.
            _removeLogo = false;

            // Success is reported only after the profile and any logo change have both gone
            // through.
            Snackbar.Add("Datos guardados.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>
    /// The render tree is built by hand. Each frame gets a literal sequence number so Blazor's diff
    /// can match frames between renders. Frames emitted in a loop reuse the same numbers for every
    /// item, as the diff expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Passes the page title to BrandHead.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Datos del negocio");
        builder.CloseComponent();

        // The header, with its Save button, renders even for users without the permission. The
        // permission check comes only after it.
        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Datos del negocio");
        builder.AddComponentParameter(5, "Subtitle", "Identificación según el " + Registry + ", ubicación y contacto.");
        builder.AddComponentParameter(6, "Permission", "settings.manage");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(8);
            header.AddComponentParameter(9, "Variant", Variant.Filled);
            header.AddComponentParameter(10, "Color", Color.Primary);
            header.AddComponentParameter(11, "Class", "nx-save-key");
            // Disabled while the model is missing or any read or save is running, which together
            // with the check at the top of SaveAsync blocks double submits.
            header.AddComponentParameter(12, "Disabled", _m is null || _busy);
            // Creating the callback with this component as receiver makes Blazor re-render the
            // page after SaveAsync's task completes, so the cleared _busy and the new logo state
            // appear without an explicit StateHasChanged.
            header.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            header.AddComponentParameter(14, "ChildContent", (RenderFragment)(t => t.AddContent(15, "Guardar")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Users without the permission see only the header. _m is null for them, so the skeleton
        // below never appears.
        if (!Session.Has("settings.manage"))
            return;

        // While loading, or after a failed load, a grid of placeholders stands in for the form.
        if (_m is null)
        {
            builder.OpenComponent<MudGrid>(16);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(grid =>
            {
                // Six placeholders, full width on small screens and half width from md up, shaped
                // roughly like the dense fields they stand in for.
                for (var i = 0; i < 6; i++)
                {
                    grid.OpenComponent<MudItem>(18);
                    grid.AddComponentParameter(19, "xs", 12);
                    grid.AddComponentParameter(20, "md", 6);
                    grid.AddComponentParameter(21, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSkeleton>(22);
                        item.AddComponentParameter(23, "Height", "56px");
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();
            return;
        }

        // The main grid holds four items: identification, location and contact, logo, and
        // DemoDataCard. Each is xs 12 and md 6, so they stack on small screens and pair up from
        // md.
        builder.OpenComponent<MudGrid>(24);
        builder.AddComponentParameter(25, "Spacing", 4);
        builder.AddComponentParameter(26, "Class", "nx-sheet");
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(sheet =>
        {
            // Identificación.
            sheet.OpenComponent<MudItem>(28);
            sheet.AddComponentParameter(29, "xs", 12);
            sheet.AddComponentParameter(30, "md", 6);
            sheet.AddComponentParameter(31, "ChildContent", (RenderFragment)(item =>
            {
                // Flat paper with full height, so cards in the same row line up.
                item.OpenComponent<MudPaper>(32);
                item.AddComponentParameter(33, "Elevation", 0);
                item.AddComponentParameter(34, "Class", "nx-card pa-5");
                item.AddComponentParameter(35, "Style", "height:100%");
                item.AddComponentParameter(36, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(37);
                    card.AddComponentParameter(38, "Typo", Typo.h6);
                    card.AddComponentParameter(39, "ChildContent", (RenderFragment)(t =>
                    {
                        // The heading is three text frames, so Registry can vary by country while
                        // the brackets stay fixed.
                        t.AddContent(40, "Identificación (");
                        t.AddContent(41, Registry);
                        t.AddContent(42, ")");
                    }));
                    card.CloseComponent();

                    card.OpenComponent<MudText>(44);
                    card.AddComponentParameter(45, "Typo", Typo.body2);
                    card.AddComponentParameter(46, "Class", "nx-text-muted mb-2");
                    card.AddComponentParameter(47, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(48, "Como aparece en el ");
                        t.AddContent(49, Registry);
                        t.AddContent(50, ".");
                        // Appends the electronic-invoice sentence only when the module is active.
                        // Otherwise it appends an empty string.
                        t.AddContent(51, EInvoicing ? " La factura usa estos mismos datos." : "");
                    }));
                    card.CloseComponent();

                    card.OpenComponent<MudGrid>(53);
                    card.AddComponentParameter(54, "Spacing", 2);
                    card.AddComponentParameter(55, "ChildContent", (RenderFragment)(fields =>
                    {
                        fields.OpenComponent<MudItem>(56);
                        fields.AddComponentParameter(57, "xs", 12);
                        fields.AddComponentParameter(58, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudTextField<string>>(59);
                            f.AddComponentParameter(60, "Variant", Variant.Outlined);
                            f.AddComponentParameter(61, "Margin", Margin.Dense);
                            f.AddComponentParameter(62, "Label", "Razón social o nombre");
                            f.AddComponentParameter(63, "Required", true);
                            f.AddComponentParameter(64, "RequiredError", "Obligatorio");
                            f.AddComponentParameter(65, "MaxLength", 150);
                            // The value is read from _m on each render and written back by the
                            // ValueChanged lambda. This is the hand-written form of two-way
                            // binding used for every field below.
                            f.AddComponentParameter(66, "Value", _m!.Name);
                            f.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.Name = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(69);
                        fields.AddComponentParameter(70, "xs", 12);
                        fields.AddComponentParameter(71, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudTextField<string>>(72);
                            f.AddComponentParameter(73, "Variant", Variant.Outlined);
                            f.AddComponentParameter(74, "Margin", Margin.Dense);
                            f.AddComponentParameter(75, "Label", "Nombre comercial");
                            f.AddComponentParameter(76, "MaxLength", 150);
                            // The helper text describes how the name is printed. The page itself
                            // only stores the value.
                            f.AddComponentParameter(77, "HelperText", "Si es distinto de la razón social: va grande en el tiquete y la razón social debajo");
                            f.AddComponentParameter(78, "Value", _m!.TradeName);
                            f.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.TradeName = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        // Colombia gets a digits-only NIT field and a computed DV. Other countries
                        // get one free-text tax id.
                        if (IsColombia)
                        {
                            fields.OpenComponent<MudItem>(80);
                            // xs 8 plus the DV's xs 4 fill a row on small screens. sm 4 plus sm 2
                            // take half a row from sm up.
                            fields.AddComponentParameter(81, "xs", 8);
                            fields.AddComponentParameter(82, "sm", 4);
                            fields.AddComponentParameter(83, "ChildContent", (RenderFragment)(f =>
                            {
                                f.OpenComponent<MudTextField<string>>(84);
                                f.AddComponentParameter(85, "Variant", Variant.Outlined);
                                f.AddComponentParameter(86, "Margin", Margin.Dense);
                                f.AddComponentParameter(87, "Value", _m!.TaxId);
                                // Routes input through SetTaxId, which strips everything but the
                                // digits before the first hyphen.
                                f.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, SetTaxId));
                                f.AddComponentParameter(89, "Label", "NIT (sin dígito de verificación)");
                                f.AddComponentParameter(90, "Required", true);
                                f.AddComponentParameter(91, "RequiredError", "Obligatorio");
                                f.AddComponentParameter(92, "MaxLength", 15);
                                f.AddComponentParameter(93, "InputMode", InputMode.numeric);
                                f.AddComponentParameter(94, "Class", "nx-digits");
                                // Immediate raises ValueChanged on every keystroke instead of on
                                // blur, so the DV next to it updates while typing.
                                f.AddComponentParameter(95, "Immediate", true);
                                f.CloseComponent();
                            }));
                            fields.CloseComponent();

                            fields.OpenComponent<MudItem>(97);
                            fields.AddComponentParameter(98, "xs", 4);
                            fields.AddComponentParameter(99, "sm", 2);
                            fields.AddComponentParameter(100, "ChildContent", (RenderFragment)(f =>
                            {
                                f.OpenComponent<MudTextField<string>>(101);
                                f.AddComponentParameter(102, "Variant", Variant.Outlined);
                                f.AddComponentParameter(103, "Margin", Margin.Dense);
                                // The DV is read-only and has no ValueChanged. It is recomputed
                                // from CheckDigit on each render and is never stored in the model.
                                f.AddComponentParameter(104, "Value", CheckDigit);
                                f.AddComponentParameter(105, "Label", "DV");
                                f.AddComponentParameter(106, "ReadOnly", true);
                                f.CloseComponent();
                            }));
                            fields.CloseComponent();
                        }
                        else
                        {
                            // Outside Colombia the tax id is one half-width free-text field
                            // labeled with the country's own term.
                            fields.OpenComponent<MudItem>(107);
                            fields.AddComponentParameter(108, "xs", 12);
                            fields.AddComponentParameter(109, "sm", 6);
                            fields.AddComponentParameter(110, "ChildContent", (RenderFragment)(f =>
                            {
                                f.OpenComponent<MudTextField<string>>(111);
                                f.AddComponentParameter(112, "Variant", Variant.Outlined);
                                f.AddComponentParameter(113, "Margin", Margin.Dense);
                                f.AddComponentParameter(114, "Label", TaxIdTerm);
                                f.AddComponentParameter(115, "Required", true);
                                f.AddComponentParameter(116, "RequiredError", "Obligatorio");
                                f.AddComponentParameter(117, "MaxLength", 20);
                                f.AddComponentParameter(118, "Placeholder", "J-12345678-9");
                                f.AddComponentParameter(119, "Value", _m!.TaxId);
                                // Stored exactly as typed, hyphens included, since NitDigits is
                                // not applied here.
                                f.AddComponentParameter(120, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.TaxId = v));
                                f.CloseComponent();
                            }));
                            fields.CloseComponent();
                        }

                        fields.OpenComponent<MudItem>(121);
                        fields.AddComponentParameter(122, "xs", 12);
                        fields.AddComponentParameter(123, "sm", 6);
                        fields.AddComponentParameter(124, "ChildContent", (RenderFragment)(f =>
                        {
                            // A two-option select bound straight to IsCompany.
                            f.OpenComponent<MudSelect<bool>>(125);
                            f.AddComponentParameter(126, "Variant", Variant.Outlined);
                            f.AddComponentParameter(127, "Margin", Margin.Dense);
                            f.AddComponentParameter(128, "Label", "Tipo de persona");
                            f.AddComponentParameter(129, "Value", _m!.IsCompany);
                            f.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _m!.IsCompany = v));
                            f.AddComponentParameter(131, "ChildContent", (RenderFragment)(options =>
                            {
                                options.OpenComponent<MudSelectItem<bool>>(132);
                                options.AddComponentParameter(133, "Value", true);
                                options.AddComponentParameter(134, "ChildContent", (RenderFragment)(t => t.AddContent(135, "Persona jurídica")));
                                options.CloseComponent();

                                options.OpenComponent<MudSelectItem<bool>>(137);
                                options.AddComponentParameter(138, "Value", false);
                                options.AddComponentParameter(139, "ChildContent", (RenderFragment)(t => t.AddContent(140, "Persona natural")));
                                options.CloseComponent();
                            }));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(142);
                        fields.AddComponentParameter(143, "xs", 12);
                        fields.AddComponentParameter(144, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudSelect<string>>(145);
                            f.AddComponentParameter(146, "Variant", Variant.Outlined);
                            f.AddComponentParameter(147, "Margin", Margin.Dense);
                            // The label switches with IsColombia, but the stored field is
                            // VatRegime either way.
                            f.AddComponentParameter(148, "Label", IsColombia ? "Régimen de IVA" : "Tipo de contribuyente");
                            f.AddComponentParameter(149, "title", "Se imprime en el tiquete y define el impuesto sugerido de los productos");
                            f.AddComponentParameter(150, "Value", _m!.VatRegime);
                            f.AddComponentParameter(151, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.VatRegime = v));
                            f.AddComponentParameter(152, "ChildContent", (RenderFragment)(options =>
                            {
                                // C# gives each foreach iteration its own r, so each option's
                                // content fragment, which runs later, prints its own name.
                                foreach (var r in Regimes)
                                {
                                    options.OpenComponent<MudSelectItem<string>>(153);
                                    options.AddComponentParameter(154, "Value", r.Code);
                                    options.AddComponentParameter(155, "ChildContent", (RenderFragment)(t => t.AddContent(156, r.Name)));
                                    options.CloseComponent();
                                }
                            }));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        // The responsibility chips exist only for Colombia. Elsewhere the list
                        // keeps whatever was loaded and is sent back joined on save.
                        if (IsColombia)
                        {
                            fields.OpenComponent<MudItem>(157);
                            fields.AddComponentParameter(158, "xs", 12);
                            fields.AddComponentParameter(159, "ChildContent", (RenderFragment)(f =>
                            {
                                f.OpenComponent<MudText>(160);
                                f.AddComponentParameter(161, "Typo", Typo.caption);
                                f.AddComponentParameter(162, "Class", "nx-text-muted");
                                f.AddComponentParameter(163, "ChildContent", (RenderFragment)(t => t.AddContent(164, "Responsabilidades fiscales (casilla 53 del RUT)")));
                                f.CloseComponent();

                                f.OpenComponent<MudChipSet<string>>(166);
                                f.AddComponentParameter(167, "SelectionMode", SelectionMode.MultiSelection);
                                // The selection shown is always the model's list. Every change
                                // goes through ResponsibilitiesChanged, which may replace it, and
                                // the next render reflects the adjusted list.
                                f.AddComponentParameter(168, "SelectedValues", _m!.Responsibilities);
                                f.AddComponentParameter(169, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, ResponsibilitiesChanged));
                                f.AddComponentParameter(170, "CheckMark", true);
                                f.AddComponentParameter(171, "Color", Color.Primary);
                                f.AddComponentParameter(172, "Variant", Variant.Outlined);
                                f.AddComponentParameter(173, "ChildContent", (RenderFragment)(chips =>
                                {
                                    // The catalog is deconstructed into code and name. The chip
                                    // value is the code alone, and the text shows both.
                                    foreach (var (code, name) in TaxCatalog.Responsibilities)
                                    {
                                        chips.OpenComponent<MudChip<string>>(174);
                                        chips.AddComponentParameter(175, "Value", code);
                                        chips.AddComponentParameter(176, "Text", code + " " + name);
                                        chips.CloseComponent();
                                    }
                                }));
                                f.CloseComponent();
                            }));
                            fields.CloseComponent();
                        }

                        fields.OpenComponent<MudItem>(177);
                        fields.AddComponentParameter(178, "xs", 12);
                        fields.AddComponentParameter(179, "ChildContent", (RenderFragment)(f =>
                        {
                            // Two lines, up to 200 characters, bound to TaxNote.
                            f.OpenComponent<MudTextField<string>>(180);
                            f.AddComponentParameter(181, "Variant", Variant.Outlined);
                            f.AddComponentParameter(182, "Margin", Margin.Dense);
                            f.AddComponentParameter(183, "Label", "Leyendas tributarias");
                            f.AddComponentParameter(184, "Lines", 2);
                            f.AddComponentParameter(185, "MaxLength", 200);
                            f.AddComponentParameter(186, "HelperText", "Salen en el tiquete y en la factura");
                            f.AddComponentParameter(187, "Value", _m!.TaxNote);
                            f.AddComponentParameter(188, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.TaxNote = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            sheet.CloseComponent();

            // Ubicación y contacto.
            sheet.OpenComponent<MudItem>(190);
            sheet.AddComponentParameter(191, "xs", 12);
            sheet.AddComponentParameter(192, "md", 6);
            sheet.AddComponentParameter(193, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(194);
                item.AddComponentParameter(195, "Elevation", 0);
                item.AddComponentParameter(196, "Class", "nx-card pa-5");
                item.AddComponentParameter(197, "Style", "height:100%");
                item.AddComponentParameter(198, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(199);
                    card.AddComponentParameter(200, "Typo", Typo.h6);
                    card.AddComponentParameter(201, "ChildContent", (RenderFragment)(t => t.AddContent(202, "Ubicación y contacto")));
                    card.CloseComponent();

                    card.OpenComponent<MudText>(204);
                    card.AddComponentParameter(205, "Typo", Typo.body2);
                    card.AddComponentParameter(206, "Class", "nx-text-muted mb-2");
                    card.AddComponentParameter(207, "ChildContent", (RenderFragment)(t => t.AddContent(208, "La ciudad del tiquete es el municipio elegido.")));
                    card.CloseComponent();

                    card.OpenComponent<MudGrid>(210);
                    card.AddComponentParameter(211, "Spacing", 2);
                    card.AddComponentParameter(212, "ChildContent", (RenderFragment)(fields =>
                    {
                        // The department select is shown for every country, with options from
                        // Divisions1 and a country-specific label.
                        fields.OpenComponent<MudItem>(213);
                        fields.AddComponentParameter(214, "xs", 12);
                        fields.AddComponentParameter(215, "sm", 6);
                        fields.AddComponentParameter(216, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudSelect<string>>(217);
                            f.AddComponentParameter(218, "Variant", Variant.Outlined);
                            f.AddComponentParameter(219, "Margin", Margin.Dense);
                            f.AddComponentParameter(220, "Value", _m!.DepartmentCode);
                            f.AddComponentParameter(221, "ValueChanged", EventCallback.Factory.Create<string>(this, DepartmentChanged));
                            f.AddComponentParameter(222, "Label", Division1Term);
                            f.AddComponentParameter(223, "Required", true);
                            f.AddComponentParameter(224, "RequiredError", "Obligatorio");
                            // Clearing the select sends null into DepartmentChanged, which in
                            // Colombia also clears the town.
                            f.AddComponentParameter(225, "Clearable", true);
                            f.AddComponentParameter(226, "AnchorOrigin", Origin.BottomCenter);
                            f.AddComponentParameter(227, "ChildContent", (RenderFragment)(options =>
                            {
                                foreach (var d in Divisions1)
                                {
                                    options.OpenComponent<MudSelectItem<string>>(228);
                                    options.AddComponentParameter(229, "Value", d.Code);
                                    options.AddComponentParameter(230, "ChildContent", (RenderFragment)(t => t.AddContent(231, d.Name)));
                                    options.CloseComponent();
                                }
                            }));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(233);
                        fields.AddComponentParameter(234, "xs", 12);
                        fields.AddComponentParameter(235, "sm", 6);
                        fields.AddComponentParameter(236, "ChildContent", (RenderFragment)(f =>
                        {
                            // For Colombia the second division is a select filled from the
                            // department's towns. Other countries get a free-text city.
                            if (IsColombia)
                            {
                                f.OpenComponent<MudSelect<string>>(237);
                                f.AddComponentParameter(238, "Variant", Variant.Outlined);
                                f.AddComponentParameter(239, "Margin", Margin.Dense);
                                f.AddComponentParameter(240, "Label", "Municipio");
                                f.AddComponentParameter(241, "Required", true);
                                f.AddComponentParameter(242, "RequiredError", "Obligatorio");
                                // Disabled until a department is chosen, since the option list
                                // depends on it.
                                f.AddComponentParameter(243, "Disabled", _m!.DepartmentCode is null);
                                f.AddComponentParameter(244, "Clearable", true);
                                f.AddComponentParameter(245, "AnchorOrigin", Origin.BottomCenter);
                                f.AddComponentParameter(246, "Value", _m!.TownCode);
                                f.AddComponentParameter(247, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.TownCode = v));
                                f.AddComponentParameter(248, "ChildContent", (RenderFragment)(options =>
                                {
                                    // Options are rebuilt on each render from the current
                                    // DepartmentCode, so they change as soon as DepartmentChanged
                                    // stores a new code.
                                    foreach (var town in DaneCatalog.TownsOf(_m!.DepartmentCode))
                                    {
                                        options.OpenComponent<MudSelectItem<string>>(249);
                                        options.AddComponentParameter(250, "Value", town.Code);
                                        options.AddComponentParameter(251, "ChildContent", (RenderFragment)(t => t.AddContent(252, town.Name)));
                                        options.CloseComponent();
                                    }
                                }));
                                f.CloseComponent();
                                // This return leaves only this RenderFragment lambda. The
                                // free-text field below is skipped, and the enclosing item still
                                // closes normally.
                                return;
                            }

                            // The free-text city for other countries. SaveAsync sends this value
                            // only when IsColombia is false.
                            f.OpenComponent<MudTextField<string>>(253);
                            f.AddComponentParameter(254, "Variant", Variant.Outlined);
                            f.AddComponentParameter(255, "Margin", Margin.Dense);
                            f.AddComponentParameter(256, "Label", Division2Term);
                            f.AddComponentParameter(257, "Required", true);
                            f.AddComponentParameter(258, "RequiredError", "Obligatorio");
                            f.AddComponentParameter(259, "MaxLength", 80);
                            f.AddComponentParameter(260, "Value", _m!.City);
                            f.AddComponentParameter(261, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.City = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(263);
                        fields.AddComponentParameter(264, "xs", 12);
                        fields.AddComponentParameter(265, "sm", 8);
                        fields.AddComponentParameter(266, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudTextField<string>>(267);
                            f.AddComponentParameter(268, "Variant", Variant.Outlined);
                            f.AddComponentParameter(269, "Margin", Margin.Dense);
                            f.AddComponentParameter(270, "Label", "Dirección");
                            f.AddComponentParameter(271, "Required", true);
                            f.AddComponentParameter(272, "RequiredError", "Obligatorio");
                            f.AddComponentParameter(273, "MaxLength", 200);
                            f.AddComponentParameter(274, "Value", _m!.Address);
                            f.AddComponentParameter(275, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.Address = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(277);
                        fields.AddComponentParameter(278, "xs", 12);
                        fields.AddComponentParameter(279, "sm", 4);
                        fields.AddComponentParameter(280, "ChildContent", (RenderFragment)(f =>
                        {
                            // The postal code field gets MinLength 6 and MaxLength 10, and its
                            // value is bound to PostalCode.
                            f.OpenComponent<DigitsField>(281);
                            f.AddComponentParameter(282, "Label", "Código postal");
                            f.AddComponentParameter(283, "MaxLength", 10);
                            f.AddComponentParameter(284, "MinLength", 6);
                            f.AddComponentParameter(285, "Value", _m!.PostalCode);
                            f.AddComponentParameter(286, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.PostalCode = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(288);
                        fields.AddComponentParameter(289, "xs", 12);
                        fields.AddComponentParameter(290, "sm", 6);
                        fields.AddComponentParameter(291, "ChildContent", (RenderFragment)(f =>
                        {
                            // The phone length rule is enforced in SaveAsync, not by this field's
                            // parameters.
                            f.OpenComponent<PhoneField>(292);
                            f.AddComponentParameter(293, "Variant", Variant.Outlined);
                            f.AddComponentParameter(294, "Margin", Margin.Dense);
                            f.AddComponentParameter(295, "Label", "Teléfono");
                            f.AddComponentParameter(296, "Value", _m!.Phone);
                            f.AddComponentParameter(297, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.Phone = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(299);
                        fields.AddComponentParameter(300, "xs", 12);
                        fields.AddComponentParameter(301, "sm", 6);
                        fields.AddComponentParameter(302, "ChildContent", (RenderFragment)(f =>
                        {
                            // Marked required here, while SaveAsync separately asks
                            // ContactInput.EmailProblem before saving.
                            f.OpenComponent<EmailField>(303);
                            f.AddComponentParameter(304, "Variant", Variant.Outlined);
                            f.AddComponentParameter(305, "Margin", Margin.Dense);
                            // With electronic invoicing the label says this address is the invoice
                            // sender. The stored field is the same either way.
                            f.AddComponentParameter(306, "Label", EInvoicing ? "Correo (remitente de la factura)" : "Correo");
                            f.AddComponentParameter(307, "Required", true);
                            f.AddComponentParameter(308, "RequiredError", "Obligatorio");
                            f.AddComponentParameter(309, "MaxLength", 120);
                            f.AddComponentParameter(310, "Value", _m!.Email);
                            f.AddComponentParameter(311, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.Email = v));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();

                        fields.OpenComponent<MudItem>(313);
                        fields.AddComponentParameter(314, "xs", 12);
                        fields.AddComponentParameter(315, "ChildContent", (RenderFragment)(f =>
                        {
                            f.OpenComponent<MudSelect<string>>(316);
                            f.AddComponentParameter(317, "Variant", Variant.Outlined);
                            f.AddComponentParameter(318, "Margin", Margin.Dense);
                            f.AddComponentParameter(319, "Label", "Zona horaria");
                            f.AddComponentParameter(320, "title", "Define el día de los reportes y la hora de los documentos");
                            f.AddComponentParameter(321, "AnchorOrigin", Origin.BottomCenter);
                            f.AddComponentParameter(322, "Value", _m!.TimeZoneId);
                            f.AddComponentParameter(323, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m!.TimeZoneId = v));
                            f.AddComponentParameter(324, "ChildContent", (RenderFragment)(options =>
                            {
                                // The options come from TimeZones.With, given the current
                                // TimeZoneId. Each option is a tuple deconstructed into the stored
                                // id and the shown label.
                                foreach (var (id, label) in TimeZones.With(_m!.TimeZoneId))
                                {
                                    options.OpenComponent<MudSelectItem<string>>(325);
                                    options.AddComponentParameter(326, "Value", id);
                                    options.AddComponentParameter(327, "ChildContent", (RenderFragment)(t => t.AddContent(328, label)));
                                    options.CloseComponent();
                                }
                            }));
                            f.CloseComponent();
                        }));
                        fields.CloseComponent();
                    }));
                    card.CloseComponent();

                    // The footnote about required fields appears only with the
                    // electronic-invoicing module.
                    if (EInvoicing)
                    {
                        card.OpenComponent<MudText>(329);
                        card.AddComponentParameter(330, "Typo", Typo.caption);
                        card.AddComponentParameter(331, "Class", "nx-text-muted d-block mt-3");
                        card.AddComponentParameter(332, "ChildContent", (RenderFragment)(t => t.AddContent(333, "* Obligatorios para la factura electrónica.")));
                        card.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            sheet.CloseComponent();

            // Logo.
            sheet.OpenComponent<MudItem>(335);
            sheet.AddComponentParameter(336, "xs", 12);
            sheet.AddComponentParameter(337, "md", 6);
            sheet.AddComponentParameter(338, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(339);
                item.AddComponentParameter(340, "Elevation", 0);
                item.AddComponentParameter(341, "Class", "nx-card pa-5");
                item.AddComponentParameter(342, "Style", "height:100%");
                item.AddComponentParameter(343, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(344);
                    card.AddComponentParameter(345, "Typo", Typo.h6);
                    card.AddComponentParameter(346, "ChildContent", (RenderFragment)(t => t.AddContent(347, "Logo")));
                    card.CloseComponent();

                    card.OpenComponent<MudText>(349);
                    card.AddComponentParameter(350, "Typo", Typo.body2);
                    card.AddComponentParameter(351, "Class", "nx-text-muted mb-3");
                    card.AddComponentParameter(352, "ChildContent", (RenderFragment)(t => t.AddContent(353, "Sale en el tiquete, la factura y los reportes en PDF.")));
                    card.CloseComponent();

                    // An outer flex row holds a fixed 180×100 preview box and a column of buttons
                    // that wraps under it on narrow screens.
                    card.OpenElement(355, "div");
                    card.AddAttribute(356, "class", "d-flex align-center gap-4 flex-wrap");

                    card.OpenElement(357, "div");
                    card.AddAttribute(358, "class", "d-flex align-center justify-center");
                    card.AddAttribute(359, "style", "width:180px;height:100px;border:1px dashed var(--mud-palette-lines-default);border-radius:8px;background:#fff");
                    // Preview priority: a pending pick's data URL first, then the stored logo
                    // unless removal is pending, then a placeholder icon. It uses the same
                    // conditions as HasLogo.
                    if (_logoPreview is not null)
                    {
                        card.OpenElement(360, "img");
                        card.AddAttribute(361, "src", _logoPreview);
                        card.AddAttribute(362, "alt", "Logo del negocio");
                        card.AddAttribute(363, "style", "max-width:170px;max-height:90px");
                        card.CloseElement();
                    }
                    else if (!_removeLogo && _logoVersion is not null)
                    {
                        // The stored logo is loaded from the URL that BusinessLogoUrl builds from
                        // _logoVersion, so a new version after an upload yields a new src.
                        card.OpenElement(364, "img");
                        card.AddAttribute(365, "src", Settings.BusinessLogoUrl(_logoVersion));
                        card.AddAttribute(366, "alt", "Logo del negocio");
                        card.AddAttribute(367, "style", "max-width:170px;max-height:90px");
                        card.CloseElement();
                    }
                    else
                    {
                        // Placeholder icon shown when there is no pending or visible stored logo.
                        card.OpenComponent<MudIcon>(368);
                        card.AddComponentParameter(369, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.9 13.98l2.1 2.53 3.1-3.99c.2-.26.6-.26.8.01l3.51 4.68c.25.33.01.8-.4.8H6.02c-.42 0-.65-.48-.39-.81L8.12 14c.19-.26.57-.27.78-.02z\"/>");
                        card.AddComponentParameter(370, "Size", Size.Large);
                        card.AddComponentParameter(371, "Class", "nx-text-muted");
                        card.CloseComponent();
                    }
                    card.CloseElement();

                    card.OpenElement(373, "div");
                    card.AddAttribute(374, "class", "d-flex flex-column gap-2");

                    // The upload component hands the chosen file to PickLogoAsync, which checks
                    // extension and size again.
                    card.OpenComponent<MudFileUpload<IBrowserFile>>(375);
                    // This filter only limits what the browser's picker offers. PickLogoAsync
                    // still checks the extension itself.
                    card.AddComponentParameter(376, "Accept", ".png,.jpg,.jpeg,image/png,image/jpeg");
                    card.AddComponentParameter(377, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, PickLogoAsync));
                    card.AddComponentParameter(378, "MaxFileSize", (long?)LogoMaxBytes);
                    // CustomContent receives the upload component itself, so the button inside can
                    // open its file picker.
                    card.AddComponentParameter(379, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(upload => picker =>
                    {
                        picker.OpenComponent<MudButton>(380);
                        picker.AddComponentParameter(381, "Size", Size.Small);
                        picker.AddComponentParameter(382, "Variant", Variant.Outlined);
                        picker.AddComponentParameter(383, "Color", Color.Primary);
                        picker.AddComponentParameter(384, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.9 13.98l2.1 2.53 3.1-3.99c.2-.26.6-.26.8.01l3.51 4.68c.25.33.01.8-.4.8H6.02c-.42 0-.65-.48-.39-.81L8.12 14c.19-.26.57-.27.78-.02z\"/>");
                        // The button opens the picker through the component passed in as upload,
                        // not through a file input of its own.
                        picker.AddComponentParameter(385, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, upload.OpenFilePickerAsync));
                        picker.AddComponentParameter(386, "Disabled", _busy);
                        // The label switches between change and upload according to HasLogo, so
                        // after RemoveLogo it offers an upload again.
                        picker.AddComponentParameter(387, "ChildContent", (RenderFragment)(t => t.AddContent(388, HasLogo ? "Cambiar logo" : "Subir logo")));
                        picker.CloseComponent();
                    }));
                    card.CloseComponent();

                    // The remove button appears only while HasLogo is true, and like the picker it
                    // is disabled while busy.
                    if (HasLogo)
                    {
                        card.OpenComponent<MudButton>(389);
                        card.AddComponentParameter(390, "Size", Size.Small);
                        card.AddComponentParameter(391, "Variant", Variant.Text);
                        card.AddComponentParameter(392, "Color", Color.Error);
                        card.AddComponentParameter(393, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>");
                        card.AddComponentParameter(394, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogo));
                        card.AddComponentParameter(395, "Disabled", _busy);
                        card.AddComponentParameter(396, "ChildContent", (RenderFragment)(t => t.AddContent(397, "Quitar logo")));
                        card.CloseComponent();
                    }
                    card.CloseElement();

                    card.CloseElement();
                }));
                item.CloseComponent();
            }));
            sheet.CloseComponent();

            sheet.OpenComponent<MudItem>(399);
            sheet.AddComponentParameter(400, "xs", 12);
            sheet.AddComponentParameter(401, "md", 6);
            sheet.AddComponentParameter(402, "ChildContent", (RenderFragment)(item =>
            {
                // DemoDataCard fills the fourth grid cell and gets no parameters from this page.
                item.OpenComponent<DemoDataCard>(403);
                item.CloseComponent();
            }));
            sheet.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
