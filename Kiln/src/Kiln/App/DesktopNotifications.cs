/*
 * Registers the app with Windows as a toast sender and shows toasts under that registration.
 * Register writes a per-user AppUserModelId registry key and makes sure the shortcut at the given
 * path carries the same executable, id and activator. It does this work at most once per instance.
 * Setting and Show both call it first; Show then builds the toast XML with Xml and hands it to a
 * notifier for that id.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Kiln.Core;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Kiln.App;

internal sealed class DesktopNotifications(string appId, string shortcut)
{
    internal static readonly Guid Activator = new("501846F7-BD44-4C22-93FC-DDE74F0D54A3");
    internal string AppId => appId;
    internal string Shortcut => shortcut;
    private bool _registered;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string path, nint extra);

    internal void Register()
    {
        // The flag is set only after a matching shortcut is found or a new one is written, so a
        // call that threw is retried in full next time.
        if (_registered) return;
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher executable is unavailable.");
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\AppUserModelId\\" + appId))
        {
            key.SetValue("DisplayName", "Kiln");
            key.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png"));
            key.SetValue("CustomActivator", Activator.ToString("B"));
        }
        if (File.Exists(shortcut))
            try
            {
                // A shortcut that cannot be read, or that differs in target, id or activator,
                // falls through to being rewritten; the target path is compared without regard to
                // case.
                var existing = ShellShortcuts.Read(shortcut);
                if (string.Equals(existing.Target, exe, StringComparison.OrdinalIgnoreCase) && existing.AppId == appId &&
                    existing.Activator == Activator) { _registered = true; return; }
            }
            catch { }
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        // The shortcut is written under a unique temporary name and then moved over the old one,
        // so it is replaced in a single step; the finally block removes the temporary file if
        // writing or moving failed.
        var temporary = shortcut + "." + Guid.NewGuid().ToString("N") + ".lnk";
        try
        {
            ShellShortcuts.Write(temporary, exe, "", Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"), "Kiln", appId, Activator);
            File.Move(temporary, shortcut, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        SHChangeNotify(0x00002000, 0x0005, shortcut, 0);
        _registered = true;
    }

    internal NotificationSetting Setting { get { Register(); return ToastNotificationManager.CreateToastNotifier(appId).Setting; } }

    internal ToastNotification? Show(string title, string message, string launchUri, bool suppressPopup = false)
    {
        Register();
        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
        // A setting other than Enabled returns null and shows nothing. If reading the setting
        // throws that one COM error, the check is skipped and the toast is still sent.
        try { if (notifier.Setting != NotificationSetting.Enabled) return null; }
        catch (COMException e) when (e.HResult == unchecked((int)0x80070490)) { }
        var document = new XmlDocument();
        document.LoadXml(Xml(title, message, launchUri));
        var toast = new ToastNotification(document)
        {
            Tag = Guid.NewGuid().ToString("N")[..16],
            Group = "Kiln",
            SuppressPopup = suppressPopup,
        };
        toast.Failed += (_, failure) => Log.log("[Notify] " + failure.ErrorCode.Message);
        notifier.Show(toast);
        return toast;
    }

    /// <summary>
    /// Builds one unindented toast element with protocol activation on launchUri and a generic
    /// binding of two text lines, title then message. The app icon, as a file URI, replaces the
    /// logo. XElement escapes both strings.
    /// </summary>
    internal static string Xml(string title, string message, string launchUri) => new XElement("toast",
        new XAttribute("activationType", "protocol"), new XAttribute("launch", launchUri),
        new XElement("visual", new XElement("binding", new XAttribute("template", "ToastGeneric"),
            new XElement("text", title), new XElement("text", message),
            new XElement("image", new XAttribute("placement", "appLogoOverride"), new XAttribute("src", new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png")).AbsoluteUri)))))
        .ToString(SaveOptions.DisableFormatting);
}
