/*
 * Runs the main window's context-menu and profile commands. Menu handlers mark the click handled
 * and pass their action through a runner such as RunForMenuLocation, which refuses to act once the
 * explorer has moved elsewhere. Saved profiles can be reconnected, removed after a Yes/No
 * confirmation, or have their stored password deleted. The code editor path is probed and written
 * to disk before the in-memory path changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;

namespace RIFT.Desktop;

public partial class MainWindow
{
    // A context menu command only runs while the explorer still shows the location the menu was opened for.
    async Task RunForMenuLocation(ExplorerTab? contextTab, ServerSession? contextSession, string? contextPath, Func<Task> action)
    {
        // Tab and session must be the very same objects, not just equal ones, and the path must
        // match exactly. A closed and reopened tab on the same folder therefore still counts as a
        // different location.
        if (!ReferenceEquals(Current, contextTab) || !ReferenceEquals(Session, contextSession) || Current?.Path != contextPath)
        {
            throw new IOException(TextCatalog.T("Konum değişti. Menüyü yeni konumda tekrar açın."));
        }
        await action();
    }

    static RoutedEventHandler MenuButtonClick(Func<Func<Task>, Task> run, Func<Task> action) =>
        async (_, args) =>
        {
            // Marking the event handled keeps the click from bubbling to parent elements.
            args.Handled = true;
            await run(action);
        };

    static RoutedEventHandler MenuItemClick(ContextMenu menu, Func<Func<Task>, Task> run, Func<Task> action) =>
        async (_, args) =>
        {
            args.Handled = true;
            // The menu closes before the action is awaited, so it is no longer shown while a slow
            // command runs.
            menu.IsOpen = false;
            await run(action);
        };

    void AddProfileMenuItem(ContextMenu menu, string title, Func<Task> action)
    {
        var item = new MenuItem { Header = title };
        // Each profile item runs its action through Guard rather than through a location check, so
        // profile commands do not depend on where the explorer is.
        item.Click += async (_, _) => await Guard(action);
        menu.Items.Add(item);
    }

    Func<Task> ReconnectCommand(ConnectionProfile profile) => () => Reconnect(profile);

    Func<Task> AddConnectionCommand(ConnectionProfile profile) => () => AddConnection(profile);

    async Task ForgetSavedPassword(ConnectionProfile profile)
    {
        await Task.Run(() => CredentialVault.Delete(profile));
        Notice(TextCatalog.T("Kayıtlı parola silindi. Açık bağlantı etkilenmez; sonraki bağlantıda parola sorulur."));
    }

    async Task RemoveProfile(ConnectionProfile profile)
    {
        // The default answer is No, so dismissing the dialog leaves the profile in place.
        if (MessageBox.Show(
                DialogOwner,
                profile.Name + TextCatalog.T(" profili ve kayıtlı parolası kaldırılsın mı? Sunucu dosyaları etkilenmez."),
                TextCatalog.T("VDS profilini kaldır"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The store returns the remaining list, which replaces the displayed profiles.
        IReadOnlyList<ConnectionProfile> remaining = await Task.Run(() => ConnectionProfiles.Remove(profile));
        ApplySavedProfiles(remaining);
    }

    async Task ResumeConnection(ConnectionProfile profile)
    {
        // Yielding first hands the caller a running task before any vault or network work starts.
        await Task.Yield();
        try
        {
            var secret = await Task.Run(() => CredentialVault.Read(profile));
            // With no stored password and no open session on the same route, the profile goes
            // through AddConnection. In every other case, ConnectProfile gets the secret even when
            // it is null.
            if (secret == null && profile.Authentication == AuthenticationKind.Password &&
                !sessions.Any(x => ConnectionIdentity.SameRoute(x.Profile, profile)))
            {
                await AddConnection(profile);
                return;
            }
            await ConnectProfile(profile, secret);
        }
        finally
        {
            // The pending entry is cleared on success and on failure, so the same profile can be
            // queued again.
            pendingReconnects.Remove(profile.Id);
        }
    }

    static Action UpdateAuthenticationFor(ServerSession active, ConnectionProfile profile, string secret) =>
        () => active.Factory.UpdateAuthentication(profile, secret);

    Func<Task<RemoteConnection>> ConnectFor(ServerSession active) =>
        () => active.Factory.ConnectAsync(lifetime.Token);

    static Func<ExplorerTab, bool> ShowsSession(ServerSession active) =>
        t => ReferenceEquals(t.Session, active);

    static Func<Task> DisposeLater(IRemoteFileSystem previous) =>
        () => previous.DisposeAsync().AsTask();

    static void ChooseCodeExecutable(Window owner, TextBox field)
    {
        var dialog = new OpenFileDialog { Filter = "VS Code|Code.exe;Code - Insiders.exe" };
        if (dialog.ShowDialog(owner).GetValueOrDefault())
        {
            field.Text = dialog.FileName;
        }
    }

    async Task SaveCodeExecutable(TextBox field, Button save, Button choose, TextBlock text)
    {
        var candidate = field.Text;
        save.IsEnabled = false;
        field.IsEnabled = false;
        choose.IsEnabled = false;
        try
        {
            await Guard(async () =>
            {
                var version = await Task.Run(async () =>
                {
                    // The probe runs before the write, so a failed probe saves nothing and leaves
                    // codePath unchanged.
                    var probed = await RIFT.CodeConnect.CodeConnect.ProbeVersionAsync(candidate, lifetime.Token);
                    JsonStore.Write(Path.Combine(Paths.DataRoot, "vscode.json"), candidate);
                    return probed;
                });
                codePath = candidate;
                text.Text = TextCatalog.F("VS Code {0} CLI çalışıyor. Microsoft imzası doğrulandı ve kurulum yolu kaydedildi.", version);
            });
        }
        finally
        {
            // The controls are re-enabled even when Guard's action throws.
            save.IsEnabled = true;
            field.IsEnabled = true;
            choose.IsEnabled = true;
        }
    }
}
