/*
 * A Blazor dialog that creates or edits an entry shown on the display, with the markup built by
 * hand in BuildRenderTree. When Ad is null it is in create mode: PickAsync checks the chosen file,
 * compresses images into a JPEG in memory and builds a preview, and SaveAsync uploads that JPEG or
 * streams the video. When Ad is set, only the metadata fields can change and SaveAsync sends just
 * those. PickAsync and SaveAsync both run through the shared _file, _upload, _preview, _error and
 * _busy fields, which the render fragments read on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Alta o edición de una publicidad del visor: imagen (se comprime y
/// redimensiona al elegirla, para horizontal 1920×1080) o video (se guarda
/// tal cual viene).
/// </summary>
public class DisplayAdDialog : ComponentBase
{
    /// <summary>
    /// Upper limit for video uploads: 50 × 1024 × 1024 = 52,428,800 bytes. PickAsync checks it
    /// first, and SaveAsync passes it again as the largest size the read stream may have.
    /// </summary>
    const long MaxVideoBytes = 50L * 1024 * 1024;

    /// <summary>
    /// SVG path markup passed as the Icon parameter of FormSection, MudIcon and MudButton.
    /// </summary>
    const string FileIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19,19H3V7c0-0.55-0.45-1-1-1S1,6.45,1,7v12c0,1.1,0.9,2,2,2h16c0.55,0,1-0.45,1-1S19.55,19,19,19z\"/><path d=\"M21,4h-7l-1.41-1.41C12.21,2.21,11.7,2,11.17,2H7C5.9,2,5.01,2.9,5.01,4L5,15c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V6 C23,4.9,22.1,4,21,4z M18,13h-8c-0.41,0-0.65-0.47-0.4-0.8l1.38-1.83c0.2-0.27,0.6-0.27,0.8,0L13,12l2.22-2.97 c0.2-0.27,0.6-0.27,0.8,0l2.38,3.17C18.65,12.53,18.41,13,18,13z\"/></g></g>";
    const string MovieIcon = "<path d=\"M18 4l1.82 3.64c.08.16-.04.36-.22.36h-1.98c-.38 0-.73-.21-.89-.55L15 4h-2l1.82 3.64c.08.16-.04.36-.22.36h-1.98c-.38 0-.73-.21-.89-.55L10 4H8l1.82 3.64c.08.16-.04.36-.22.36H7.62c-.38 0-.73-.21-.9-.55L5 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V5c0-.55-.45-1-1-1h-3z\"/>";
    const string AddImageIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21.02 5H19V2.98c0-.54-.44-.98-.98-.98h-.03c-.55 0-.99.44-.99.98V5h-2.01c-.54 0-.98.44-.99.98v.03c0 .55.44.99.99.99H17v2.01c0 .54.44.99.99.98h.03c.54 0 .98-.44.98-.98V7h2.02c.54 0 .98-.44.98-.98v-.04c0-.54-.44-.98-.98-.98zM16 9.01V8h-1.01c-.53 0-1.03-.21-1.41-.58-.37-.38-.58-.88-.58-1.44 0-.36.1-.69.27-.98H5c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2v-8.28c-.3.17-.64.28-1.02.28-1.09-.01-1.98-.9-1.98-1.99zM15.96 19H6c-.41 0-.65-.47-.4-.8l1.98-2.63c.21-.28.62-.26.82.02L10 18l2.61-3.48c.2-.26.59-.27.79-.01l2.95 3.68c.26.33.03.81-.39.81z\"/>";
    const string UploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 16h4c.55 0 1-.45 1-1v-5h1.59c.89 0 1.34-1.08.71-1.71L12.71 3.7c-.39-.39-1.02-.39-1.41 0L6.71 8.29c-.63.63-.19 1.71.7 1.71H9v5c0 .55.45 1 1 1zm-4 2h12c.55 0 1 .45 1 1s-.45 1-1 1H6c-.55 0-1-.45-1-1s.45-1 1-1z\"/>";
    const string DisplayIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18c0 .55.45 1 1 1h5v-2H4c-.55 0-1 .45-1 1zM3 6c0 .55.45 1 1 1h9V5H4c-.55 0-1 .45-1 1zm10 14v-1h7c.55 0 1-.45 1-1s-.45-1-1-1h-7v-1c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1s1-.45 1-1zM7 10v1H4c-.55 0-1 .45-1 1s.45 1 1 1h3v1c0 .55.45 1 1 1s1-.45 1-1v-4c0-.55-.45-1-1-1s-1 .45-1 1zm14 2c0-.55-.45-1-1-1h-9v2h9c.55 0 1-.45 1-1zm-5-3c.55 0 1-.45 1-1V7h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V4c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1z\"/>";

    /// <summary>
    /// The enclosing MudBlazor dialog. SaveAsync, Cancel and the delete callback close it through
    /// this instance.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] BrowserFiles Files { get; set; } = null!;
    [Inject] IDisplayAdsClient Ads { get; set; } = null!;

    /// <summary>
    /// Null means create mode, which shows the file picker. A non-null Ad means edit mode, where
    /// the file is fixed and the delete button appears.
    /// </summary>
    [Parameter] public DisplayAdDto? Ad { get; set; }
    /// <summary>
    /// Each branch becomes one option of the branch select, after the fixed "all branches" option.
    /// The default empty array leaves only that option.
    /// </summary>
    [Parameter] public IReadOnlyList<BranchDto> Branches { get; set; } = Array.Empty<BranchDto>();

    string _title = string.Empty;
    /// <summary>
    /// Display time in seconds for images. New ads start at 8, and SaveAsync also sends 8 for every
    /// video.
    /// </summary>
    int _seconds = 8;
    /// <summary>
    /// Guid.Empty stands for "all branches". It is the value of the first select option, and
    /// SaveAsync turns it into a null BranchId.
    /// </summary>
    Guid _branch = Guid.Empty;
    bool _active = true;

    /// <summary>
    /// The file accepted by PickAsync. It is null when nothing is picked or when compression
    /// failed.
    /// </summary>
    IBrowserFile? _file;
    /// <summary>
    /// The compressed JPEG of a picked image. It stays null for videos, and SaveAsync uses that to
    /// choose between uploading this buffer and streaming _file.
    /// </summary>
    MemoryStream? _upload;
    string? _uploadName;
    string? _preview;
    string? _error;
    /// <summary>
    /// True while compression or saving runs. The pick, Cancel and Save buttons are disabled then,
    /// and Save shows a spinner.
    /// </summary>
    bool _busy;

    /// <summary>
    /// An existing ad's stored kind takes precedence. Otherwise the kind comes from the picked
    /// file's name, and it is null when nothing is picked, so the seconds field stays numeric.
    /// </summary>
    DisplayAdKind? Kind => Ad?.Kind ?? (_file is null ? null : DisplayAdRules.KindOf(_file.Name));

    protected override void OnInitialized()
    {
        // In create mode the field defaults above are kept. In edit mode they are filled from Ad,
        // and the form only ever edits these copies.
        if (Ad is not { } a) return;
        _title = a.Title;
        _seconds = a.DurationSeconds;
        // A null BranchId (all branches) becomes Guid.Empty so the select can show the "all
        // branches" option.
        _branch = a.BranchId ?? Guid.Empty;
        _active = a.IsActive;
    }

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB with a floor of 1, so 500 bytes gives 500/1024 = 0
    /// and is shown as "1 KB". From 1 MiB up it is shown in MB with one decimal, so 3,670,016 bytes
    /// becomes "3.5 MB".
    /// </summary>
    static string SizeLabel(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / 1024.0 / 1024.0:0.0} MB";

    async Task PickAsync(IBrowserFile? file)
    {
        // Clearing the picker raises a null file, which leaves the current selection as it is.
        if (file is null) return;
        // All state from the previous pick is cleared before the checks, so a rejected file leaves
        // no stale preview, buffer or file behind.
        _error = null;
        _preview = null;
        _upload = null;
        _file = null;
        var kind = DisplayAdRules.KindOf(file.Name);
        // A null kind means the name has no supported extension. The file is rejected and _file
        // stays null.
        if (kind is null)
        {
            _error = "Imágenes JPG, PNG o WEBP de hasta 5 MB; videos MP4 o WEBM de hasta 50 MB.";
            return;
        }
        // The video size limit is checked here. Images are not size-checked because they are
        // recompressed below.
        if (kind == DisplayAdKind.Video && file.Size > MaxVideoBytes)
        {
            _error = "El video es muy pesado (máximo 50 MB). Use uno más corto.";
            return;
        }
        _file = file;
        // A name typed by the user is kept. Only an empty title takes the file name without its
        // extension, so "promo.mp4" gives "promo".
        if (string.IsNullOrWhiteSpace(_title))
            _title = Path.GetFileNameWithoutExtension(file.Name);
        // Videos stop here with _upload still null, so SaveAsync later streams the original file.
        if (kind != DisplayAdKind.Image) return;
        // _file is already set while compression runs and _preview is still null, so the thumbnail
        // shows the video icon until the preview is ready.
        _busy = true;
        try
        {
            // The compressed stream replaces the picked file as the upload body. compressImage
            // returns a JPEG, so its name is forced to .jpg. For example, "promo.png" becomes
            // "promo.jpg".
            _upload = await Files.CompressImageAsync(file, 1920, 0.85);
            _uploadName = Path.GetFileNameWithoutExtension(file.Name) + ".jpg";
            // The same JPEG bytes are base64-encoded into a data URL, and BuildFileSection shows
            // it as the thumbnail preview.
            _preview = "data:image/jpeg;base64," + Convert.ToBase64String(_upload.ToArray());
        }
        catch (Exception ex) when (ex is IOException or Microsoft.JSInterop.JSException or InvalidOperationException)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
            // _file is cleared so Save shows "choose a file" instead of uploading an image that
            // could not be read.
            _file = null;
        }
        finally { _busy = false; }
    }

    async Task SaveAsync()
    {
        // The previous error is cleared so only the result of this attempt is shown.
        _error = null;
        if (string.IsNullOrWhiteSpace(_title))
        {
            _error = "Póngale un nombre a la publicidad.";
            return;
        }
        // For a video the duration sent is always 8, whatever _seconds holds.
        var request = new SaveDisplayAdRequest(
            _title.Trim(),
            Kind == DisplayAdKind.Video ? 8 : _seconds,
            _active,
            _branch == Guid.Empty ? null : _branch);
        _busy = true;
        try
        {
            // In edit mode only the metadata is sent. The file cannot change here, and the delete
            // button is the only other action.
            if (Ad is not null)
            {
                await Ads.SaveDisplayAdAsync(Ad.Id, request);
            }
            else if (_upload is not null)
            {
                // The upload closes the stream it sends, so it gets a copy and _upload stays
                // readable for the size label and a retry.
                await Ads.UploadDisplayAdAsync(new MemoryStream(_upload.ToArray()), _uploadName!, request);
            }
            else if (_file is not null)
            {
                // The browser stream is opened with the 50 MB limit and disposed after the upload,
                // whether it succeeds or fails.
                await using var stream = _file.OpenReadStream(maxAllowedSize: MaxVideoBytes);
                await Ads.UploadDisplayAdAsync(stream, _file.Name, request);
            }
            else
            {
                // Neither a buffer nor a file exists: nothing was picked, or the pick was rejected
                // or failed.
                _error = "Elija la imagen o el video.";
                return;
            }
            // The dialog closes only after a successful call. On ApiException or IOException it
            // stays open with the message shown, so the user can try again.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        catch (IOException ex) { _error = "No se pudo leer el archivo: " + ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The content and actions are passed as delegates, so they are rebuilt on each render of
        // this component and always read the current field values.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)BuildContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    void BuildContent(RenderTreeBuilder b)
    {
        b.OpenComponent<DirtyGuard>(0);
        b.CloseComponent();

        b.OpenComponent<FormSection>(1);
        b.AddComponentParameter(2, "Title", "Archivo");
        b.AddComponentParameter(3, "Icon", FileIcon);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildFileSection);
        b.CloseComponent();

        b.OpenComponent<FormSection>(5);
        b.AddComponentParameter(6, "Title", "Cómo se muestra");
        b.AddComponentParameter(7, "Icon", DisplayIcon);
        b.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildDisplaySection);
        b.CloseComponent();

        // Receives _error on every render. It is null when there is no error.
        b.OpenComponent<ErrorNotice>(9);
        b.AddComponentParameter(10, "Message", _error);
        b.CloseComponent();
    }

    void BuildFileSection(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-ad-pick");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "nx-ad-thumb large");
        // Thumbnail choice, in order: a fresh preview, the stored image of an existing image ad, a
        // video element for any other existing ad, and otherwise an icon.
        if (_preview is not null)
        {
            b.OpenElement(4, "img");
            b.AddAttribute(5, "src", _preview);
            b.AddAttribute(6, "alt");
            b.CloseElement();
        }
        else if (Ad is { Kind: DisplayAdKind.Image } image)
        {
            b.OpenElement(7, "img");
            // The ad's Id and Version are both passed to DisplayAdFileUrl to build the source
            // address.
            b.AddAttribute(8, "src", Ads.DisplayAdFileUrl(image.Id, image.Version));
            b.AddAttribute(9, "alt");
            b.CloseElement();
        }
        else if (Ad is { } video)
        {
            b.OpenElement(10, "video");
            b.AddAttribute(11, "src", Ads.DisplayAdFileUrl(video.Id, video.Version));
            b.AddAttribute(12, "muted");
            b.AddAttribute(13, "preload", "metadata");
            b.CloseElement();
        }
        else
        {
            b.OpenComponent<MudIcon>(14);
            // A picked file without a preview means a video was picked, or an image is still being
            // compressed, so the video icon is shown.
            b.AddComponentParameter(15, "Icon", _file is null ? AddImageIcon : MovieIcon);
            b.AddComponentParameter(16, "Size", Size.Large);
            b.CloseComponent();
        }
        b.CloseElement();

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "d-flex flex-column gap-1");
        // The file picker is shown only in create mode. Editing shows the stored kind and size
        // instead.
        if (Ad is null)
        {
            b.OpenComponent<MudFileUpload<IBrowserFile>>(19);
            b.AddComponentParameter(20, "Accept", ".jpg,.jpeg,.png,.webp,.mp4,.webm,image/jpeg,image/png,image/webp,video/mp4,video/webm");
            // Each file chosen is handed to PickAsync.
            b.AddComponentParameter(21, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, PickAsync));
            b.AddComponentParameter(22, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)PickButton);
            b.CloseComponent();

            if (_file is { } picked)
            {
                b.OpenComponent<MudText>(23);
                b.AddComponentParameter(24, "Typo", Typo.body2);
                b.AddComponentParameter(25, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(0, "b");
                    c.AddContent(1, picked.Name);
                    c.CloseElement();
                    c.AddContent(2, " · ");
                    // For a compressed image the size of the JPEG is shown, which can differ from
                    // the original file's size.
                    c.AddContent(3, SizeLabel(_upload?.Length ?? picked.Size));
                }));
                b.CloseComponent();
            }

            b.OpenComponent<MudText>(26);
            b.AddComponentParameter(27, "Typo", Typo.caption);
            b.AddComponentParameter(28, "Class", "nx-text-muted");
            b.AddComponentParameter(29, "ChildContent", (RenderFragment)(c =>
                c.AddContent(0, "Imágenes JPG, PNG o WEBP de hasta 5 MB; videos MP4 o WEBM de hasta 50 MB. Ideal: horizontal 1920 × 1080.")));
            b.CloseComponent();
        }
        else
        {
            // Ad is copied into a local that the lambda captures, so the lambda uses the value
            // read during this render.
            var ad = Ad;
            b.OpenComponent<MudText>(30);
            b.AddComponentParameter(31, "Typo", Typo.body2);
            b.AddComponentParameter(32, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenElement(0, "b");
                c.AddContent(1, ad.Kind == DisplayAdKind.Video ? "Video" : "Imagen");
                c.CloseElement();
                c.AddContent(2, " · ");
                c.AddContent(3, SizeLabel(ad.SizeBytes));
            }));
            b.CloseComponent();

            b.OpenComponent<MudText>(33);
            b.AddComponentParameter(34, "Typo", Typo.caption);
            b.AddComponentParameter(35, "Class", "nx-text-muted");
            b.AddComponentParameter(36, "ChildContent", (RenderFragment)(c =>
                c.AddContent(0, "Para cambiar el archivo, elimine esta publicidad y suba la nueva.")));
            b.CloseComponent();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Replaces the upload control's default content with a button that opens the control's own
    /// file picker. It is disabled while _busy is set, and its label changes once a file is picked.
    /// </summary>
    RenderFragment PickButton(MudFileUpload<IBrowserFile> upload) => b =>
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "StartIcon", UploadIcon);
        b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, upload.OpenFilePickerAsync));
        b.AddComponentParameter(5, "Disabled", _busy);
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(c =>
            c.AddContent(0, _file is null ? "Elegir imagen o video *" : "Cambiar archivo")));
        b.CloseComponent();
    };

    void BuildDisplaySection(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
        {
            AddItem(grid, 0, false, BuildTitleField);
            AddItem(grid, 10, true, BuildSecondsField);
            AddItem(grid, 20, true, BuildBranchField);
            AddItem(grid, 30, false, BuildActiveField);
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Each call uses the numbers sequence to sequence + 3, which is why the callers space their
    /// calls 10 apart. For example, sequence 10 uses 10, 11, 12 and 13. When half is false,
    /// sequence + 2 is skipped but stays reserved.
    /// </summary>
    static void AddItem(RenderTreeBuilder b, int sequence, bool half, RenderFragment content)
    {
        b.OpenComponent<MudItem>(sequence);
        // Full width on extra-small screens. Half items take 6 of 12 columns from the sm
        // breakpoint up.
        b.AddComponentParameter(sequence + 1, "xs", 12);
        if (half) b.AddComponentParameter(sequence + 2, "sm", 6);
        b.AddComponentParameter(sequence + 3, "ChildContent", content);
        b.CloseComponent();
    }

    void BuildTitleField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Margin", Margin.Dense);
        b.AddComponentParameter(3, "Label", "Nombre");
        b.AddComponentParameter(4, "Required", true);
        b.AddComponentParameter(5, "RequiredError", "Obligatorio");
        b.AddComponentParameter(6, "MaxLength", 80);
        b.AddComponentParameter(7, "Placeholder", "Promoción de temporada");
        b.AddComponentParameter(8, "Value", _title);
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _title = value));
        b.CloseComponent();
    }

    void BuildSecondsField(RenderTreeBuilder b)
    {
        // Videos get a read-only text field instead of a number field, because SaveAsync ignores
        // _seconds for them. The two branches use separate sequence numbers, 0–5 and 6–15.
        if (Kind == DisplayAdKind.Video)
        {
            b.OpenComponent<MudTextField<string>>(0);
            b.AddComponentParameter(1, "Variant", Variant.Outlined);
            b.AddComponentParameter(2, "Margin", Margin.Dense);
            b.AddComponentParameter(3, "Value", "Completo");
            b.AddComponentParameter(4, "Label", "Tiempo en pantalla (sin sonido)");
            b.AddComponentParameter(5, "ReadOnly", true);
            b.CloseComponent();
            return;
        }
        b.OpenComponent<MudNumericField<int>>(6);
        b.AddComponentParameter(7, "Variant", Variant.Outlined);
        b.AddComponentParameter(8, "Margin", Margin.Dense);
        b.AddComponentParameter(9, "Label", "Tiempo en pantalla (3 a 120 s)");
        b.AddComponentParameter(10, "Required", true);
        b.AddComponentParameter(11, "RequiredError", "Obligatorio");
        // The 3 to 120 range is enforced by the field. SaveAsync does not check _seconds again.
        b.AddComponentParameter(12, "Min", 3);
        b.AddComponentParameter(13, "Max", 120);
        b.AddComponentParameter(14, "Value", _seconds);
        b.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _seconds = value));
        b.CloseComponent();
    }

    void BuildBranchField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<Guid>>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Margin", Margin.Dense);
        b.AddComponentParameter(3, "Label", "Sucursal");
        b.AddComponentParameter(4, "Value", _branch);
        b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => _branch = value));
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(items =>
        {
            // The first option has the value Guid.Empty, which SaveAsync saves as null, meaning
            // all branches.
            items.OpenComponent<MudSelectItem<Guid>>(0);
            items.AddComponentParameter(1, "Value", Guid.Empty);
            items.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Todas las sucursales")));
            items.CloseComponent();
            foreach (var branch in Branches)
            {
                items.OpenComponent<MudSelectItem<Guid>>(3);
                items.AddComponentParameter(4, "Value", branch.Id);
                items.AddComponentParameter(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, branch.Name)));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();
    }

    void BuildActiveField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSwitch<bool>>(0);
        b.AddComponentParameter(1, "Color", Color.Primary);
        b.AddComponentParameter(2, "Label", "Mostrar en el visor");
        b.AddComponentParameter(3, "Value", _active);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _active = value));
        b.CloseComponent();
    }

    void BuildActions(RenderTreeBuilder b)
    {
        // Delete is offered only for an existing ad.
        if (Ad is not null)
        {
            b.OpenComponent<DeleteDialogButton>(0);
            b.AddComponentParameter(1, "Kind", MasterKind.DisplayAd);
            b.AddComponentParameter(2, "Id", Ad.Id);
            b.AddComponentParameter(3, "Name", "la publicidad " + Ad.Title);
            // A deletion closes the dialog with "eliminado" instead of true, so the caller can
            // tell a deletion from a save.
            b.AddComponentParameter(4, "OnDeleted", EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok("eliminado"))));
            b.CloseComponent();
        }

        b.OpenComponent<MudButton>(5);
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(7, "Disabled", _busy);
        b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancelar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(9);
        b.AddComponentParameter(10, "Variant", Variant.Filled);
        b.AddComponentParameter(11, "Color", Color.Primary);
        b.AddComponentParameter(12, "Disabled", _busy);
        b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddComponentParameter(14, "ChildContent", (RenderFragment)(c =>
        {
            // The spinner shows while _busy is set, next to the label: "Subir" in create mode,
            // "Guardar" in edit mode.
            if (_busy)
            {
                c.OpenComponent<MudProgressCircular>(0);
                c.AddComponentParameter(1, "Size", Size.Small);
                c.AddComponentParameter(2, "Indeterminate", true);
                c.AddComponentParameter(3, "Class", "mr-2");
                c.CloseComponent();
            }
            c.AddContent(4, Ad is null ? "Subir" : "Guardar");
        }));
        b.CloseComponent();
    }
}
