/*
 * Runs an end-to-end check of the transfer panel against a loopback fixture server, and defines
 * the per-server session that transfers and browsing share. RunTransferViewCheck opens a temporary
 * tab on the session and writes a local source file. It then plans uploads and drives the queue
 * through pause, resume, cancel and failure by raising button clicks, checking taskbar progress,
 * state text and per-direction rates on the way. Whatever happens, it pauses the engine, removes
 * the tab and restores the previous selection before rethrowing any failure. ServerSession lets
 * callers take turns on one file system through a single-slot gate, and keeps the latest rate for
 * each direction.
 */
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using RIFT.CodeConnect;
using RIFT.Core;
using RIFT.RemoteApps;
using RIFT.Security;
using RIFT.Sftp;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using RIFT.TransferEngine;
using Keyboard=System.Windows.Input.Keyboard;
namespace RIFT.Desktop;
public partial class MainWindow
{
	internal async Task RunTransferViewCheck(string output, ServerSession session, string root)
	{
		// Refuses to run unless the process has the --ui-test flag and the session points at the
		// fixture host and user; it throws before any tab or file is touched.
		if (!Environment.GetCommandLineArgs().Contains("--ui-test") ||
			session.Profile.Host != "127.0.0.1" || session.Profile.Username != "rift-fixture")
			throw new InvalidOperationException();
		ExplorerTab? original = Current;
		var tab = new ExplorerTab { Session = session, Name = session.Profile.Name, Path = root };
		tabs.Add(tab); Tabs.SelectedItem = tab;
		string source = Path.Combine(RIFT.Security.Paths.DataRoot, "transfer-view-source.bin");
		await Task.Run(() =>
		{
			// The file is 64 KiB of 123, then 2 MiB of 42, then 64 KiB of 7, for 2,228,224 bytes
			// in total, so the 1 MiB threshold used later is reached partway through the file.
			File.WriteAllBytes(source, Enumerable.Repeat((byte)123, 64 * 1024)
				.Concat(Enumerable.Repeat((byte)42, 2 * 1024 * 1024)).Concat(Enumerable.Repeat((byte)7, 64 * 1024)).ToArray());
		});
		// Each planned upload goes onto the session's own queue, named after its local file, into a
		// folder made on the server when it is missing.
		TransferJob Plan(string file, string folder) { session.Use(async fs => { if (!await fs.ExistsAsync(folder)) await fs.CreateDirectoryAsync(folder); }).GetAwaiter().GetResult(); var planned = session.Engine.Enqueue(session.Profile.Id, TransferDirection.Upload, file, folder + Path.GetFileName(file)); planned.Schedule = planned.Schedule with { DestinationConflict = TransferConflict.Overwrite }; return planned; }
		TransferJob job = await Task.Run(() => Plan(source, root + "/"));
		Task transfers = RunTransfers(session);
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(70));
		Exception? failure = null;
		try
		{
			// Polls every 10 ms. The shared 70-second token ends every wait, including the cancel
			// loop below, with an OperationCanceledException that the catch records as the
			// failure.
			async Task WaitState(Func<bool> predicate)
			{
	  while (!predicate())
				{
					timeout.Token.ThrowIfCancellationRequested();
					await Task.Delay(10, timeout.Token);
				}
	 }
			await WaitState(() => job.State == TransferState.Running && job.CompletedBytes > 64 * 1024 &&
				HasRemoteFile(session, root, "transfer-view-source/load/one.bin"));
			UpdateTransfers();
			if (DesktopHost != null && (DesktopHost.TaskbarItemInfo.ProgressState != TaskbarItemProgressState.Normal ||
				DesktopHost.TaskbarItemInfo.ProgressValue <= 0))
				throw new InvalidOperationException("Desktop taskbar lost real running progress");
			// Going Home clears Session, but transferSession must still point at this session so
			// the transfer controls keep working.
			Home(this, new RoutedEventArgs());
			if (Session != null || transferSession != session || !TransferTitle.Text.Contains(session.Profile.Name))
				throw new InvalidOperationException("Transfer scope did not survive Home navigation");
			UpdateTransferControls();
			if (!PauseTransferButton.IsEnabled) throw new InvalidOperationException("Pause became inert on Home");
			PauseTransferButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await WaitState(() => job.State == TransferState.Paused);
			// Once the job is paused, the RunTransfers task started earlier finishes, and it is
			// awaited before Resume.
			await transfers;
			UpdateTransfers();
			if (DesktopHost != null && DesktopHost.TaskbarItemInfo.ProgressState != TaskbarItemProgressState.Paused)
				throw new InvalidOperationException("Desktop taskbar lost paused progress");
			ApplyMainLanguage("en");
			if (job.StateText != "Paused") throw new InvalidOperationException("Transfer state language did not refresh");
			// Picking Performance must set it on this session's engine even though no explorer
			// tab is current.
			Mode.SelectedIndex = (int)TransferMode.Performance;
			if (session.Engine.Mode != TransferMode.Performance)
				throw new InvalidOperationException("Performance mode targeted the wrong tab");
			UpdateTransferControls();
			if (!ResumeTransferButton.IsEnabled) throw new InvalidOperationException("Resume became inert on Home");
			ResumeTransferButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await WaitState(() => job.State == TransferState.Completed);
			await Task.WhenAll(activeOperations.ToArray());
			// Only an upload has run, so the upload rate must be positive and the download rate
			// zero; rates are stored per direction.
			if (session.RecentRate(TransferDirection.Upload) <= 0 || session.RecentRate(TransferDirection.Download) != 0)
				throw new InvalidOperationException("Compression baseline mixed upload/download directions");
			ApplyMainLanguage("tr");
			UpdateTransfers();
			if (DesktopHost != null && DesktopHost.TaskbarItemInfo.ProgressState != TaskbarItemProgressState.None)
				throw new InvalidOperationException("Desktop taskbar retained completed progress");
			await UiEvidence.CaptureAsync(this, Path.Combine(output, "transfer-home-completed.png"));
			TransferJob cancelled = await Task.Run(() => Plan(source, root + "/cancel-view/"));
			Task churn = RunTransfers(session);
			// The loop also stops on Failed so a broken job does not spin until the timeout; the
			// state check that follows reports it.
			while (cancelled.CompletedBytes < 1024 * 1024 && cancelled.State != TransferState.Failed)
			{
				timeout.Token.ThrowIfCancellationRequested();
				await Task.Delay(10, timeout.Token);
			}
			if (cancelled.State != TransferState.Running)
				throw new InvalidOperationException("Cancel fixture was not running");
			CancelTransferButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await churn;
			await Task.WhenAll(activeOperations.ToArray());
			// After cancelling, the destination path must not exist as a final file.
			if (cancelled.State != TransferState.Cancelled || await Task.Run(() => session.Fs.ExistsAsync(cancelled.Destination)))
				throw new InvalidOperationException("Cancel control published an incomplete final file");
			// The source does not exist, so running the queue must mark the job Failed; Cancel
			// must then still be enabled and move it to Cancelled.
			TransferJob missing = await Task.Run(() => Plan(Path.Combine(RIFT.Security.Paths.DataRoot, "missing-transfer-view.bin"), root + "/missing-view/"));
			await RunTransfers(session);
			if (missing.State != TransferState.Failed)
				throw new InvalidOperationException("Missing-source fixture did not fail");
			UpdateTransferControls();
			if (!CancelTransferButton.IsEnabled) throw new InvalidOperationException("A failed job cannot be cancelled");
			CancelTransferButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await WaitState(() => missing.State == TransferState.Cancelled && missing.StateText == "Cancelled");
			await Task.WhenAll(activeOperations.ToArray());
			ClearTransferHistory(this, new RoutedEventArgs());
			await Task.WhenAll(activeOperations.ToArray());
			if (transferRows.Count != 0 || ClearTransferButton.IsEnabled)
				throw new InvalidOperationException("Transfer history did not clear");
			transferScopeUiTested = true;
		}
		catch (Exception ex) { failure = ex; }
		// Pausing lets the first RunTransfers task end; its own errors are ignored so they do not
		// replace the recorded failure.
		await Task.Run(session.Engine.Pause);
		try { await transfers; }
		catch { }
		tabs.Remove(tab);
		if (original != null && tabs.Contains(original)) Tabs.SelectedItem = original;
		await SelectTransferView(null);
		TransferPane.Visibility = Visibility.Collapsed;
		// Rethrows with the original stack trace kept.
		if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
	}
	/// <summary>
	/// Asks the server whether root/relative exists. The fixture's wait predicate is synchronous,
	/// so the check runs on the thread pool and this call waits for its answer.
	/// </summary>
	private static bool HasRemoteFile(ServerSession session, string root, string relative) =>
		Task.Run(() => session.Fs.ExistsAsync(root.TrimEnd('/') + "/" + relative)).GetAwaiter().GetResult();

	private enum ExplorerSort
	{
		Name,
		Modified,
		Type,
		Size
	}
}
public sealed record ExplorerLocation(ServerSession Session, string Path);
public sealed class ServerSession
{
	public ConnectionProfile Profile;
	public ConnectionFactory Factory;
	public IRemoteFileSystem Fs;
	public TransferEngine.TransferEngine Engine;
	/// <summary>
	/// Has one slot: each Use overload holds it for the whole awaited action and releases it in
	/// finally, even when the action throws. An action must not call Use on the same session,
	/// because the slot is already taken.
	/// </summary>
	public SemaphoreSlim Gate = new(1, 1);
	/// <summary>
	/// Holds the last measured rate and when it was recorded, keyed by direction.
	/// </summary>
	public readonly Dictionary<TransferDirection, (DateTimeOffset When, double Rate)> TransferRates = [];
	public ServerSession(ConnectionProfile profile, ConnectionFactory factory,
		IRemoteFileSystem fs, TransferEngine.TransferEngine engine)
	{
		Profile = profile;
		Factory = factory;
		Fs = fs;
		Engine = engine;
	}
	/// <summary>
	/// Returns the stored rate only if it is under five minutes old. A rate recorded 4 minutes ago
	/// is returned, one from 6 minutes ago gives 0, and a direction never recorded also gives 0.
	/// </summary>
	public double RecentRate(TransferDirection direction) => TransferRates.TryGetValue(direction, out var value) &&
		DateTimeOffset.UtcNow - value.When < TimeSpan.FromMinutes(5) ? value.Rate : 0;
	/// <summary>
	/// Gives the factory the profile, and the secret, for the connections it opens from now on; a
	/// missing password or key passphrase keeps the one in use while the way of signing in stays the
	/// same. The factory refuses a profile on another route.
	/// </summary>
	public void UpdateProfile(ConnectionProfile profile, string? secret)
	{
		if (secret != null || profile.Authentication != Profile.Authentication || profile.PrivateKeyPath != Profile.PrivateKeyPath || profile.AgentFingerprint != Profile.AgentFingerprint) Factory.UpdateAuthentication(profile, secret);
		Profile = profile;
	}
	public async Task<T> Use<T>(Func<IRemoteFileSystem, Task<T>> action)
	{
		await Gate.WaitAsync();
		try { return await action(Fs); }
		finally { Gate.Release(); }
	}
	public async Task Use(Func<IRemoteFileSystem, Task> action)
	{
		await Gate.WaitAsync();
		try { await action(Fs); }
		finally { Gate.Release(); }
	}
}
