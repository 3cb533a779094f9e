/*
 * Runs a scripted terminal check against a loopback SSH server, but only when the process has
 * --ui-test and a fixture port; otherwise it returns false. A pane in its own window sends fixture
 * commands to the remote shell, and a local polling helper reads pane snapshots until the expected
 * text appears. The rendering, isolation, theme, resize and burst checks run in order, and any
 * failure throws. A JSON result is then written, and a full terminal window is exercised over a
 * fresh connection.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Terminal;
using RIFT.TransferEngine;
namespace RIFT.Desktop;
internal static class UiTerminalScenario
{
 public static async Task<bool> RunAsync(System.Windows.Window owner,string output)
 {
  // Returning false rather than throwing lets the caller continue normally outside test mode.
  if(!Environment.GetCommandLineArgs().Contains("--ui-test")||!int.TryParse(Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_PORT"),out var port))return false;
  var fingerprint=Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_FINGERPRINT")??throw new InvalidOperationException();
  var profile=new ConnectionProfile{Host="127.0.0.1",Port=port,Username="rift-fixture"};
  using var factory=new ConnectionFactory(profile,"fixture-only-password",new TrustStore(Paths.DataRoot),key=>key.Fingerprint==fingerprint);
  // The pane is assigned inside the initializer so that the outer finally can dispose it.
  TerminalPane? pane=null;var host=new System.Windows.Window{Owner=owner,Title="RIFT Terminal — Owned PTY fixture",Width=980,Height=620,Content=pane=new()};host.Show();var stopwatch=Stopwatch.StartNew();
  try{
    await pane!.InitializeAsync();var client=await Task.Run(()=>factory.ConnectTerminalAsync());var info=client.ConnectionInfo;TerminalSession session;
    // If session creation fails, the client is disposed and released here; after success, the
    // session's callback does the release.
    try{session=await Task.Run(()=>new TerminalSession(client,"/",()=>factory.Release(info)));}catch{client.Dispose();factory.Release(info);throw;}
    pane.Attach(session);pane.SendFixture("rift-fixture-unicode\rrift-fixture-alternate\rrift-fixture-untrusted\r");
    // The resize check later compares against this snapshot's column count.
    var snapshot=await WaitAsync("plain-link");var text=snapshot.GetProperty("text").GetString()!;
    // The script tag must appear as literal text, showing that untrusted output is rendered and
    // not run.
    if(!text.Contains("Türkçe şĞü — UTF-8 ✓",StringComparison.Ordinal)||!text.Contains("RESTORED-MAIN-SCREEN",StringComparison.Ordinal)||!text.Contains("<script>globalThis.compromised=true</script>",StringComparison.Ordinal))throw new InvalidOperationException("VT screen rendering failed");
    var isolated=await pane.IsolationFixtureAsync();if(!isolated)throw new InvalidOperationException("Terminal resource isolation failed");
    ThemeService.Apply(true);await Task.Delay(100);await pane.CaptureFixtureAsync(Path.Combine(output,"terminal-dark.png"));
    ThemeService.Apply(false);await Task.Delay(100);var light=await pane.SnapshotFixtureAsync();if(light.GetProperty("background").GetString()!="#FAFAFC")throw new InvalidOperationException("Terminal light theme failed");
    await pane.CaptureFixtureAsync(Path.Combine(output,"terminal-light.png"));
    // Shrinking the window from 980 to 760 must leave strictly fewer columns than the first
    // snapshot.
    var oldColumns=snapshot.GetProperty("columns").GetInt32();host.Width=760;await Task.Delay(200);var resized=await pane.SnapshotFixtureAsync();if(resized.GetProperty("columns").GetInt32()>=oldColumns)throw new InvalidOperationException("Terminal did not resize");
    pane.SendFixture("rift-fixture-burst\r");await WaitAsync("BURST-COMPLETE");
    var resultPath=Path.Combine(output,"terminal-test-result.json");await File.WriteAllTextAsync(resultPath,JsonSerializer.Serialize(new{OwnedLoopback=true,Unicode=true,AlternateScreen=true,UntrustedOutputAsText=true,ExternalResourcesBlocked=isolated,Resize=true,DarkLight=true,OutputLines=2000,Milliseconds=stopwatch.Elapsed.TotalMilliseconds,Passed=true},new JsonSerializerOptions{WriteIndented=true}));
    pane.SendFixture("rift-fixture-exit\r");
    // If the pane has not completed within 5 seconds, this throws a TimeoutException.
    await pane.Completion.WaitAsync(TimeSpan.FromSeconds(5));
    var fs=await Task.Run(()=>factory.ConnectAsync());try{
      await using var engine=new TransferEngine.TransferEngine(Path.Combine(Paths.DataRoot,"terminal-ui-queue.json"),async ct=>await factory.ConnectAsync(ct));
      var server=new ServerSession(profile,factory,fs,engine);
      var terminal=new TerminalWindow(owner,server,"/");
      terminal.Show();
      try{await terminal.RunFixtureLifecycleAsync();}
      finally{await terminal.StopAsync();terminal.Close();}
      return true;
    }finally{await fs.DisposeAsync();}
  }finally{await pane!.DisposeAsync();host.Close();ThemeService.Apply(true);}
  // Polls every 50 ms for up to 15 s with an ordinal match and returns the first snapshot that
  // contains the marker.
  async Task<JsonElement> WaitAsync(string text)
  {
   var waited=Stopwatch.StartNew();
   while(waited.Elapsed<TimeSpan.FromSeconds(15))
   {
    var snapshot=await pane.SnapshotFixtureAsync();
    if(snapshot.GetProperty("text").GetString()!.Contains(text,StringComparison.Ordinal))return snapshot;
    await Task.Delay(50);
   }
   throw new TimeoutException("Terminal fixture marker missing: "+text);
  }
 }
}
