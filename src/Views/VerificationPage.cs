/*
 * Builds a form for applying for a verified badge and sends it through the account service.
 * RenderAsync loads the profile, shows only a prompt card when the email is unverified, and
 * otherwise adds the fields, a proof-image list and a consent box to the screen body. Picked
 * images live in a page-level list that the nested RenderFiles redraws after each add or remove.
 * SubmitAsync reads every field plus that list, submits it, then clears the attachments and some
 * fields. Picking and submitting run through the screen's RunAsync, which supplies the id and
 * cancellation token.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace QualeRen.Windows.Views;

/// <summary>Verified badge applications.</summary>
[Bindable]
public sealed class VerificationPage : Page
{
    private readonly AccountScreen _screen;
    private readonly AppServices _services = App.CurrentApp.Services;
    /// <summary>
    /// Kept on the page rather than inside RenderAsync, so its contents outlive any single
    /// RenderAsync call.
    /// </summary>
    private readonly List<ProfileImage.PickedProofFile> _proofFiles = new();

    public VerificationPage()
    {
        _screen = new AccountScreen(
            this,
            _services,
            T("Identity Verification", "身份认证申请", "Solicitud de verificación"),
            T("Apply for a verified badge displayed beside your name across discussions and your public profile.", "申请显示在名字与公开主页旁的身份认证徽章。", "Solicita una insignia verificada junto a tu nombre en debates y tu perfil público."),
            RenderAsync,
            T("VERIFIED BADGE", "认证徽章", "INSIGNIA VERIFICADA"),
            780);
        // The back button only asks navigation to go back and completes at once.
        _screen.HeaderActions.Children.Add(NativeForms.Button(T("← Back", "← 返回", "← Volver"), () => { _services.Navigation.GoBack(); return Task.CompletedTask; }, false));
    }

    /// <summary>
    /// Returns the English, Chinese or Spanish text according to the current language setting; the
    /// arguments always come in that order.
    /// </summary>
    private string T(string en, string zh, string es) =>
        UiText.Pick(_services.Settings.Language, en, zh, es);

    private async Task RenderAsync(CancellationToken token)
    {
        // When RequireSignIn returns false, nothing is added to the body and no profile is loaded.
        if (!_screen.RequireSignIn()) return;
        var profile = await _services.Account.ProfileAsync(_screen.AccountId, token);

        // An unverified email shows only a card linking to the security settings, and the method
        // returns before the form is built.
        if (!profile.EmailVerified)
        {
            _screen.Body.Children.Add(NativeForms.Card(
                T("Verify your email first", "请先验证绑定邮箱", "Verifica tu correo primero"),
                NativeForms.Text(T("Your account email must be verified before submitting a badge application.", "提交身份认证申请前，请先在「账号与安全」中完成邮箱验证。", "Debes verificar el correo de tu cuenta antes de enviar la solicitud."), "BodyMutedText"),
                NativeForms.Button(T("Open Account & Security", "前往账号与安全", "Ir a Cuenta y seguridad"), () => { _services.Navigation.ShowSettings("security"); return Task.CompletedTask; }, primary: true)));
            return;
        }

        // An already verified user sees the current badge but falls through to the form, so they
        // can submit an updated application.
        if (profile.Verified)
        {
            _screen.Body.Children.Add(NativeForms.Card(
                T("Verified badge active", "已拥有认证徽章", "Insignia verificada activa"),
                NativeForms.Row(NativeForms.Pill(profile.Verification ?? "✓", true, false)),
                NativeForms.Text(T("You may submit an updated application below if your affiliation or title has changed.", "如果机构职务或头衔发生变化，可在下方提交更新申请。", "Puedes enviar una solicitud actualizada si tu afiliación o cargo cambió."), "BodyMutedText")));
        }

        var realName = NativeForms.Field(T("Full name or organization name", "真实姓名或机构全称", "Nombre completo u organización"), profile.Name, 60);
        var categoryBox = new ComboBox
        {
            Header = T("Category", "认证类别", "Categoría"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(12)
        };
        // Each item pairs a fixed tag, which is what gets submitted, with a label in the current
        // language.
        foreach ((string tag, string label) in new[]
        {
            ("academic", T("Academic: PhD student, researcher or professor", "学术：高校博士生、研究员或教授", "Académico: doctorando, investigador o profesor")),
            ("executive", T("Business: company founder or executive", "企业：公司创始人或高管", "Empresa: fundador o directivo")),
            ("official", T("Official account of an organization", "机构或组织官方账号", "Cuenta oficial de una organización")),
            ("creator", T("Established creator on another platform", "知名科普或教育创作者", "Creador reconocido en otra plataforma")),
            ("other", T("Other", "其他", "Otro"))
        })
        {
            categoryBox.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }
        // The first item, the academic category, is selected by default.
        categoryBox.SelectedIndex = 0;

        var requestedTitle = NativeForms.Field(T("Requested badge title (optional, up to 80 characters)", "希望展示的认证头衔（选填，最多 80 字）", "Título deseado en la insignia (opcional, máx. 80 caracteres)"), "", 80, T("e.g., Physics Researcher", "例如：物理学研究员", "p. ej., Investigador en Física"));
        var achievements = new TextBox
        {
            Header = T("Background & achievements (5–3,000 characters)", "背景与成就说明（5–3000 字）", "Trayectoria y logros (5–3000 caracteres)"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 110,
            MaxLength = 3000,
            Style = NativeForms.Style("FieldBoxStyle")
        };
        var links = new TextBox
        {
            Header = T("Proof links (up to 5 http/https URLs, one per line)", "证明链接（最多 5 条 http/https 网址，每行一条）", "Enlaces de prueba (hasta 5 URLs http/https, una por línea)"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 76,
            MaxLength = 2_000,
            PlaceholderText = "https://...",
            Style = NativeForms.Style("FieldBoxStyle")
        };

        // Image attachments. Up to 3 image files (<= 5 MB each),
        // selected through a native picker.
        var filesPanel = new StackPanel { Spacing = 6 };
        // Clears the panel and rebuilds it from the list on every call. An empty list shows a hint
        // line instead of rows.
        void RenderFiles()
        {
            filesPanel.Children.Clear();
            if (_proofFiles.Count == 0)
            {
                filesPanel.Children.Add(NativeForms.Text(T("No proof images attached (optional if links are provided).", "暂未添加证明图片（若已填写证明链接则选填）。", "Sin imágenes adjuntas (opcional si incluyes enlaces)."), "MetaText"));
                return;
            }
            for (int index = 0; index < _proofFiles.Count; index++)
            {
                // Copies the loop counter because the C# for-loop variable is shared by every
                // closure. Without the copy, each Remove button would see the final value of
                // index.
                int idx = index;
                var picked = _proofFiles[index];
                filesPanel.Children.Add(NativeForms.Row(
                    NativeForms.Pill($"{picked.FileName} ({Format.Bytes(picked.Bytes.Length)})"),
                    NativeForms.Button(T("Remove", "移除", "Quitar"), () => { _proofFiles.RemoveAt(idx); RenderFiles(); return Task.CompletedTask; })));
            }
        }

        RenderFiles();
        var attachBtn = NativeForms.Button(T("Attach proof image (max 3, <= 5 MB)", "添加证明图片（最多 3 张，<= 5 MB）", "Adjuntar imagen de prueba (máx. 3, <= 5 MB)"), async () =>
        {
            // The three-image limit is checked before the picker opens. At the limit a status
            // message is shown and no picker appears.
            if (_proofFiles.Count >= 3)
            {
                _screen.Status(T("At most 3 proof images may be attached.", "最多可上传 3 张证明图片。", "Se permiten hasta 3 imágenes."), true);
                return;
            }
            await _screen.RunAsync(async (_, ct) =>
            {
                var picked = await ProfileImage.PickProofImageAsync(_services.Settings.Language, ct);
                // A null result adds nothing and leaves the panel unchanged.
                if (picked != null) { _proofFiles.Add(picked); RenderFiles(); }
            });
        });

        var consentCheck = new CheckBox
        {
            Content = T("I confirm that the identity details and supporting materials above are accurate.", "我确认以上填写的身份信息与证明材料真实有效。", "Confirmo que los datos y materiales adjuntos son auténticos.")
        };

        async Task SubmitAsync(string id, CancellationToken ct)
        {
            // Throws before anything is sent when consent is not ticked, so no request goes out.
            if (consentCheck.IsChecked != true)
                throw new ArgumentException(T("Please confirm that your application details are true.", "请先勾选确认提交的信息真实有效。", "Confirma primero que la información es auténtica."));

            // Uses the "other" tag when nothing is selected or the selected item's tag is not a
            // string.
            string selectedCategory = (categoryBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "other";
            // Flattens each picked file to its name, content type and bytes for the service call.
            var payloadFiles = _proofFiles
                .Select(f => (f.FileName, f.ContentType, f.Bytes))
                .ToArray();

            await _services.Account.SubmitVerificationAsync(
                id,
                realName.Text,
                selectedCategory,
                requestedTitle.Text,
                achievements.Text,
                links.Text,
                payloadFiles,
                ct);

            // These resets run only if the submit call did not throw. The name, category and
            // requested title are kept, while attachments, achievements, links and consent are
            // cleared.
            _proofFiles.Clear();
            RenderFiles();
            achievements.Text = "";
            links.Text = "";
            consentCheck.IsChecked = false;
            _screen.Status(T("Verification application submitted. You will receive a system notice once reviewed.", "认证申请已提交，审核结果将通过系统通知告知。", "Solicitud enviada. Recibirás un aviso cuando sea revisada."), false);
        }

        _screen.Body.Children.Add(NativeForms.Card(
            T("Application Details", "申请资料", "Detalles de la solicitud"),
            realName, categoryBox, requestedTitle, achievements, links,
            NativeForms.Hairline(), attachBtn, filesPanel, consentCheck,
            NativeForms.Button(T("Submit application", "提交认证申请", "Enviar solicitud"), () => _screen.RunAsync(SubmitAsync), primary: true)));
    }
}
