/*
 * Runs the desktop shell self-tests on the UI thread. The connected run saves a credential for a
 * copied loopback profile, opens the shell window, connects through the controller, runs the
 * connected shortcut and remote-apps checks, then quits the workspace and deletes the credential.
 * The offline run opens the shell with no profiles and lets the shell run its own checks. Both
 * runs wait for the shell window to actually close before returning.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using RIFT.Core;
using RIFT.Desktop;
using RIFT.Security;

namespace RIFT.Desktop;

/// <summary>
/// Non-UI-bypassing desktop fixture: the native shell opens the real owned SSH
/// workspace, then executes shortcut actions and native-window reattachment.
/// </summary>
internal static class UiDesktopScenario
{
    internal static async Task RunConnectedAsync(ConnectionProfile source, string root,
        string output)
    {
        // Refuses to run unless the private UI desktop is verified and the profile targets
        // loopback with the expected user name.
        if (!PrivateUiDesktop.Verified || source.Host != "127.0.0.1" ||
            source.Username != "rift-fixture")
            throw new InvalidOperationException();
        // The copy gets a fresh Id and starts in the test root, so the credential saved and
        // deleted here belongs only to this run.
        ConnectionProfile profile = source with
        { Id = Guid.NewGuid(), Name = "Owned desktop VDS", InitialPath = root };
        // Vault calls run on the thread pool so the UI thread stays free while the shell is open.
        await Task.Run(() => CredentialVault.Save(profile, "fixture-only-password"));
        MainWindow controller = new(new[] { profile },
            savedPreferences: new DesktopPreferences(false, "tr", true, true));
        DesktopShellWindow desktop = new(controller)
        { WindowState = WindowState.Normal, Width = 1280, Height = 820 };
        desktop.Show();
        try
        {
            await controller.DesktopConnect(profile);
            // Connecting must produce a session while the controller window stays hidden, because
            // Files should only appear through a shortcut action.
            if (controller.DesktopSession is null || controller.IsVisible)
                throw new InvalidOperationException(
                    "Desktop connection failed or opened Files without a shortcut action");
            await controller.RunConnectedDesktopActionsAsync(root, output);
            await controller.RunRemoteAppsLayoutFixtureAsync(output);
        }
        finally
        {
            // Continuations run asynchronously so the awaiting code does not resume inside the
            // Closed event handler, and the handler is attached before QuitWorkspace so the close
            // event cannot be missed.
            TaskCompletionSource closed = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            desktop.Closed += (_, _) => closed.TrySetResult();
            // The saved credential is deleted even when the quit fails or times out.
            try
            {
                desktop.QuitWorkspace();
                await closed.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            finally { await Task.Run(() => CredentialVault.Delete(profile)); }
        }
    }

    /// <summary>
    /// Drives the complete no-profile native desktop path: app start, Files,
    /// every substitute shortcut, sign-out, and Settings.
    /// </summary>
    internal static async Task<bool> RunAsync(string output)
    {
        MainWindow controller = new(Array.Empty<ConnectionProfile>(),
            savedPreferences: new DesktopPreferences(false, "tr", true, true));
        DesktopShellWindow desktop = new(controller)
        {
            WindowState = WindowState.Normal,
            Width = 1280,
            Height = 820
        };
        desktop.Show();
        try
        {
            await desktop.RunFixtureAsync(output);
            // The method returns true or throws, so failures reach the caller as exceptions.
            return true;
        }
        finally
        {
            TaskCompletionSource closed = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            desktop.Closed += (_, _) => closed.TrySetResult();
            desktop.QuitWorkspace();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }
}
