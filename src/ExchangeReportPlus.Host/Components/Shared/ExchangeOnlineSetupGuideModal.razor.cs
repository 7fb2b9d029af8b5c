/*
 * Renders a modal dialog of setup instructions for connecting an Exchange Online tenant, built
 * with direct RenderTreeBuilder calls instead of a template. BuildRenderTree passes AppModal the
 * open flag, a change callback, a title, a size and two fragments. The body fragment renders the
 * intro and five numbered sections, in order, inside one wrapper div; the footer fragment renders
 * a single Close button. Most content is literal HTML strings, and elements that need ProductName
 * inserted as encoded text are opened by hand through OpenScoped. The parent owns the open state,
 * and this component only reports changes through IsOpenChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Shared;

public class ExchangeOnlineSetupGuideModal : ComponentBase
{
    /// <summary>
    /// Inserted with AddContent, so it is HTML-encoded. The literal markup strings never contain
    /// the name, so changing this value updates every place it appears.
    /// </summary>
    private const string ProductName = "ReportEx";
    /// <summary>
    /// Added as a valueless attribute to each hand-built element. The literal markup strings carry
    /// the same name inline, so both kinds of content stay marked alike; changing it here without
    /// changing those strings would split them.
    /// </summary>
    private const string ScopeAttribute = "b-h9y9k8bwwc";
    /// <summary>
    /// Must match the class literal written inside the markup-string lists in RenderPermissionSteps
    /// and RenderCertificateSteps, or the lists will look different.
    /// </summary>
    private const string ListClass = "font-size-sm text-dark-50 mb-6 pl-4";
    /// <summary>
    /// Whitespace text nodes placed between hand-built list items and sections. They give the
    /// output the same line breaks and indentation that the literal markup strings carry inline.
    /// </summary>
    private const string ItemBreak = "\r\n                ";
    private const string SectionBreak = "\r\n            ";

    /// <summary>
    /// Together with IsOpenChanged, this follows the Value/ValueChanged naming pair, so a parent
    /// can bind the flag two ways.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// Forwards AppModal's reported open state to the parent unchanged. This component never stores
    /// the value itself.
    /// </summary>
    private Task OnIsOpenChanged(bool open) => IsOpenChanged.InvokeAsync(open);

    /// <summary>
    /// Reports false rather than toggling, so the button always closes the modal, whatever the
    /// current value is.
    /// </summary>
    private Task Close() => IsOpenChanged.InvokeAsync(false);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        // Creating the callback with this as receiver makes this component re-render after the
        // parent's handler has run.
        builder.AddComponentParameter(2, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, OnIsOpenChanged));
        // Parameter names are passed as strings, so they must match AppModal's parameter names
        // exactly; a mismatch is only found at runtime.
        builder.AddComponentParameter(3, "Title", "Exchange Online Setup Instructions");
        builder.AddComponentParameter(4, "Size", "lg");
        // The cast is required because AddComponentParameter takes object, and a method group
        // can't convert to object without a delegate type.
        builder.AddComponentParameter(5, "BodyContent", (RenderFragment)RenderBody);
        builder.AddComponentParameter(6, "FooterContent", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reserves three sequence numbers: the tag at sequence, the class at sequence+1 and the scope
    /// attribute at sequence+2. The caller starts its next frame at sequence+3 and must close the
    /// element itself.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string tag, string? cssClass = null)
    {
        builder.OpenElement(sequence, tag);
        // With no class, sequence+1 is simply skipped. Sequence numbers need only increase, not be
        // contiguous.
        if (cssClass is not null)
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
        }
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    /// <summary>
    /// Uses ten sequence numbers starting at sequence. For example, a call with 36 places the li at
    /// 36–38, before at 39, the em at 40–42 (41 unused), ProductName at 43, after at 44 and
    /// optional markup at 45. The caller then continues at 46.
    /// </summary>
    private static void RenderProductExampleItem(RenderTreeBuilder builder, int sequence, string before, string after, string? afterMarkup = null)
    {
        OpenScoped(builder, sequence, "li", "mb-2");
        builder.AddContent(sequence + 3, before);
        OpenScoped(builder, sequence + 4, "em");
        builder.AddContent(sequence + 7, ProductName);
        builder.CloseElement();
        builder.AddContent(sequence + 8, after);
        if (afterMarkup is not null)
        {
            // Raw HTML that follows the plain after text, for trailing content that needs tags
            // such as strong.
            builder.AddMarkupContent(sequence + 9, afterMarkup);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each section renderer uses its own fixed, increasing block of sequence numbers (10s, 30s,
    /// 60s, 70s–100s, 110, 120s). The diff can then match frames to the same source position on
    /// every render. New content must take unused numbers in order.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 0, "div", "erp-exo-setup-guide");
        RenderIntro(builder);
        RenderRegistrationSteps(builder);
        RenderPermissionSteps(builder);
        RenderRoleSteps(builder);
        RenderCertificateSteps(builder);
        RenderConnectSteps(builder);
        builder.CloseElement();
    }

    private static void RenderIntro(RenderTreeBuilder builder)
    {
        // The paragraph uses 10–12, and its content starts at 13. The product name is inserted as
        // encoded text between two raw-markup pieces.
        OpenScoped(builder, 10, "p", "text-muted font-size-sm mb-5");
        builder.AddMarkupContent(13, "\r\n                Steps 1–3 require a Microsoft 365 / Entra administrator and are done in the\r\n                ");
        builder.AddMarkupContent(14, "<a href=\"https://entra.microsoft.com\" target=\"_blank\" rel=\"noopener\" b-h9y9k8bwwc>Microsoft Entra admin center</a>.\r\n                Steps 4–5 are completed here in ");
        builder.AddContent(15, ProductName);
        builder.AddMarkupContent(16, ". Certificate generation is handled by this\r\n                portal — you do not need PowerShell.\r\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n            ");
    }

    private static void RenderRegistrationSteps(RenderTreeBuilder builder)
    {
        // A literal heading is enough here because it contains no product name.
        builder.AddMarkupContent(30, "<h6 class=\"font-weight-bolder text-dark mb-3\" b-h9y9k8bwwc>1. Create an app registration</h6>" + SectionBreak);
        OpenScoped(builder, 31, "ol", ListClass);
        builder.AddMarkupContent(34, "<li class=\"mb-2\" b-h9y9k8bwwc>Sign in to the <a href=\"https://portal.azure.com/#view/Microsoft_AAD_IAM/ActiveDirectoryMenuBlade/~/RegisteredApps\" target=\"_blank\" rel=\"noopener\" b-h9y9k8bwwc>Microsoft Entra admin center</a> with a Global Administrator or Application Administrator account.</li>" + ItemBreak);
        builder.AddMarkupContent(35, "<li class=\"mb-2\" b-h9y9k8bwwc>Go to <strong b-h9y9k8bwwc>Identity</strong> → <strong b-h9y9k8bwwc>Applications</strong> → <strong b-h9y9k8bwwc>App registrations</strong> → <strong b-h9y9k8bwwc>New registration</strong>.</li>" + ItemBreak);
        // Takes sequence numbers 36–45 (see RenderProductExampleItem), which is why the following
        // break uses 46.
        RenderProductExampleItem(builder, 36, "Enter a name (for example, ", ").");
        builder.AddMarkupContent(46, ItemBreak);
        builder.AddMarkupContent(47, "<li class=\"mb-2\" b-h9y9k8bwwc>Select <strong b-h9y9k8bwwc>Accounts in this organizational directory only (Single tenant)</strong>.</li>" + ItemBreak);
        builder.AddMarkupContent(48, "<li class=\"mb-2\" b-h9y9k8bwwc>Leave Redirect URI empty — not required for certificate-based app-only access.</li>" + ItemBreak);
        builder.AddMarkupContent(49, "<li class=\"mb-2\" b-h9y9k8bwwc>Click <strong b-h9y9k8bwwc>Register</strong>.</li>" + ItemBreak);
        builder.AddMarkupContent(50, "<li class=\"mb-2\" b-h9y9k8bwwc>Copy the <strong b-h9y9k8bwwc>Application (client) ID</strong> — you will paste this into the <strong b-h9y9k8bwwc>Client ID</strong> field on the instance form.</li>" + ItemBreak);
        // The last item has no ItemBreak because the list closes immediately after it.
        builder.AddMarkupContent(51, "<li class=\"mb-2\" b-h9y9k8bwwc>Copy your tenant domain (for example, <code b-h9y9k8bwwc>contoso.onmicrosoft.com</code>) for the <strong b-h9y9k8bwwc>Tenant Name</strong> field.</li>");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n\r\n            ");
    }

    private static void RenderPermissionSteps(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(60, "<h6 class=\"font-weight-bolder text-dark mb-3\" b-h9y9k8bwwc>2. Assign API permissions</h6>" + SectionBreak);
        // The whole list is a single markup frame. Its ol class text must stay in step with
        // ListClass.
        builder.AddMarkupContent(61,
            "<ol class=\"font-size-sm text-dark-50 mb-6 pl-4\" b-h9y9k8bwwc><li class=\"mb-2\" b-h9y9k8bwwc>Open your app registration → <strong b-h9y9k8bwwc>API permissions</strong> → <strong b-h9y9k8bwwc>Add a permission</strong>.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc><strong b-h9y9k8bwwc>Exchange Online:</strong> choose <strong b-h9y9k8bwwc>APIs my organization uses</strong>, search for\r\n" +
            "                    <strong b-h9y9k8bwwc>Office 365 Exchange Online</strong>, select <strong b-h9y9k8bwwc>Application permissions</strong>,\r\n" +
            "                    check <strong b-h9y9k8bwwc>Exchange.ManageAsApp</strong>, then <strong b-h9y9k8bwwc>Add permissions</strong>.\r\n" +
            "                </li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc><strong b-h9y9k8bwwc>Microsoft Graph:</strong> <strong b-h9y9k8bwwc>Add a permission</strong> →\r\n" +
            "                    <strong b-h9y9k8bwwc>Microsoft Graph</strong> → <strong b-h9y9k8bwwc>Application permissions</strong>. Add\r\n" +
            "                    <strong b-h9y9k8bwwc>User.Read.All</strong>, <strong b-h9y9k8bwwc>Group.Read.All</strong>, <strong b-h9y9k8bwwc>Organization.Read.All</strong>, <strong b-h9y9k8bwwc>Reports.Read.All</strong>, and <strong b-h9y9k8bwwc>LicenseAssignment.Read.All</strong>, then\r\n" +
            "                    <strong b-h9y9k8bwwc>Add permissions</strong>.\r\n" +
            "                </li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Click <strong b-h9y9k8bwwc>Grant admin consent for [your tenant]</strong> and confirm. Both Exchange and Graph permissions should show a green check.</li></ol>" + SectionBreak);
        builder.AddMarkupContent(62,
            "<p class=\"font-size-sm text-muted mb-6\" b-h9y9k8bwwc><strong b-h9y9k8bwwc>LicenseAssignment.Read.All</strong> (or equivalent license read access via <strong b-h9y9k8bwwc>Organization.Read.All</strong> / <strong b-h9y9k8bwwc>User.Read.All</strong>)\r\n" +
            "                is used by the <strong b-h9y9k8bwwc>Licenses</strong> reports. If license reports return permission errors, add\r\n" +
            "                <strong b-h9y9k8bwwc>LicenseAssignment.Read.All</strong> and re-grant admin consent.\r\n" +
            "            </p>" + SectionBreak);
        builder.AddMarkupContent(63,
            "<p class=\"font-size-sm text-muted mb-6\" b-h9y9k8bwwc>\r\n" +
            "                Reference:\r\n" +
            "                <a href=\"https://learn.microsoft.com/en-us/powershell/exchange/app-only-auth-powershell-v2\" target=\"_blank\" rel=\"noopener\" b-h9y9k8bwwc>\r\n" +
            "                    App-only authentication for Exchange Online PowerShell\r\n" +
            "                </a></p>\r\n\r\n            ");
    }

    private static void RenderRoleSteps(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(70, "<h6 class=\"font-weight-bolder text-dark mb-3\" b-h9y9k8bwwc>3. Assign Exchange Administrator role (admin only)</h6>" + SectionBreak);
        // This paragraph is hand-built so that ProductName can be inserted as encoded text; it
        // uses 71–73 for the element and 74–78 for its content.
        OpenScoped(builder, 71, "p", "font-size-sm text-dark-50 mb-3");
        builder.AddMarkupContent(74, "\r\n                This step must be completed by a ");
        builder.AddMarkupContent(75, "<strong b-h9y9k8bwwc>Microsoft 365 / Entra administrator</strong> in the\r\n                admin portal — it cannot be done from ");
        builder.AddContent(76, ProductName);
        builder.AddMarkupContent(77, " or by the instance user.\r\n                Ask your admin to assign the ");
        builder.AddMarkupContent(78, "<strong b-h9y9k8bwwc>Exchange Administrator</strong> role to the app registration\r\n                created in step 1. This role is required for Exchange Online PowerShell app-only access used by reports.\r\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(79, SectionBreak);

        // Sequence numbers continue at 80 after the paragraph's trailing break at 79.
        OpenScoped(builder, 80, "ol", ListClass);
        builder.AddMarkupContent(83, "<li class=\"mb-2\" b-h9y9k8bwwc>Sign in to the <a href=\"https://entra.microsoft.com/#view/Microsoft_AAD_IAM/RolesManagementMenuBlade/~/AllRoles\" target=\"_blank\" rel=\"noopener\" b-h9y9k8bwwc>Microsoft Entra admin center</a> with a Privileged Role Administrator or Global Administrator account.</li>" + ItemBreak);
        builder.AddMarkupContent(84, "<li class=\"mb-2\" b-h9y9k8bwwc>Go to <strong b-h9y9k8bwwc>Identity</strong> → <strong b-h9y9k8bwwc>Roles &amp; admins</strong>.</li>" + ItemBreak);
        builder.AddMarkupContent(85, "<li class=\"mb-2\" b-h9y9k8bwwc>Search for and open <strong b-h9y9k8bwwc>Exchange Administrator</strong>.</li>" + ItemBreak);
        builder.AddMarkupContent(86, "<li class=\"mb-2\" b-h9y9k8bwwc>Open the <strong b-h9y9k8bwwc>Assignments</strong> tab, then click <strong b-h9y9k8bwwc>+ Add assignments</strong>.</li>" + ItemBreak);
        // Uses 87–96, with raw markup after the name for the ServicePrincipal emphasis. The next
        // frame is 97.
        RenderProductExampleItem(builder, 87, "Search for your app by name (for example, ", "). It appears as a ", "<strong b-h9y9k8bwwc>ServicePrincipal</strong>.");
        builder.AddMarkupContent(97, ItemBreak);
        builder.AddMarkupContent(98, "<li class=\"mb-2\" b-h9y9k8bwwc>Select the app and click <strong b-h9y9k8bwwc>Add</strong>.</li>" + ItemBreak);
        builder.AddMarkupContent(99, "<li class=\"mb-2\" b-h9y9k8bwwc>Confirm the app is listed under Assignments with Type <strong b-h9y9k8bwwc>ServicePrincipal</strong> and Scope <strong b-h9y9k8bwwc>Directory</strong>.</li>");
        builder.CloseElement();
        builder.AddMarkupContent(100, SectionBreak);
        builder.AddMarkupContent(101,
            "<p class=\"font-size-sm text-muted mb-6\" b-h9y9k8bwwc>\r\n" +
            "                Role propagation can take a few minutes. If the connection test fails immediately after\r\n" +
            "                assignment, wait briefly and try again.\r\n" +
            "            </p>\r\n\r\n            ");
    }

    private static void RenderCertificateSteps(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(110, "<h6 class=\"font-weight-bolder text-dark mb-3\" b-h9y9k8bwwc>4. Upload the certificate to the app registration</h6>" + SectionBreak);
        // The list is one markup frame with no product name, so nothing here needs OpenScoped.
        builder.AddMarkupContent(111,
            "<ol class=\"font-size-sm text-dark-50 mb-6 pl-4\" b-h9y9k8bwwc><li class=\"mb-2\" b-h9y9k8bwwc>On the instance form, choose <strong b-h9y9k8bwwc>Generate new certificate</strong> and click <strong b-h9y9k8bwwc>Generate Certificate</strong>.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Click <strong b-h9y9k8bwwc>Download public certificate (.cer)</strong> — this file contains only the public key.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>In Entra ID, open your app → <strong b-h9y9k8bwwc>Certificates &amp; secrets</strong> → <strong b-h9y9k8bwwc>Certificates</strong> tab → <strong b-h9y9k8bwwc>Upload certificate</strong>.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Select the downloaded <code b-h9y9k8bwwc>.cer</code> file and click <strong b-h9y9k8bwwc>Add</strong>.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>If you use an existing certificate instead, upload the matching public certificate (.cer) from your own PFX.</li></ol>\r\n\r\n            ");
    }

    private static void RenderConnectSteps(RenderTreeBuilder builder)
    {
        // The heading is hand-built, unlike the other sections, because its text ends with
        // ProductName.
        OpenScoped(builder, 120, "h6", "font-weight-bolder text-dark mb-3");
        builder.AddContent(123, "5. Connect from ");
        builder.AddContent(124, ProductName);
        builder.CloseElement();
        builder.AddMarkupContent(125, SectionBreak);
        // This list uses mb-2 instead of the mb-6 in ListClass, since it is the final block and
        // needs less bottom margin.
        builder.AddMarkupContent(126,
            "<ol class=\"font-size-sm text-dark-50 mb-2 pl-4\" b-h9y9k8bwwc><li class=\"mb-2\" b-h9y9k8bwwc>Enter <strong b-h9y9k8bwwc>Tenant Name</strong> and <strong b-h9y9k8bwwc>Client ID</strong> on the instance form.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Use the generated certificate (password is filled in automatically) or upload your existing PFX.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Click <strong b-h9y9k8bwwc>Test Connection</strong> to verify <code b-h9y9k8bwwc>Connect-ExchangeOnline</code> succeeds.</li>\r\n" +
            "                <li class=\"mb-2\" b-h9y9k8bwwc>Click <strong b-h9y9k8bwwc>Save</strong> to store the instance.</li></ol>");
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        // The footer is a separate fragment, so its sequence numbers start again at 0 without
        // clashing with the body.
        builder.OpenElement(0, "button");
        // type=button keeps the click from submitting any form that encloses the modal.
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-primary font-weight-bold");
        // The click goes through Close, so the parent receives false through IsOpenChanged and
        // decides whether to hide the modal.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddContent(5, "Close");
        builder.CloseElement();
    }
}
