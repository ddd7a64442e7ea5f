/*
 * Collects the buyer details for an electronic invoice in a MudBlazor dialog, building its markup
 * in code in BuildRenderTree. The fields start from Initial when it is given, and each input
 * writes back into a private field through its ValueChanged callback. Accept first checks the
 * required fields and then the format checks from ContactInput, and shows the first message it
 * finds in the ErrorNotice. Only when every check passes does it close the dialog with a
 * normalized EInvoiceCustomerInput; Cancel closes it with no result.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

/// <summary>Captura y valida los datos del comprador de una factura electrónica: tipo y número de
/// documento, nombre o razón social, correo, teléfono y dirección.</summary>
public class EInvoiceCustomerDialog : ComponentBase
{
    /// <summary>
    /// The enclosing MudBlazor dialog host supplies this value. Accept and the Cancel button close
    /// the dialog through it, so the buttons only work when the component is opened as a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// These are optional starting values. When Initial is null, the form opens empty with the
    /// document type set to cédula de ciudadanía.
    /// </summary>
    [Parameter] public EInvoiceCustomerInput? Initial { get; set; }
    /// <summary>Texto opcional mostrado arriba del formulario.</summary>
    [Parameter] public string? Intro { get; set; }
    /// <summary>
    /// This text is rendered as the caption of the primary button in DialogActions.
    /// </summary>
    [Parameter] public string AcceptText { get; set; } = "Aceptar";

    /// <summary>
    /// The selected document type is also passed as DocType to DocumentField on every render.
    /// </summary>
    private CustomerDocType _type = CustomerDocType.CedulaCiudadania;
    /// <summary>
    /// These fields hold the form state, bound two-way to the inputs. _error is the message shown
    /// by ErrorNotice and stays null until Accept finds a problem.
    /// </summary>
    private string? _document, _name, _email, _phone, _address, _error;

    /// <summary>
    /// OnInitialized copies Initial once, when the component is first created. A later change to
    /// the Initial parameter is not copied, because OnParametersSet is not overridden.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Initial is not null)
        {
            _type = Initial.DocType;
            _document = Initial.Document;
            _name = Initial.Name;
            _email = Initial.Email;
            _phone = Initial.Phone;
            _address = Initial.Address;
        }
    }

    /// <summary>
    /// Accept validates in two stages and returns at the first failure, which leaves the dialog
    /// open with _error set so the next render shows the message.
    /// </summary>
    private void Accept()
    {
        // A document or name that is blank or only whitespace is rejected before any format check
        // runs.
        if (string.IsNullOrWhiteSpace(_document) || string.IsNullOrWhiteSpace(_name))
        {
            _error = "Indique el documento y el nombre del comprador.";
            return;
        }
        // The ?? chain stops at the first non-null message: the document is checked first, then
        // the email, then the phone. For example, a bad document together with a bad email shows
        // only the document message. A null result from a check is treated as no problem.
        var problem = ContactInput.DocumentProblem(_type, _document) ?? ContactInput.EmailProblem(_email)
                      ?? ContactInput.PhoneProblem(_phone);
        if (problem is not null)
        {
            _error = problem;
            return;
        }
        // Only some fields are normalized. The document is trimmed, and the name is trimmed and
        // upper-cased with invariant culture, so " ana pérez " becomes "ANA PÉREZ". A blank email
        // becomes null, while phone and address are passed exactly as entered.
        MudDialog.Close(DialogResult.Ok(new EInvoiceCustomerInput(
            _type, _document.Trim(), _name.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(_email) ? null : _email.Trim(), _phone, _address)));
    }

    /// <summary>Etiqueta legible del tipo de documento.</summary>
    internal static string DocLabel(CustomerDocType t) => t switch
    {
        CustomerDocType.Nit => "NIT",
        CustomerDocType.CedulaCiudadania => "Cédula de ciudadanía",
        CustomerDocType.CedulaExtranjeria => "Cédula de extranjería",
        CustomerDocType.Pasaporte => "Pasaporte",
        CustomerDocType.TarjetaIdentidad => "Tarjeta de identidad",
        CustomerDocType.RegistroCivil => "Registro civil",
        CustomerDocType.TarjetaExtranjeria => "Tarjeta de extranjería",
        CustomerDocType.DocumentoExtranjero => "Documento extranjero",
        CustomerDocType.Pep => "PEP",
        CustomerDocType.Ppt => "PPT",
        _ => "NIT de otro país"
    };

    /// <summary>
    /// Every frame uses a fixed literal sequence number so Blazor's diff can match frames between
    /// renders. When inputs are added or moved, the numbers must stay literal and keep increasing
    /// in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // Intro is rendered only when it is non-null; an empty string still produces an empty
            // MudText with its bottom margin.
            if (Intro is not null)
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.body2);
                content.AddComponentParameter(4, "Class", "nx-text-muted mb-3");
                content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Intro)));
                content.CloseComponent();
            }
            content.OpenComponent<MudGrid>(7);
            content.AddComponentParameter(8, "Spacing", 2);
            content.AddAttribute(9, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(10);
                // On extra-small screens each MudItem spans all 12 columns. From sm upward the
                // items share rows: type 5 plus number 7, email 6 plus phone 6, while name and
                // address stay full width.
                grid.AddComponentParameter(11, "xs", 12);
                grid.AddComponentParameter(12, "sm", 5);
                grid.AddAttribute(13, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<CustomerDocType>>(14);
                    item.AddComponentParameter(15, "Variant", Variant.Outlined);
                    item.AddComponentParameter(16, "Margin", Margin.Dense);
                    item.AddComponentParameter(17, "Label", "Tipo de documento");
                    item.AddComponentParameter(18, "Value", _type);
                    // The callback is created with this as receiver, so the dialog re-renders
                    // after the change and passes the new type on to DocumentField.
                    item.AddComponentParameter(19, "ValueChanged",
                        EventCallback.Factory.Create<CustomerDocType>(this, value => _type = value));
                    item.AddAttribute(20, "ChildContent", (RenderFragment)(select =>
                    {
                        // The select gets one option per enum member. Inside the loop the same
                        // sequence numbers 21 to 24 repeat for each option, which Blazor accepts
                        // for frames produced by a loop.
                        foreach (var t in Enum.GetValues<CustomerDocType>())
                        {
                            select.OpenComponent<MudSelectItem<CustomerDocType>>(21);
                            select.AddComponentParameter(22, "Value", t);
                            select.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, DocLabel(t))));
                            select.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(25);
                grid.AddComponentParameter(26, "xs", 12);
                grid.AddComponentParameter(27, "sm", 7);
                grid.AddAttribute(28, "ChildContent", (RenderFragment)(item =>
                {
                    // DocumentField receives the type on every render, so it always sees the
                    // current selection. _document is kept as it is when the type changes.
                    item.OpenComponent<DocumentField>(29);
                    item.AddComponentParameter(30, "DocType", _type);
                    item.AddComponentParameter(31, "Label", "Número");
                    item.AddComponentParameter(32, "Required", true);
                    item.AddComponentParameter(33, "AutoFocus", true);
                    item.AddComponentParameter(34, "Value", _document);
                    item.AddComponentParameter(35, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _document = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(36);
                grid.AddComponentParameter(37, "xs", 12);
                grid.AddAttribute(38, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(39);
                    item.AddComponentParameter(40, "Variant", Variant.Outlined);
                    item.AddComponentParameter(41, "Margin", Margin.Dense);
                    item.AddComponentParameter(42, "Label", "Nombre o razón social");
                    // Accept makes its own required check on the name and does not rely on this
                    // flag.
                    item.AddComponentParameter(43, "Required", true);
                    item.AddComponentParameter(44, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(45, "MaxLength", 150);
                    item.AddComponentParameter(46, "Class", "nx-upper");
                    item.AddComponentParameter(47, "Value", _name);
                    item.AddComponentParameter(48, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _name = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(49);
                grid.AddComponentParameter(50, "xs", 12);
                grid.AddComponentParameter(51, "sm", 6);
                grid.AddAttribute(52, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<EmailField>(53);
                    item.AddComponentParameter(54, "Variant", Variant.Outlined);
                    item.AddComponentParameter(55, "Margin", Margin.Dense);
                    item.AddComponentParameter(56, "Label", "Correo (aquí llega la factura)");
                    item.AddComponentParameter(57, "Value", _email);
                    item.AddComponentParameter(58, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _email = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(59);
                grid.AddComponentParameter(60, "xs", 12);
                grid.AddComponentParameter(61, "sm", 6);
                grid.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<PhoneField>(63);
                    item.AddComponentParameter(64, "Variant", Variant.Outlined);
                    item.AddComponentParameter(65, "Margin", Margin.Dense);
                    item.AddComponentParameter(66, "Label", "Teléfono");
                    item.AddComponentParameter(67, "Value", _phone);
                    item.AddComponentParameter(68, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _phone = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(69);
                grid.AddComponentParameter(70, "xs", 12);
                grid.AddAttribute(71, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(72);
                    item.AddComponentParameter(73, "Variant", Variant.Outlined);
                    item.AddComponentParameter(74, "Margin", Margin.Dense);
                    item.AddComponentParameter(75, "Label", "Dirección");
                    item.AddComponentParameter(76, "MaxLength", 200);
                    item.AddComponentParameter(77, "Class", "nx-upper");
                    item.AddComponentParameter(78, "Value", _address);
                    item.AddComponentParameter(79, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _address = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            // The notice is rendered on every pass with the current _error. Accept does not clear
            // it, so a message stays until a later Accept replaces it or the dialog closes.
            content.OpenComponent<ErrorNotice>(80);
            content.AddComponentParameter(81, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(82, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(83);
            // Cancel closes the dialog with a canceled result and skips all validation.
            actions.AddComponentParameter(84, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(87);
            actions.AddComponentParameter(88, "Variant", Variant.Filled);
            actions.AddComponentParameter(89, "Color", Color.Primary);
            // This button runs Accept, and Accept decides whether the dialog closes.
            actions.AddComponentParameter(90, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
            actions.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddContent(92, AcceptText)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
