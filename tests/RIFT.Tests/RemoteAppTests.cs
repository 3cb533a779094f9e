// Jobs 15 and 16 through RemoteAppSession and the embedded bridge on the test server (agent CLIs: stubs/agent-cli).
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Channels;
using RIFT.Core;
using RIFT.RemoteApps;
using RIFT.Sftp;
using Xunit;

namespace RIFT.Tests;

public class RemoteAppTests
{
    const string Home = "/home/" + Fixture.User;

    [Theory]
    [InlineData(AgentProvider.Codex, RemoteAppKind.Codex)]
    [InlineData(AgentProvider.Claude, RemoteAppKind.Claude)]
    public async Task AgentStreamsAnAnswerRunsAnApprovedCommandAndStops(AgentProvider provider, RemoteAppKind kind)
    {
        using var factory = Fixture.Factory();
        // The agent runs over a remote app session of the matching kind, opened in the fixture
        // user's home.
        await using var agent = new AgentSession(await RemoteAppSession.OpenAsync(factory, new(kind, Home)), provider, Home);
        var notices = Channel.CreateUnbounded<AgentNotice>();
        // Notices go into an unbounded channel so that Until can read them in arrival order.
        agent.Notice += notice => notices.Writer.TryWrite(notice);
        var approvals = new List<AgentApproval>();
        // Each approval request is recorded under a lock and granted.
        agent.Approve = (approval, _) => { lock (approvals) approvals.Add(approval); return Task.FromResult(true); };
        await agent.InitializeAsync();
        Assert.Equal(["stand-in", "stand-in-large"], agent.Models);

        // The prompt carries a shell command, and the arithmetic output answer-42 proves that the
        // command really ran.
        await agent.SendPromptAsync("$ echo answer-$((6*7))", null, false);
        var text = new StringBuilder();
        // Text notices are collected until the completed notice ends the turn.
        await Until(notice => { if (notice.Kind == "text") text.Append(notice.Text); return notice.Kind == "completed"; });
        Assert.Contains("answer-42", text.ToString());
        Assert.Contains("echo answer", Assert.Single(approvals).Details);
        Assert.False(agent.IsBusy);

        // A long-running command, with a model named this time; stopping after the first activity
        // notice must end the turn.
        await agent.SendPromptAsync("$ sleep 60", "stand-in-large", false);
        await Until(notice => notice.Kind == "activity");
        await agent.StopAsync();
        var end = await Until(notice => notice.Kind is "completed" or "error");
        // The match leaves out the first letter, so both Interrupted and interrupted pass.
        Assert.Contains("nterrupted", end.Text);
        Assert.False(agent.IsBusy);

        async Task<AgentNotice> Until(Func<AgentNotice, bool> done)
        {
            // Each wait has its own 30-second limit, and ReadAsync throws when it runs out, so a
            // missing notice fails the test.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true) { var notice = await notices.Reader.ReadAsync(timeout.Token); if (done(notice)) return notice; }
        }
    }

    [Fact]
    public async Task BrowserNavigatesCapturesAJpegAndTakesAClickAndText()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 and then stopping yields a free local port number for the HTTP
        // listener.
        free.Start(); var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var typed = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            // The page is a textarea that fills the whole window and reports every input to
            // /typed, so the test can see what was typed.
            var page = "<textarea style='position:fixed;inset:0' oninput=\"fetch('/typed?v='+encodeURIComponent(this.value))\"></textarea>"u8.ToArray();
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Every request, /typed included, is answered with the page; the first typed value
                // completes the task.
                if (context.Request.Url!.AbsolutePath == "/typed") typed.TrySetResult(context.Request.QueryString["v"]);
                context.Response.ContentType = "text/html";
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();
            }
        });
        using var factory = Fixture.Factory();
        // The click at 400,300 below falls in the middle of the 800 by 600 size passed here, and
        // so on the textarea.
        await using var browser = new RemoteBrowser(await RemoteAppSession.OpenAsync(factory, new(RemoteAppKind.Chrome, Home, null, 800, 600)));
        await browser.InitializeAsync();
        await browser.NavigateAsync($"http://127.0.0.1:{port}/");

        var frame = await browser.CaptureAsync();
        // FF D8 FF is the start of every JPEG file.
        Assert.Equal([0xFF, 0xD8, 0xFF], frame![..3]);
        Assert.Equal(Fixture.User, browser.RemoteUsername);
        await browser.ClickAsync(400, 300);
        await browser.InsertTextAsync("hello");
        Assert.Equal("hello", await typed.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task BridgeRejectsABadFolderAndReportsAMissingProgramAndAnExitCode()
    {
        // Nothing listens on port 1, so reaching the server would fail with a socket error instead.
        using var unreachable = Fixture.Factory(Fixture.Profile() with { Port = 1 });
        await Assert.ThrowsAsync<SecurityException>(() => RemoteAppSession.OpenAsync(unreachable, new(RemoteAppKind.Codex, Home + "/../root")));

        using var factory = Fixture.Factory();
        // A program that cannot start, or that exits with an error, makes Completion fault with an
        // IOException whose message says which.
        Assert.Contains("Executable not found", await EndAsync(new(RemoteAppKind.Codex, Home, "/usr/bin/rift-no-such-agent")));
        Assert.Contains("exited with code 1", await EndAsync(new(RemoteAppKind.Claude, Home, "/bin/false")));

        async Task<string> EndAsync(RemoteAppStart start)
        {
            await using var connection = new RemoteJsonConnection(await RemoteAppSession.OpenAsync(factory, start));
            connection.Start();
            return (await Assert.ThrowsAnyAsync<IOException>(() => connection.Completion)).Message;
        }
    }
}
