/*
 * Runs the point-of-sale customer modal. It shows a search list for picking a customer and a form
 * for registering a new customer or editing an existing one. Picking goes through the shared
 * PosState, which also closes the modal. The form holds working copies of the fields plus a
 * snapshot taken at load, which tells whether there is anything to save. Credit terms are loaded
 * separately and sent in a second call after the customer itself is saved. Document numbers are
 * normalized and looked up to flag duplicates or prefill data. The render tree is built by hand
 * and switches between search and form on _creating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>
/// Selección de cliente desde una ventana modal, con registro y edición inline.
/// </summary>
public class CustomerPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Every service is supplied by dependency injection. PosState is the state shared with the
    /// rest of the POS screen: it carries requests into this panel and receives the picked
    /// customer.
    /// </summary>
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private ITaxSettingsClient TaxSettings { get; set; } = default!;
    [Inject] private ICustomerClient Customers { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>
    /// Text of the search box. StartCreate also reuses it as the seed for a new customer's document
    /// or name.
    /// </summary>
    private string _search = string.Empty;
    private IReadOnlyList<CustomerDto> _results = Array.Empty<CustomerDto>();
    /// <summary>
    /// Highlighted row in the search list. A value of -1 means nothing is highlighted. A value
    /// equal to _results.Count means the «Registrar cliente nuevo» row.
    /// </summary>
    private int _index;
    private bool _loading;
    /// <summary>
    /// When true, the form (new or edit) is shown instead of the search list. RenderBody and
    /// RenderFooter both switch on this flag.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// True while SaveAsync runs. It disables the save button so a double click cannot send two
    /// saves.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message shown by ErrorNotice under the body. Most steps clear it before acting.
    /// </summary>
    private string? _error;

    private CustomerDocType _docType = CustomerDocType.CedulaCiudadania;
    private string _doc = string.Empty, _name = string.Empty, _email = string.Empty, _phone = string.Empty;
    private TaxProfileModel _tax = new();
    /// <summary>
    /// Until GetPartySettingsAsync answers, all three requirements are false, so no field is marked
    /// as required.
    /// </summary>
    private PartySettingsDto _settings = new(false, false, false);
    /// <summary>
    /// _showFiscal opens the location and tax section even when the settings do not require it.
    /// </summary>
    private bool _consent, _showFiscal;
    private string? _address;

    // El Id existe solo al editar. Ausente al crear.
    private CustomerDto? _editing;
    /// <summary>
    /// Snapshot of Build() taken when an existing customer is loaded. It stays null while creating,
    /// which makes Dirty true.
    /// </summary>
    private SaveCustomerRequest? _loaded;

    // Duplicados e identificaciones consultadas.
    private CustomerDto? _existing;
    private string? _notice;
    private bool _looking;
    // Clave (tipo + número) ya resuelta. Evita una consulta por cada tecla o re-foco.
    private string _checkedKey = string.Empty;

    // Crédito del cliente.
    private string _credit = string.Empty;
    /// <summary>
    /// _originalCredit and _originalUnlimited hold the values loaded from the account, and
    /// CreditChanged compares against them. _balance is used only to display the amount owed.
    /// </summary>
    private decimal _originalCredit, _balance;
    private bool _unlimited, _originalUnlimited;
    /// <summary>
    /// Price list read from the account. It is sent back unchanged in SetCreditTermsRequest so that
    /// saving credit terms does not alter it.
    /// </summary>
    private Guid? _priceList;
    // Las cuentas solo se cargan con permiso de crédito; sin esto no se debe guardar.
    private bool _creditKnown = true;

    /// <summary>
    /// Inline SVG path markup that MudIcon renders inside each result's edit button.
    /// </summary>
    private const string EditIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

    // =========================================================================
    //  Tipos de documento que soporta el país activo
    // =========================================================================

    /// <summary>Tipos aceptados por el país del punto.</summary>
    internal static IEnumerable<(CustomerDocType Type, string Label)> DocTypes
    {
        // Uses the document types configured for the active country format. If that list is null
        // or empty, it falls back to the fixed Colombian list below.
        get
        {
            var tipos = CountryFormat.Current.PartyDocuments;
            return tipos is { Count: > 0 }
                ? tipos.Select(o => (o.Type, o.Label))
                : ColombianDocTypes;
        }
    }

    private static readonly (CustomerDocType Type, string Label)[] ColombianDocTypes =
    {
        (CustomerDocType.CedulaCiudadania, "Cédula de ciudadanía"),
        (CustomerDocType.Nit, "NIT"),
        (CustomerDocType.CedulaExtranjeria, "Cédula de extranjería"),
        (CustomerDocType.Pasaporte, "Pasaporte"),
        (CustomerDocType.TarjetaIdentidad, "Tarjeta de identidad"),
        (CustomerDocType.Ppt, "PPT"),
        (CustomerDocType.Pep, "PEP"),
        (CustomerDocType.DocumentoExtranjero, "Documento extranjero"),
        (CustomerDocType.NitOtroPais, "NIT de otro país"),
    };

    /// <summary>
    /// A new customer (no snapshot) always counts as dirty. An edited one is dirty when the current
    /// Build() result differs from the snapshot. Credit is not part of Build, so credit edits do
    /// not count here.
    /// </summary>
    private bool Dirty => _loaded is null || Build() != _loaded;

    // ¿El usuario puede ver o cambiar los términos comerciales del cliente?
    private bool CanSetCredit => _creditKnown
        && Session.Has("sales.credit");

    /// <summary>
    /// Dots are stripped before parsing so that grouped text parses as a whole number. For example,
    /// "1.500.000" becomes "1500000". Text that does not parse counts as 0, so an empty field means
    /// no credit limit.
    /// </summary>
    private decimal Credit => PosState.TryParseNumber(_credit.Replace(".", ""), out var v) ? v : 0m;

    /// <summary>Hay un cambio de crédito pendiente de guardar.</summary>
    private bool CreditChanged => CanSetCredit
        && (Credit != _originalCredit || _unlimited != _originalUnlimited);

    /// <summary>
    /// Registers the F7 shortcut on the shared state so the hosting screen can route key presses
    /// here. InvokeAsync runs the pick on the component's dispatcher, because the key may arrive
    /// from outside Blazor's event flow. Dispose removes the handler again.
    /// </summary>
    protected override void OnInitialized()
    {
        State.PanelKeyHandler = key => InvokeAsync(() =>
            key == "F7" ? FinalConsumerAsync() : Task.CompletedTask);
    }

    /// <summary>
    /// Setup runs only after the first render, once the input elements exist in the DOM for
    /// FocusAsync. A pending edit request wins over a new-customer hint, and a plain search runs
    /// only when neither is present.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Las exigencias del punto (correo, datos fiscales) se consultan al abrir.
        try { _settings = await TaxSettings.GetPartySettingsAsync(); }
        catch (ApiException) { /* se mantiene lo último conocido */ }

        // Both handoff requests are cleared as soon as they are read. This way a later opening of
        // the panel does not replay them.
        var edit = State.EditCustomerRequest;
        if (edit is not null)
        {
            State.EditCustomerRequest = null;
            await LoadAsync(edit);
            return;
        }

        // Vino desde «Nuevo cliente» con el documento o el nombre ya escritos.
        var hint = State.NewCustomerHint;
        if (hint is not null)
        {
            State.NewCustomerHint = null;
            _search = hint.Trim();
            await StartCreate();
            return;
        }

        // OnAfterRenderAsync does not trigger a re-render by itself. StateHasChanged is needed so
        // the search results fetched here appear.
        await Js.FocusAsync("#pos-customer");
        await SearchAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Prefers the country's short label for the type. The built-in abbreviations are used only
    /// when ContactInput.CountryShort returns null, and any unlisted type shows "Doc.".
    /// </summary>
    private static string DocLabel(CustomerDocType t) =>
        ContactInput.CountryShort(t) ?? t switch
        {
            CustomerDocType.Nit => "NIT",
            CustomerDocType.CedulaCiudadania => "CC",
            CustomerDocType.CedulaExtranjeria => "CE",
            CustomerDocType.Pasaporte => "PA",
            CustomerDocType.TarjetaIdentidad => "TI",
            CustomerDocType.Ppt => "PPT",
            CustomerDocType.Pep => "PEP",
            CustomerDocType.NitOtroPais => "NIT otro país",
            _ => "Doc.",
        };

    /// <summary>
    /// Asks for at most 8 customers from offset 0. The highlight moves to the first result, or to
    /// -1 when the list is empty. A failure keeps the previous results and shows the error message.
    /// </summary>
    private async Task SearchAsync()
    {
        _loading = true;
        try
        {
            var page = await Customers.GetCustomersAsync(_search, 0, 8);
            _results = page.Items;
            _index = _results.Count > 0 ? 0 : -1;
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Keyboard navigation of the search list. With 3 results and the text "ana", newRow is 3.
    /// ArrowDown from row 2 reaches row 3, the «Registrar» row, and Enter there starts creation.
    /// With empty text, newRow is 2, so ArrowDown stops at the last result.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // La última fila es «Registrar cliente nuevo», cuando la búsqueda tiene texto.
        var newRow = _search.Trim().Length > 0 ? _results.Count : _results.Count - 1;

        if (e.Key == "ArrowDown") { _index = Math.Min(newRow, _index + 1); return; }
        if (e.Key == "ArrowUp") { _index = Math.Max(0, _index - 1); return; }
        // Enter on a real result picks it. The bounds check keeps a -1 or new-row index from
        // reaching the indexer.
        if (e.Key == "Enter" && _index >= 0 && _index < _results.Count)
        {
            await PickAsync(_results[_index]);
            return;
        }
        // This branch is taken only when the highlight is on the «Registrar» row and that row is
        // actually shown, which requires non-blank search text.
        if (e.Key == "Enter" && _index == _results.Count && newRow == _results.Count)
            await StartCreate();
    }

    /// <summary>
    /// The modal closes only when PickCustomerAsync reports success. Otherwise it stays open so the
    /// cashier can pick again.
    /// </summary>
    private async Task PickAsync(CustomerDto c)
    {
        _error = null;
        if (await State.PickCustomerAsync(c.Id))
            State.Close();
    }

    /// <summary>
    /// Selecciona al Consumidor final para cobrar sin identificar al cliente.
    /// </summary>
    private Task FinalConsumerAsync()
    {
        // With no loaded context, there is no final-consumer id to use, so the F7 key and the
        // button do nothing.
        var context = State.Context;
        return context is null ? Task.CompletedTask : PickByIdAsync(context.FinalConsumerId);
    }

    private async Task PickByIdAsync(Guid id)
    {
        if (await State.PickCustomerAsync(id))
            State.Close();
    }

    /// <summary>
    /// Brings every form field, lookup marker and credit value back to the new-customer defaults.
    /// StartCreate, BackToSearch and LoadAsync all call it first, so nothing left over from a
    /// previous customer leaks into the next one.
    /// </summary>
    private void ResetForm()
    {
        _editing = null;
        _loaded = null;
        _existing = null;
        _notice = null;
        _checkedKey = string.Empty;
        _error = null;
        _docType = CustomerDocType.CedulaCiudadania;
        _doc = _name = _email = _phone = string.Empty;
        _address = null;
        _consent = false;
        _showFiscal = false;
        _tax = new TaxProfileModel();
        _credit = string.Empty;
        _originalCredit = _balance = 0m;
        _unlimited = _originalUnlimited = false;
        _priceList = null;
        // Un cliente nuevo no tiene cuenta todavía, así que nada está pendiente de cargar.
        _creditKnown = true;
    }

    /// <summary>
    /// Crea un cliente nuevo. El texto que motivó «Registrar» se toma como
    /// documento si es puro dígito; si no, como razón social.
    /// </summary>
    private async Task StartCreate()
    {
        // Text made only of digits becomes the document, and anything else becomes the name. For
        // example, "80012345" fills the document and "Ana Ruiz" fills the name. Empty text counts
        // as all digits, so both fields stay empty.
        ResetForm();
        _creating = true;
        _doc = _search.All(char.IsDigit) ? _search : string.Empty;
        _name = _search.All(char.IsDigit) ? string.Empty : _search;
        // StateHasChanged plus Task.Yield lets the form render first. Without them, the
        // #pos-new-doc element would not yet exist when FocusAsync looks for it.
        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#pos-new-doc");

        // «Registrar» se pulsa desde la búsqueda: si vino un documento, se
        // resuelve enseguida para no obligar al cajero a pulsar Consultar.
        if (_doc.Length > 0)
            await CheckDocumentAsync();
    }

    /// <summary>
    /// Clears the form and returns to the list. The search text and results are kept, so the
    /// previous search is still shown.
    /// </summary>
    private void BackToSearch()
    {
        ResetForm();
        _creating = false;
    }

    /// <summary>Edita el resultado marcado por el botón interno o por su nombre.</summary>
    private Task EditAsync(CustomerDto c) => LoadAsync(c);

    /// <summary>
    /// Carga en el formulario los datos de un cliente existente. La snapshot
    /// inicial permite saber si hay cambios que guardar.
    /// </summary>
    private async Task LoadAsync(CustomerDto c)
    {
        // Opens the form in edit mode. _editing carries the Id that SaveAsync sends, and the
        // lookups use it to tell the customer itself apart from a duplicate.
        ResetForm();
        _creating = true;
        _editing = c;
        _docType = c.DocType;
        _doc = c.DocumentNumber;
        _name = c.Name;
        _email = c.Email ?? string.Empty;
        _phone = c.Phone ?? string.Empty;
        _address = c.Address;
        _consent = c.DataConsent;
        _tax = TaxProfileModel.From(c.Tax);
        _showFiscal = _tax.HasData || !string.IsNullOrEmpty(c.Address);
        // El documento ya viene resuelto desde la búsqueda.
        _checkedKey = Key(c.DocType, c.DocumentNumber);
        // The snapshot is taken after the fields are filled and before the credit account loads,
        // so loading credit never makes the form look dirty.
        _loaded = Build();

        // Credit stays unknown until the account loads. If the user lacks the permission or the
        // call fails, CanSetCredit remains false, the credit fields are hidden, and SaveAsync
        // sends no credit terms.
        _creditKnown = false;
        if (Session.Has("sales.credit"))
        {
            try
            {
                var account = await Commercial.GetCustomerAccountAsync(c.Id);
                _originalCredit = account.CreditLimit;
                _balance = account.Balance;
                _priceList = account.PriceListId;
                // A limit of 0 is shown as an empty field, which Credit reads back as 0. With a
                // culture that groups digits with dots, 1500000 shows as "1.500.000", and Credit
                // strips the dots when reading it back.
                _credit = account.CreditLimit > 0 ? account.CreditLimit.ToString("N0") : string.Empty;
                _unlimited = _originalUnlimited = account.UnlimitedCredit;
                _creditKnown = true;
            }
            catch (ApiException) { /* sin la cuenta no se ofrece cambiar el crédito */ }
        }

        StateHasChanged();
        await Task.Yield();
        await Js.FocusAsync("#pos-new-name");
    }

    /// <summary>
    /// CSS class chosen per document type. It is added to the document input's class list.
    /// </summary>
    private string DocFilter => ContactInput.DocumentFilter(_docType);

    /// <summary>
    /// Texto del documento listo para consultar o comparar. En un NIT colombiano
    /// el dígito de verificación se calcula; usarlo entero volvería muda la consulta DIAN.
    /// </summary>
    private string Normalize(string doc) => ContactInput.ShowsCheckDigit(_docType)
        ? ContactInput.NitBase(doc)
        : ContactInput.CleanDocument(_docType, doc);

    /// <summary>Tipo + número normalizados: identifica de forma única qué se consultó.</summary>
    private string Key(CustomerDocType type, string doc) => $"{(int)type}|{Normalize(doc)}";

    /// <summary>
    /// Resuelve el documento al abandonar su campo: autocompleta lo que el RUT
    /// tenga o avisa si ya existe. Silenciosa: no confirma un documento a medio
    /// escribir. Reconsulta al cambiar el tipo de documento, que tiene otro dígito
    /// de verificación y otra validación.
    /// </summary>
    private async Task CheckDocumentAsync()
    {
        // Skips the call when the number is empty or when this exact type and number were already
        // resolved. The key is stored before the call, so a second blur during the request does
        // not start another lookup.
        var doc = Normalize(_doc);
        var key = Key(_docType, doc);
        if (doc.Length == 0 || key == _checkedKey)
            return;
        _checkedKey = key;
        _existing = null;
        _notice = null;

        // _looking makes the label show «consultando…» and marks the Consultar button busy.
        // StateHasChanged pushes that to the screen before the await.
        _looking = true;
        StateHasChanged();
        try
        {
            var found = await Customers.LookupCustomerAsync(_docType, doc);
            // The key is rebuilt from the current fields after the await. If the type or number
            // changed meanwhile, this response is dropped and a newer check is left to decide.
            if (key != Key(_docType, _doc))
                return;             // El cajero siguió cambiando el número mientras tanto.
            // A match with the customer being edited is not a duplicate. Prefilled data is applied
            // only when creating, and FillFromRut only fills fields that are still empty.
            if (found.Existing is { } dup && dup.Id != _editing?.Id)
                _existing = dup;
            else if (found.Suggested is { } rut && _editing is null)
                FillFromRut(rut);
        }
        catch (ApiException) { /* El cliente del mostrador basta; no se interrumpe la venta */ }
        finally { _looking = false; }

        StateHasChanged();
    }

    /// <summary>
    /// «Consultar»: el cajero pide explícitamente que se busque el documento
    /// escrito, para autollenar sus datos o avisar si ya está registrado.
    /// </summary>
    private async Task ConsultAsync()
    {
        // Unlike the blur check, this ignores _checkedKey, so pressing Consultar always calls the
        // server. It still stores the key so the following blur does not repeat the lookup.
        var doc = Normalize(_doc);

        // A normalized number shorter than 5 characters is rejected with a message and no call is
        // made.
        if (doc.Length < 5)
        {
            _error = "Digite el número de documento para consultarlo.";
            return;
        }
        _checkedKey = Key(_docType, doc);
        _error = null;
        _existing = null;
        _notice = null;

        _looking = true;
        try
        {
            var found = await Customers.LookupCustomerAsync(_docType, doc);
            if (found.Existing is { } dup && dup.Id != _editing?.Id)
            {
                _existing = dup;
            }
            else if (found.Suggested is { } rut)
            {
                // An explicit lookup overwrites the name and any field the response fills, even
                // while editing. Empty values in the response keep what is already there.
                _name = rut.Name;
                if (!string.IsNullOrEmpty(rut.Email)) _email = rut.Email!;
                if (!string.IsNullOrEmpty(rut.Phone)) _phone = rut.Phone!;
                if (!string.IsNullOrEmpty(rut.Address)) _address = rut.Address!;
                // Tax data is replaced only when it brings a department or city code. This avoids
                // swapping in an empty profile.
                if (rut.Tax is { } tax && (tax.DepartmentCode is not null || tax.CityCode is not null))
                    _tax = TaxProfileModel.From(tax);
                // |= only ever opens the fiscal section here and never closes one the user opened.
                _showFiscal |= _tax.HasData || !string.IsNullOrEmpty(_address);
                _notice = "Datos tomados del RUT. Revíselos antes de guardar.";
            }
            else if (found.Existing is not null)
            {
                // Es el mismo cliente que se está editando, que ya está cargado.
                _notice = "Este documento ya está guardado en este cliente.";
            }
            else
            {
                // Un país sin DIAN (NIF, CUIT, RFC…) no tiene nada que autollenar.
                _notice = State.EInvoice is { ModuleEnabled: true }
                    ? "No se encontraron datos de este documento en la DIAN. Digítelos a mano."
                    : "No hay ningún cliente con este documento. Digite sus datos.";
            }
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _looking = false; }

        StateHasChanged();
        // After the result is rendered, focus moves to the name field for review.
        await Task.Yield();
        await Js.FocusAsync("#pos-new-name");
    }

    /// <summary>Rellena los campos vacíos con lo que la DIAN reporta del documento.</summary>
    private void FillFromRut(SaveCustomerRequest rut)
    {
        // Fills only what the cashier has not typed, so a blur never overwrites manual input. The
        // section opens if tax data or an address came in.
        if (string.IsNullOrWhiteSpace(_name)) _name = rut.Name;
        if (string.IsNullOrWhiteSpace(_email)) _email = rut.Email ?? string.Empty;
        if (string.IsNullOrWhiteSpace(_phone)) _phone = rut.Phone ?? string.Empty;
        if (string.IsNullOrWhiteSpace(_address)) _address = rut.Address;
        if (!_tax.HasData && rut.Tax is { } tax) _tax = TaxProfileModel.From(tax);
        _showFiscal |= _tax.HasData || !string.IsNullOrEmpty(_address);
        _notice = "Datos tomados del RUT. Revíselos antes de guardar.";
    }

    /// <summary>Valores actuales del formulario. Base de la comparación de cambios.</summary>
    private SaveCustomerRequest Build()
    {
        // Builds the request exactly as it would be saved. Dirty compares against this same
        // normalized form, so a change in letter case or surrounding spaces alone does not count
        // as a change.
        var tax = _tax.ToDto();
        // Un NIT es siempre jurídica. Se fija al crear, sin tocar los editados.
        if (_editing is null && _docType == CustomerDocType.Nit)
            tax = tax with { PersonType = PersonType.Company };

        // La base del NIT, sin dígito de verificación; ese se calcula al facturar.
        var number = Normalize(_doc);
        // The name and address are trimmed and upper-cased, the email loses every space and is
        // lower-cased, and the phone is only trimmed. An address that ends up empty is sent as
        // null.
        var name = _name.Trim().ToUpperInvariant();
        var email = _email.Replace(" ", "").ToLowerInvariant();
        var phone = _phone.Trim();
        var address = _address?.Trim().ToUpperInvariant();

        return new SaveCustomerRequest(
            _docType, number, name, email, phone, address?.Length > 0 ? address : null,
            _consent, tax);
    }

    private async Task SaveAsync()
    {
        // Checks run in order: document, then email, then phone. Only the first problem found is
        // shown.
        var problem = ContactInput.DocumentProblem(_docType, _doc)
            ?? ContactInput.EmailProblem(_email)
            ?? ContactInput.PhoneProblem(_phone);
        if (problem is not null)
        {
            _error = problem;
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            // The check is inside the try so that the finally block still clears _busy on this
            // early return. For example, "-5" parses to -5 and stops the save here, while
            // unparsable text becomes 0 and passes.
            if (Credit < 0)
            {
                _error = "El cupo de crédito no puede ser negativo.";
                return;
            }

            // Un cliente ya conocido, sin nada que guardar, se reutiliza tal cual.
            var customer = _editing is not null && !Dirty
                ? _editing
                : await Customers.SaveCustomerAsync(_editing?.Id, Build());

            // Credit terms go in a separate call, and only when the user may set them and the
            // values differ from those loaded.
            if (CreditChanged)
            {
                try
                {
                    await Commercial.SetCreditTermsAsync(customer.Id,
                        new SetCreditTermsRequest(_priceList, Credit, _unlimited));
                }
                catch (ApiException ex)
                {
                    // After a credit failure, the saved customer becomes the one being edited and
                    // a new snapshot is taken. The next press then skips the customer save and
                    // retries only the credit terms, because the loaded credit values are still
                    // the old ones.
                    _editing = customer;
                    _loaded = Build();
                    _error = "El cliente quedó guardado, pero no se asignó el cupo de crédito: " + ex.Message;
                    return;
                }
            }

            // The customer is attached to the sale only after both calls succeed. PickAsync also
            // closes the modal.
            await PickAsync(customer);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Removes the F7 handler registered in OnInitialized, so the shared state does not call into a
    /// disposed panel.
    /// </summary>
    public void Dispose() => State.PanelKeyHandler = null;

    // =========================================================================
    //  Presentación
    // =========================================================================

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in these builders are fixed per code location. Blazor's diffing relies
        // on them, so each call site needs its own constant, and loops reuse the same numbers for
        // every item.
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Cliente");
        // The subtitle shows the edited customer's name when there is one. Otherwise it shows a
        // prompt when the draft still needs a customer, and the draft's current customer name when
        // it does not.
        builder.AddComponentParameter(2, "Subtitle", _editing?.Name
            ?? (State.Draft?.CustomerPending ?? false ? "Indique el cliente para cobrar" : State.Draft?.CustomerName));
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(4, "Wide", true);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBody);
        builder.AddComponentParameter(6, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// The error notice is rendered after either view. A message set in search or form mode is
    /// therefore always visible.
    /// </summary>
    private void RenderBody(RenderTreeBuilder b)
    {
        if (!_creating)
            RenderSearch(b);
        else
            RenderForm(b);

        b.OpenComponent<ErrorNotice>(238);
        b.AddComponentParameter(239, "Message", _error);
        b.CloseComponent();
    }

    private void RenderSearch(RenderTreeBuilder b)
    {
        b.OpenElement(6, "label");
        b.AddAttribute(7, "class", "pos-field");
        b.AddMarkupContent(8, "<span>Buscar por documento o nombre</span>\n");
        b.OpenElement(9, "input");
        b.AddAttribute(10, "id", "pos-customer");
        b.AddAttribute(11, "class", "nx-no-enter pos-input");
        b.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddAttribute(13, "value", BindConverter.FormatValue(_search));
        // Every keystroke stores the text and runs a new search. SetUpdatesAttributeName tells
        // Blazor that the value attribute is updated by this binder.
        b.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, async value =>
        {
            _search = value;
            await SearchAsync();
        }, _search));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(15, "ul");
        b.AddAttribute(16, "class", "pos-pick pos-pick-steady");
        // Three skeleton rows appear while a search runs. Existing results are still listed below
        // them.
        if (_loading)
        {
            for (var i = 0; i < 3; i++)
            {
                b.OpenElement(17, "li");
                b.OpenComponent<MudBlazor.MudSkeleton>(18);
                b.AddComponentParameter(19, "Width", "60%");
                b.CloseComponent();
                b.OpenComponent<MudBlazor.MudSkeleton>(20);
                b.AddComponentParameter(21, "Width", "30%");
                b.CloseComponent();
                b.CloseElement();
            }
        }

        for (var i = 0; i < _results.Count; i++)
        {
            var c = _results[i];
            b.OpenElement(22, "li");
            b.AddAttribute(23, "class", i == _index ? "active" : "");
            // A click anywhere on the row picks that customer. The loop variable is copied into c
            // so that each lambda keeps its own customer.
            b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(c)));
            b.OpenElement(25, "strong");
            b.AddContent(26, c.Name);
            b.CloseElement();
            // The final-consumer entry cannot be edited and never shows the missing-consent tag.
            if (!c.IsFinalConsumer)
            {
                b.OpenElement(27, "button");
                b.AddAttribute(28, "type", "button");
                b.AddAttribute(29, "class", "pos-icon-btn small pos-edit");
                b.AddAttribute(30, "title", "Editar cliente");
                b.AddAttribute(31, "aria-label", "Editar " + c.Name);
                b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(c)));
                // Stopping propagation keeps the row's own click, which picks the customer, from
                // also firing when Edit is pressed.
                b.AddEventStopPropagationAttribute(33, "onclick", true);
                b.OpenComponent<MudBlazor.MudIcon>(34);
                b.AddComponentParameter(35, "Icon", EditIcon);
                b.AddComponentParameter(36, "Size", MudBlazor.Size.Small);
                b.CloseComponent();
                b.CloseElement();
            }
            var shown = ContactInput.DisplayDocument(c.DocType, c.DocumentNumber);
            b.OpenElement(37, "span");
            // The type label is added only when the display text for the document is not empty.
            b.AddContent(38, string.IsNullOrEmpty(shown) ? "" : DocLabel(c.DocType) + " " + shown);
            b.CloseElement();
            if (!c.IsFinalConsumer && !c.DataConsent)
                b.AddMarkupContent(39, "<span class=\"tag\">sin autorización de datos</span>");
            b.CloseElement();
        }

        // The empty message checks the raw length, while the «Registrar» row below requires
        // non-blank text. A search of only spaces therefore shows «Sin resultados» without a
        // registration row.
        if (!_loading && _results.Count == 0 && _search.Length > 0)
            b.AddMarkupContent(40, "<li class=\"empty\">Sin resultados</li>");

        if (!_loading && _search.Trim().Length > 0)
        {
            b.OpenElement(41, "li");
            // The row is highlighted when _index equals the result count, matching the index that
            // OnKey uses for this row.
            b.AddAttribute(42, "class", "new " + (_index == _results.Count ? "active" : ""));
            b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreate));
            b.AddMarkupContent(44, "+ Registrar cliente nuevo «");
            b.AddContent(45, _search.Trim());
            b.AddMarkupContent(46, "»");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder b)
    {
        // Tipo y número de documento.
        b.OpenElement(47, "div");
        b.AddAttribute(48, "class", "pay-row");

        b.OpenElement(49, "label");
        b.AddAttribute(50, "class", "pos-field");
        b.AddMarkupContent(51, "<span>Tipo de documento</span>\n");
        b.OpenElement(52, "select");
        b.AddAttribute(53, "class", "pos-input");
        b.AddAttribute(54, "value", BindConverter.FormatValue(_docType));
        // Changing the type runs the document check right away, because the key includes the type.
        b.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<CustomerDocType>(this, async value =>
        {
            _docType = value;
            await CheckDocumentAsync();
        }, _docType));
        b.SetUpdatesAttributeName("value");
        foreach (var (type, label) in DocTypes)
        {
            b.OpenElement(56, "option");
            b.AddAttribute(57, "value", type);
            b.AddContent(58, label);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(59, "\n");
        b.OpenElement(60, "label");
        b.AddAttribute(61, "class", "pos-field");
        b.OpenElement(62, "span");
        b.AddMarkupContent(63, "Número");
        // For types that carry a check digit, the label shows the digit computed from the typed
        // base. It disappears when the base is empty.
        var nitBase = ContactInput.ShowsCheckDigit(_docType) ? ContactInput.NitBase(_doc) : null;
        b.AddContent(64, string.IsNullOrEmpty(nitBase) ? "" : $" · DV {TaxCatalog.CheckDigit(nitBase)}");
        b.AddContent(65, _looking ? " · consultando…" : "");
        b.CloseElement();
        b.AddMarkupContent(66, "\n");
        b.OpenElement(67, "input");
        b.AddAttribute(68, "id", "pos-new-doc");
        b.AddAttribute(69, "class", "pos-input " + DocFilter);
        b.AddAttribute(70, "maxlength", "20");
        b.AddAttribute(71, "inputmode", ContactInput.IsNumericDocument(_docType) ? "numeric" : "text");
        // The number is stored on every keystroke, but the lookup runs only when the field loses
        // focus. This way a half-typed number is not checked.
        b.AddAttribute(72, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CheckDocumentAsync));
        b.AddAttribute(73, "value", BindConverter.FormatValue(_doc));
        b.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder(this, value => _doc = value, _doc));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(75, "\n");
        b.OpenElement(76, "button");
        b.AddAttribute(77, "type", "button");
        b.AddAttribute(78, "class", "pos-secondary nx-tab-stop");
        b.AddAttribute(79, "style", "align-self:end;flex:0 0 auto;margin-bottom:10px;min-height:42px");
        b.AddAttribute(80, "aria-busy", _looking);
        b.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConsultAsync));
        b.AddContent(82, "Consultar");
        b.CloseElement();
        b.CloseElement();

        // Aviso de duplicado o resultado de la consulta.
        var found = _existing;
        if (found is not null)
        {
            b.OpenElement(83, "div");
            b.AddAttribute(84, "class", "pos-notice");
            b.AddAttribute(85, "role", "status");
            b.OpenElement(86, "span");
            b.AddContent(87, "Ya existe ");
            b.OpenElement(88, "strong");
            b.AddContent(89, found.Name);
            b.CloseElement();
            b.AddContent(90, " con este documento.");
            b.CloseElement();
            b.AddMarkupContent(91, "\n");
            b.OpenElement(92, "button");
            b.AddAttribute(93, "type", "button");
            b.AddAttribute(94, "class", "pos-secondary");
            b.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(found)));
            b.AddContent(96, "Usar este cliente");
            b.CloseElement();
            b.AddMarkupContent(97, "\n");
            b.OpenElement(98, "button");
            b.AddAttribute(99, "type", "button");
            b.AddAttribute(100, "class", "pos-secondary");
            // Loading the found customer switches the form to edit that customer and discards
            // whatever was typed.
            b.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(found)));
            b.AddContent(102, "Cargar su ficha");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_notice is not null)
        {
            b.OpenElement(103, "div");
            b.AddAttribute(104, "class", "pos-notice");
            b.AddAttribute(105, "role", "status");
            b.OpenElement(106, "span");
            b.AddContent(107, _notice);
            b.CloseElement();
            b.CloseElement();
        }

        // Nombre.
        b.OpenElement(108, "label");
        b.AddAttribute(109, "class", "pos-field");
        b.AddMarkupContent(110, "<span>Nombre o razón social</span>");
        b.OpenElement(111, "input");
        b.AddAttribute(112, "id", "pos-new-name");
        b.AddAttribute(113, "class", "pos-input nx-upper");
        b.AddAttribute(114, "maxlength", "150");
        b.AddAttribute(115, "value", BindConverter.FormatValue(_name));
        // The name binds on change, not on input, so the field updates when it loses focus.
        b.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Correo y teléfono.
        b.AddMarkupContent(117, "\n");
        b.OpenElement(118, "div");
        b.AddAttribute(119, "class", "pay-row");
        b.OpenElement(120, "label");
        b.AddAttribute(121, "class", "pos-field");
        b.OpenElement(122, "span");
        b.AddContent(123, "Correo");
        b.AddContent(124, _settings.RequireCustomerEmail ? " *" : "");
        b.CloseElement();
        b.OpenElement(125, "input");
        b.AddAttribute(126, "class", "pos-input nx-email nx-lower");
        b.AddAttribute(127, "type", "email");
        b.AddAttribute(128, "maxlength", "120");
        b.AddAttribute(129, "value", BindConverter.FormatValue(_email));
        b.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, value => _email = value, _email));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(131, "\n");
        b.OpenElement(132, "label");
        b.AddAttribute(133, "class", "pos-field");
        b.AddMarkupContent(134, "<span>Teléfono</span>");
        b.OpenElement(135, "input");
        b.AddAttribute(136, "class", "pos-input nx-digits");
        b.AddAttribute(137, "inputmode", "numeric");
        b.AddAttribute(138, "maxlength", "12");
        b.AddAttribute(139, "value", BindConverter.FormatValue(_phone));
        b.AddAttribute(140, "oninput", EventCallback.Factory.CreateBinder(this, value => _phone = value, _phone));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The warning updates as the phone is typed, because the phone binds on input. SaveAsync
        // blocks the save separately through PhoneProblem.
        if (!ContactInput.IsValidPhone(_phone))
        {
            b.OpenElement(141, "div");
            b.AddAttribute(142, "class", "pos-hint warn");
            b.AddContent(143, "El teléfono solo puede tener números.");
            b.CloseElement();
        }

        // Crédito.
        if (CanSetCredit)
        {
            b.OpenElement(144, "div");
            b.AddAttribute(145, "class", "pay-row");
            b.OpenElement(146, "label");
            b.AddAttribute(147, "class", "pos-field");
            b.AddAttribute(148, "title", "0: solo de contado");
            b.OpenElement(149, "span");
            b.AddMarkupContent(150, "Cupo de crédito");
            b.AddContent(151, _balance > 0 ? " · debe hoy " + PosState.Money(_balance) : "");
            b.CloseElement();
            b.AddMarkupContent(152, "\n");
            b.OpenElement(153, "input");
            b.AddAttribute(154, "id", "pos-new-credit");
            b.AddAttribute(155, "class", "pos-input nx-amount");
            b.AddAttribute(156, "inputmode", "numeric");
            b.AddAttribute(157, "placeholder", _unlimited ? "Sin límite" : "0");
            // Ticking unlimited credit disables the amount input but keeps its text. Credit still
            // parses that text and sends it alongside the flag.
            b.AddAttribute(158, "disabled", _unlimited);
            b.AddAttribute(159, "value", BindConverter.FormatValue(_credit));
            b.AddAttribute(160, "oninput", EventCallback.Factory.CreateBinder(this, value => _credit = value, _credit));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(161, "\n");
            b.OpenElement(162, "label");
            b.AddAttribute(163, "class", "pos-check beside-input");
            b.AddAttribute(164, "title", "Se le vende a crédito sin importar cuánto deba");
            b.OpenElement(165, "input");
            b.AddAttribute(166, "type", "checkbox");
            b.AddAttribute(167, "checked", BindConverter.FormatValue(_unlimited));
            b.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, value => _unlimited = value, _unlimited));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(169, " ");
            b.AddMarkupContent(170, "<span>Crédito sin límite</span>");
            b.CloseElement();
            b.CloseElement();
        }

        // Ubicación y datos fiscales.
        if (_settings.RequireCustomerTaxData || _showFiscal)
        {
            b.OpenElement(171, "div");
            b.AddAttribute(172, "class", "pay-row");
            b.OpenElement(173, "label");
            b.AddAttribute(174, "class", "pos-field");
            b.AddMarkupContent(175, "<span>Departamento</span>\n");
            b.OpenElement(176, "select");
            b.AddAttribute(177, "class", "pos-input");
            b.AddAttribute(178, "value", _tax.DepartmentCode);
            // Changing the department clears the city, because the city list depends on the
            // department chosen. An empty option value is stored as null.
            b.AddAttribute(179, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _tax.DepartmentCode = e.Value is string { Length: > 0 } code ? code : null;
                _tax.CityCode = null;
            }));
            b.OpenElement(180, "option");
            b.AddAttribute(181, "value");
            b.AddMarkupContent(182, "—");
            b.CloseElement();
            foreach (var (code, name) in DaneCatalog.Departments)
            {
                b.OpenElement(183, "option");
                b.AddAttribute(184, "value", code);
                b.AddContent(185, name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(186, "\n");
            b.OpenElement(187, "label");
            b.AddAttribute(188, "class", "pos-field");
            b.AddMarkupContent(189, "<span>Municipio</span>\n");
            b.OpenElement(190, "select");
            b.AddAttribute(191, "class", "pos-input");
            b.AddAttribute(192, "value", _tax.CityCode);
            // The city select stays disabled until a department is chosen.
            b.AddAttribute(193, "disabled", _tax.DepartmentCode == null);
            b.AddAttribute(194, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _tax.CityCode = e.Value is string { Length: > 0 } code ? code : null;
            }));
            b.OpenElement(195, "option");
            b.AddAttribute(196, "value");
            b.AddMarkupContent(197, "—");
            b.CloseElement();
            foreach (var town in DaneCatalog.TownsOf(_tax.DepartmentCode))
            {
                b.OpenElement(198, "option");
                b.AddAttribute(199, "value", town.Code);
                b.AddContent(200, town.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(201, "\n");
            b.OpenElement(202, "div");
            b.AddAttribute(203, "class", "pay-row");
            b.OpenElement(204, "label");
            b.AddAttribute(205, "class", "pos-field");
            b.AddMarkupContent(206, "<span>Dirección</span>");
            b.OpenElement(207, "input");
            b.AddAttribute(208, "class", "pos-input nx-upper");
            b.AddAttribute(209, "maxlength", "200");
            b.AddAttribute(210, "value", BindConverter.FormatValue(_address));
            b.AddAttribute(211, "onchange", EventCallback.Factory.CreateBinder(this, value => _address = value, _address));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(212, "\n");
            b.OpenElement(213, "label");
            b.AddAttribute(214, "class", "pos-field");
            b.AddMarkupContent(215, "<span>Régimen</span>\n");
            b.OpenElement(216, "select");
            b.AddAttribute(217, "class", "pos-input");
            b.AddAttribute(218, "value", BindConverter.FormatValue(_tax.Regime));
            b.AddAttribute(219, "onchange", EventCallback.Factory.CreateBinder(this, value => _tax.Regime = value, _tax.Regime));
            b.SetUpdatesAttributeName("value");
            foreach (var (code, label) in TaxCatalog.Regimes)
            {
                b.OpenElement(220, "option");
                b.AddAttribute(221, "value", code);
                b.AddContent(222, label);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(223, "button");
            b.AddAttribute(224, "type", "button");
            b.AddAttribute(225, "class", "pos-link");
            b.AddAttribute(226, "style", "margin:0 0 8px");
            // Opening the section only sets the flag. The next render shows the fields.
            b.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFiscal = true));
            b.AddMarkupContent(228, "+ Ubicación y datos fiscales (opcional)");
            b.CloseElement();
        }

        // Autorización de datos personales.
        b.OpenElement(229, "label");
        b.AddAttribute(230, "class", "pos-check");
        b.OpenElement(231, "input");
        b.AddAttribute(232, "type", "checkbox");
        b.AddAttribute(233, "checked", BindConverter.FormatValue(_consent));
        b.AddAttribute(234, "onchange", EventCallback.Factory.CreateBinder(this, value => _consent = value, _consent));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(235, "\nEl cliente autoriza el tratamiento de sus datos personales");
        // Law reference supplied by ContactInput for the active country, appended to the consent
        // text.
        b.AddContent(236, ContactInput.PrivacyLaw);
        b.AddMarkupContent(237, ".\n");
        b.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder b)
    {
        // In search mode the footer offers the final consumer and a new customer. The new-customer
        // button calls StartCreate, which seeds the form from the current search text.
        if (!_creating)
        {
            b.OpenElement(241, "button");
            b.AddAttribute(242, "type", "button");
            b.AddAttribute(243, "class", "pos-secondary");
            b.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinalConsumerAsync));
            b.AddContent(245, "Consumidor final");
            b.CloseElement();
            b.AddMarkupContent(246, "\n");
            b.OpenElement(247, "button");
            b.AddAttribute(248, "type", "button");
            b.AddAttribute(249, "class", "pos-primary");
            b.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreate));
            b.AddContent(251, "Nuevo cliente");
            b.CloseElement();
            return;
        }

        b.OpenElement(252, "button");
        b.AddAttribute(253, "type", "button");
        b.AddAttribute(254, "class", "pos-secondary");
        b.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSearch));
        b.AddContent(256, "Volver");
        b.CloseElement();
        b.AddMarkupContent(257, "\n");
        b.OpenElement(258, "button");
        b.AddAttribute(259, "type", "button");
        b.AddAttribute(260, "class", "pos-primary");
        // Disabled while a save is running, so a second press cannot send another save.
        b.AddAttribute(261, "disabled", _busy);
        b.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // "Usar cliente" appears exactly when SaveAsync would only reuse the edited customer, with
        // no save and no credit call. Any pending change switches the label to "Guardar y usar".
        b.AddContent(263, _editing is not null && !Dirty && !CreditChanged ? "Usar cliente" : "Guardar y usar");
        b.CloseElement();
    }
}
