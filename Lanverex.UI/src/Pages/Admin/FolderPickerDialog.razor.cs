/*
 * Lets an administrator browse folders through IAdminClient, optionally create a subfolder, and
 * close the MudBlazor dialog with the chosen path. OnInitializedAsync loads the first listing, and
 * OpenAsync, CreateAsync and Choose then act on the shared _listing, _creating, _newName and
 * _error fields, which BuildRenderTree reads on every render. A listing whose Path is null is the
 * top level of drives, where choosing and creating are unavailable. The markup is built by hand
 * with RenderTreeBuilder, so each fragment keeps its own fixed sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin
{
    public class FolderPickerDialog : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed as the Icon parameter of MudIconButton, MudIcon and MudButton
        /// below.
        /// </summary>
        private const string UpIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13 19V7.83l4.88 4.88c.39.39 1.03.39 1.42 0 .39-.39.39-1.02 0-1.41l-6.59-6.59c-.39-.39-1.02-.39-1.41 0l-6.6 6.58c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L11 7.83V19c0 .55.45 1 1 1s1-.45 1-1z\"/>";
        private const string RemovableDriveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 7h-2c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1v2h-3V5h1c.41 0 .65-.47.4-.8l-2-2.67c-.2-.27-.6-.27-.8 0l-2 2.67c-.25.33-.01.8.4.8h1v8H8v-2.07c.83-.44 1.38-1.36 1.14-2.43-.17-.77-.77-1.4-1.52-1.61C6.15 6.48 4.8 7.59 4.8 9c0 .85.5 1.56 1.2 1.93V13c0 1.1.9 2 2 2h3v3.05c-.86.45-1.39 1.42-1.13 2.49.18.75.79 1.38 1.54 1.58 1.46.39 2.8-.7 2.8-2.12 0-.85-.49-1.58-1.2-1.95V15h3c1.1 0 2-.9 2-2v-2c.55 0 1-.45 1-1V8C19 7.45 18.55 7 18 7z\"/>";
        private const string DriveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 20h16c1.1 0 2-.9 2-2s-.9-2-2-2H4c-1.1 0-2 .9-2 2s.9 2 2 2zm0-3h2v2H4v-2zM2 6c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2s-.9-2-2-2H4c-1.1 0-2 .9-2 2zm4 1H4V5h2v2zm-2 7h16c1.1 0 2-.9 2-2s-.9-2-2-2H4c-1.1 0-2 .9-2 2s.9 2 2 2zm0-3h2v2H4v-2z\"/>";
        private const string FolderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10.59 4.59C10.21 4.21 9.7 4 9.17 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-1.41-1.41z\"/>";
        private const string ChevronIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>";
        private const string CreateFolderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-1.41-1.41C10.21 4.21 9.7 4 9.17 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-2 8h-2v2c0 .55-.45 1-1 1s-1-.45-1-1v-2h-2c-.55 0-1-.45-1-1s.45-1 1-1h2v-2c0-.55.45-1 1-1s1 .45 1 1v2h2c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog, and used by Choose and the Cancel action to
        /// close it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        /// <summary>
        /// Path to open first; when blank, the dialog starts at the drive list.
        /// </summary>
        [Parameter] public string? Initial { get; set; }

        /// <summary>
        /// Null until a listing has loaded; a loaded listing with a null Path is the drive list
        /// rather than a folder.
        /// </summary>
        private FolderListingDto? _listing;
        /// <summary>
        /// True while the new-folder name field is shown instead of the "Nueva carpeta" button.
        /// </summary>
        private bool _creating;
        private string? _error;
        private string _newName = "";
        /// <summary>
        /// Copied into _newName each time the new-folder field is opened.
        /// </summary>
        [Parameter] public string SuggestedName { get; set; } = "Respaldos";

        [Inject] private IAdminClient Admin { get; set; } = null!;

        protected override async Task OnInitializedAsync()
        {
            // Trims the value, so " C:\data " is requested as "C:\data"; blank input becomes null
            // and asks for the drive list.
            var path = string.IsNullOrWhiteSpace(Initial) ? null : Initial.Trim();
            // Si el archivo guardado ya no existe, se abre en la carpeta que lo
            // contenía antes que subir hasta la raíz.
            while (true)
            {
                try
                {
                    // _listing stays null while the loop runs, so the list area shows the progress
                    // bar until a request succeeds.
                    _listing = await Admin.BrowseBackupFoldersAsync(path);
                    break;
                }
                catch (ApiException) when (path != null)
                {
                    // Walks up one level per failure, for example "C:\a\b" to "C:\a" and then to
                    // "C:\"; GetDirectoryName of a root gives null, so the last attempt asks for
                    // the drive list.
                    path = Path.GetDirectoryName(path);
                }
                catch (ApiException ex)
                {
                    // Reached only when the null-path request fails; _listing stays null, so the
                    // progress bar remains beside the error message.
                    _error = ex.Message;
                    break;
                }
            }
        }

        private async Task OpenAsync(string? path)
        {
            // Clears the old error and leaves creation mode before the request, so a stale message
            // or an open name field does not carry over to the next folder.
            _error = null;
            _creating = false;
            try
            {
                _listing = await Admin.BrowseBackupFoldersAsync(path);
            }
            catch (ApiException ex)
            {
                // On failure _listing is left untouched, so the user stays on the folder they were
                // viewing.
                _error = ex.Message;
            }
        }

        private async Task CreateAsync()
        {
            var parent = _listing?.Path;
            // Creation needs a real folder as parent and a non-blank name; the name itself is sent
            // without trimming.
            if (parent == null || string.IsNullOrWhiteSpace(_newName)) return;
            _error = null;
            try
            {
                // The listing returned by the server replaces the current one. Creation mode
                // closes only on success, so after an error the name can be edited and sent again.
                _listing = await Admin.CreateBackupFolderAsync(new CreateFolderRequest(parent, _newName));
                _creating = false;
            }
            catch (ApiException ex)
            {
                _error = ex.Message;
            }
        }

        private async Task OnNewKey(KeyboardEventArgs e)
        {
            // Enter submits the same way as the Crear button; Escape only hides the field and
            // keeps the typed name.
            if (e.Key == "Enter") await CreateAsync();
            else if (e.Key == "Escape") _creating = false;
        }

        private void Choose()
        {
            var path = _listing?.Path;
            // Closes with the path string as result data; nothing happens at the drive list,
            // matching the disabled state of the action button.
            if (path != null) MudDialog.Close(DialogResult.Ok(path));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            // Content and actions are separate fragments, and each starts its sequence numbers
            // again at 0.
            builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
            builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderContent(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "nx-folder-path");
            b.OpenComponent<MudIconButton>(2);
            b.AddComponentParameter(3, "Icon", UpIcon);
            b.AddComponentParameter(4, "Size", Size.Small);
            b.AddComponentParameter(5, "aria-label", "Subir");
            b.AddComponentParameter(6, "title", "Subir");
            // At the drive list there is no level above, so the button is disabled.
            b.AddComponentParameter(7, "Disabled", _listing?.Path == null);
            // The lambda reads _listing when clicked, not when rendered; a null Parent opens the
            // drive list.
            b.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(_listing?.Parent)));
            b.CloseComponent();
            b.AddMarkupContent(9, " ");
            b.OpenElement(10, "span");
            b.AddAttribute(11, "class", "path");
            // A null Path means the drive list is shown, so a fixed label is displayed in place of
            // a path.
            b.AddContent(12, _listing?.Path ?? "Discos de este equipo");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "nx-folder-list");
            // Null _listing means loading, or an initial load that failed.
            if (_listing == null)
            {
                b.OpenComponent<MudProgressLinear>(15);
                b.AddComponentParameter(16, "Indeterminate", true);
                b.CloseComponent();
            }
            else if (_listing.Folders.Count == 0)
            {
                b.OpenElement(17, "div");
                b.AddAttribute(18, "class", "empty nx-text-muted");
                // An empty drive list and an empty folder get different messages, chosen by
                // whether Path is null.
                b.AddContent(19, _listing.Path == null ? "No hay discos disponibles." : "Esta carpeta no tiene subcarpetas.");
                b.CloseElement();
            }
            else
            {
                foreach (var f in _listing.Folders)
                {
                    // Entries of the drive list get a drive icon picked by Removable; entries
                    // inside a folder always use the folder icon.
                    var icon = _listing.Path == null ? (f.Removable ? RemovableDriveIcon : DriveIcon) : FolderIcon;
                    b.OpenElement(20, "button");
                    b.AddAttribute(21, "type", "button");
                    b.AddAttribute(22, "class", "nx-folder-item");
                    // The foreach variable is fresh on each iteration, so each button opens its
                    // own entry's path.
                    b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(f.Path)));
                    b.OpenComponent<MudIcon>(24);
                    b.AddComponentParameter(25, "Icon", icon);
                    b.AddComponentParameter(26, "Size", Size.Small);
                    b.CloseComponent();
                    b.AddMarkupContent(27, " ");
                    b.OpenElement(28, "span");
                    b.AddAttribute(29, "class", "grow");
                    b.AddContent(30, f.Name);
                    b.CloseElement();
                    if (f.FreeBytes is long free)
                    {
                        b.OpenElement(31, "small");
                        b.AddAttribute(32, "class", "nx-text-muted");
                        // Divides by 1073741824 (2^30) and shows at most one decimal, for example
                        // 1610612736 bytes as "1.5", using the current culture's decimal
                        // separator.
                        b.AddContent(33, (free / 1073741824d).ToString("0.#"));
                        b.AddContent(34, " GB libres");
                        b.CloseElement();
                    }
                    b.OpenComponent<MudIcon>(35);
                    b.AddComponentParameter(36, "Icon", ChevronIcon);
                    b.AddComponentParameter(37, "Size", Size.Small);
                    b.CloseComponent();
                    b.CloseElement();
                }
            }
            b.CloseElement();

            // Folder creation is offered only inside a real folder, never at the drive list.
            if (_listing?.Path != null)
            {
                if (_creating)
                {
                    b.OpenElement(38, "div");
                    b.AddAttribute(39, "class", "nx-folder-new");
                    b.OpenComponent<MudTextField<string>>(40);
                    b.AddComponentParameter(41, "Label", "Nombre de la carpeta nueva");
                    b.AddComponentParameter(42, "Variant", Variant.Outlined);
                    b.AddComponentParameter(43, "Margin", Margin.Dense);
                    b.AddComponentParameter(44, "AutoFocus", true);
                    // Immediate makes ValueChanged fire on each keystroke, so _newName is current
                    // when Enter is pressed and when the Crear button's Disabled state is
                    // computed.
                    b.AddComponentParameter(45, "Immediate", true);
                    b.AddComponentParameter(46, "Class", "nx-no-enter");
                    b.AddComponentParameter(47, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewKey));
                    b.AddComponentParameter(48, "Value", _newName);
                    b.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newName = value));
                    b.CloseComponent();
                    b.AddMarkupContent(50, " ");
                    b.OpenComponent<MudButton>(51);
                    b.AddComponentParameter(52, "Variant", Variant.Outlined);
                    b.AddComponentParameter(53, "Color", Color.Primary);
                    b.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
                    // Mirrors the blank-name guard in CreateAsync.
                    b.AddComponentParameter(55, "Disabled", string.IsNullOrWhiteSpace(_newName));
                    b.AddComponentParameter(56, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Crear")));
                    b.CloseComponent();
                    b.AddMarkupContent(57, " ");
                    b.OpenComponent<MudButton>(58);
                    b.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _creating = false));
                    b.AddComponentParameter(60, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancelar")));
                    b.CloseComponent();
                    b.CloseElement();
                }
                else
                {
                    b.OpenComponent<MudButton>(61);
                    b.AddComponentParameter(62, "Variant", Variant.Text);
                    b.AddComponentParameter(63, "Color", Color.Primary);
                    b.AddComponentParameter(64, "StartIcon", CreateFolderIcon);
                    b.AddComponentParameter(65, "Class", "mt-1");
                    b.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        _creating = true;
                        // Each opening resets the name to SuggestedName and discards text typed
                        // earlier.
                        _newName = SuggestedName;
                    }));
                    b.AddComponentParameter(67, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Nueva carpeta")));
                    b.CloseComponent();
                }
            }

            b.OpenComponent<ErrorNotice>(68);
            // Always rendered, and receives null once an action clears the error.
            b.AddComponentParameter(69, "Message", _error);
            b.CloseComponent();
        }

        private void RenderActions(RenderTreeBuilder b)
        {
            b.OpenComponent<MudButton>(0);
            // Dismisses the dialog as cancelled, without a path.
            b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancelar")));
            b.CloseComponent();
            b.AddMarkupContent(3, " ");
            b.OpenComponent<MudButton>(4);
            b.AddComponentParameter(5, "Variant", Variant.Filled);
            b.AddComponentParameter(6, "Color", Color.Primary);
            // Same condition as in Choose, so the button is enabled only while a real folder is
            // open.
            b.AddComponentParameter(7, "Disabled", _listing?.Path == null);
            b.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Choose));
            b.AddComponentParameter(9, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Elegir esta carpeta")));
            b.CloseComponent();
        }
    }
}
