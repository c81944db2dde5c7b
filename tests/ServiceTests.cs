using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// One run of the service: --set-token, then a start against a server that knows the
// token and fails the first external post.
public sealed class ReportingRun : IDisposable
{
    public const string Token = "token-of-this-run";
    internal readonly Started Server;
    internal readonly Started Service;
    public readonly string Folder;

    public ReportingRun()
    {
        string url = "http://127.0.0.1:" + Harness.FreePort();
        Server = Harness.StartServer(url, Token, fail: "external");
        Folder = Harness.ServiceFolder(url, channel: "test-channel");
        // --set-token has to finish before the service starts, so that the first identification
        // already carries the stored token.
        Process setToken = Process.Start("dotnet", Path.Combine(Folder, "LinuxService.dll") + " --set-token " + Token);
        setToken.WaitForExit();
        Service = Harness.StartService(Folder);
        // Every test in this class starts only after the first heartbeat has reached the server.
        Server.WaitFor("heartbeat ");
    }

    public void Dispose()
    {
        Service.Dispose();
        Server.Dispose();
    }
}

public class ReportingTests : IClassFixture<ReportingRun>
{
    readonly ReportingRun run;

    public ReportingTests(ReportingRun run)
    {
        this.run = run;
    }

    [Fact]
    public void StoredTokenIsSentAndHandedOutWsidIsSaved()
    {
        string configPath = Path.Combine(run.Folder, "config.json");
        // The config is read once, before the waits below. The WSID check at the end relies on the
        // fixture having already waited for the heartbeat.
        string config = File.ReadAllText(configPath);
        // The token given to --set-token must never appear verbatim in config.json, and the file
        // must be readable and writable by its owner only.
        Assert.DoesNotContain(ReportingRun.Token, config);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(configPath));

        string identification = run.Server.WaitFor("identification ");
        Assert.Contains(" stored_wsid= ", identification);
        Assert.EndsWith(" token=" + ReportingRun.Token, identification);

        // The WSID is the text between " wsid=" and the next space of the boot line.
        string wsid = run.Server.WaitFor("boot ").Split(" wsid=")[1].Split(' ')[0];
        Assert.NotEqual("", wsid);
        Assert.Equal(wsid, JsonDocument.Parse(config).RootElement.GetProperty("WSID").GetString());
    }

    [Fact]
    public void BootThenBasicInventory()
    {
        Assert.StartsWith("boot description=service started wsid=", run.Server.WaitFor("boot "));
        string basic = run.Server.WaitFor("basic ");
        foreach (string field in new[] { "hostname", "uuid", "firstmac", "activemac", "motherboardserial", "os", "wu_installed", "wu_checked", "ram", "cpu", "hardware", "service_version", "os_drive_size", "os_drive_free_space", "bootup_at", "serial" })
            Assert.Contains(" " + field + "=", basic);
        Assert.Contains(" channel=test-channel ", basic);
        // ram must be a positive whole number with no leading zero.
        Assert.Matches(" ram=[1-9][0-9]* ", basic);
    }

    [Fact]
    public void ExternalInventoryIsSentAgainAfterAFailedPost()
    {
        // The fixture's server fails the first external post. The retry must then arrive within 90
        // seconds.
        run.Server.WaitFor("failed external ");
        string external = run.Server.WaitFor("external ", 90);
        Assert.Contains(" ips=", external);
        Assert.Contains(" dns=", external);
        Assert.Contains(" accounts=[", external);
        Assert.Matches(" disks=\\[\\{\"model\":", external);
        Assert.Contains(" printers=[", external);
        Assert.Contains(" monitors=[", external);
    }

    [Fact]
    public void HeartbeatAfterBoot()
    {
        List<string> lines = run.Server.Lines;
        Assert.True(lines.FindIndex(l => l.StartsWith("heartbeat ")) > lines.FindIndex(l => l.StartsWith("boot ")));
    }
}

public class RefusalTests
{
    [Fact]
    public void RefusedTokenEndsServiceWithExitCodeOne()
    {
        string url = "http://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url, "another-token");
        using Started service = Harness.StartService(Harness.ServiceFolder(url));
        Assert.True(service.Process.WaitForExit(30000));
        Assert.Equal(1, service.Process.ExitCode);
        // The refused identification must still have reached the server.
        server.WaitFor("identification ");
    }
}

public class UnsafeServerTests
{
    [Fact]
    public void SelfSignedServerIsAcceptedOnlyWhenIgnoreUnsafeServerIsTrue()
    {
        string url = "https://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url);
        using (Started refusing = Harness.StartService(Harness.ServiceFolder(url, "false")))
        {
            refusing.WaitFor("ERROR: ");
        }
        // The refusing service is already disposed here, so any identification it sent would be in
        // the server's lines.
        Assert.DoesNotContain(server.Lines, l => l.StartsWith("identification "));

        using Started accepting = Harness.StartService(Harness.ServiceFolder(url, "true"));
        server.WaitFor("identification ");
    }
}

public class NetworkLossTests
{
    [Fact]
    public void MinutesWithoutRouteAreReportedWhenRouteIsBack()
    {
        string url = "http://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url, ownNetwork: true);
        using Started service = Harness.StartService(Harness.ServiceFolder(url), networkOf: server.Process);
        service.WaitFor("Network unavailable.");
        Process.Start("nsenter", "-t " + server.Process.Id + " -n ip route add blackhole 192.0.2.0/24").WaitForExit();

        string loss = server.WaitFor("network loss ", 90);
        // The outage must be reported as exactly one minute.
        Assert.StartsWith("network loss description=network loss for 1 minute(s) wsid=", loss);
        Assert.True(server.Lines.FindIndex(l => l.StartsWith("identification ")) >= 0);
    }
}

public class SshTests
{
    [Fact]
    public void SshLoginAndLogoutFromJournalButNoneFromBeforeTheStart()
    {
        // A random user name keeps lines in the shared journal from other runs from matching.
        string user = "ssh" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string url = "http://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url);
        // This login is logged before the service starts, so it must never be reported.
        Journal("Accepted password for " + user + "-before from 127.0.0.1 port 50021 ssh2");
        using Started service = Harness.StartService(Harness.ServiceFolder(url));
        server.WaitFor("heartbeat ");

        Journal("Accepted password for " + user + " from 127.0.0.1 port 50022 ssh2");
        server.WaitFor("ssh connected description=" + user + " ");
        Journal("Disconnected from user " + user + " 127.0.0.1 port 50022");
        server.WaitFor("ssh disconnected description=" + user + " ");
        Assert.DoesNotContain(server.Lines, l => l.StartsWith("ssh connected description=" + user + "-before "));
    }

    static void Journal(string line)
    {
        // The line is wrapped in single quotes, so it must not contain a single quote.
        Process.Start("sh", "-c \"echo '" + line + "' | systemd-cat -t sshd\"").WaitForExit();
    }
}

public class SessionTests
{
    [Fact]
    public void LogonLockUnlockLogoffFromSessions()
    {
        string user = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string sessions = Directory.CreateTempSubdirectory("sessions-").FullName;
        string url = "http://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url);
        using Started service = Harness.StartService(Harness.ServiceFolder(url), new Dictionary<string, string>
        {
            { "PATH", Path.Combine(Harness.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH") },
            { "LOGINCTL_SESSIONS", sessions }
        });
        string session = Path.Combine(sessions, "c7");

        // The session file holds the user, then two yes/no lines. Each write must produce its own
        // event, in this order.
        File.WriteAllText(session, user + "\nno\nno\n");
        server.WaitFor("logon description=" + user + " ");
        File.WriteAllText(session, user + "\nno\nyes\n");
        server.WaitFor("lock description=" + user + " ");
        File.WriteAllText(session, user + "\nyes\nno\n");
        server.WaitFor("unlock description=" + user + " ");
        File.Delete(session);
        server.WaitFor("logoff description=" + user + " ");
    }
}

public class StopTests
{
    [Theory]
    [InlineData("TERM", "service stopped ")]
    [InlineData("INT", "shutdown ")]
    public void SignalSendsItsEventThenServiceEnds(string signal, string stopEvent)
    {
        string url = "http://127.0.0.1:" + Harness.FreePort();
        using Started server = Harness.StartServer(url);
        using Started service = Harness.StartService(Harness.ServiceFolder(url));
        server.WaitFor("heartbeat ");

        service.Signal(signal);
        Assert.True(service.Process.WaitForExit(10000));
        // The stop event may reach the server only after the process has ended, so the wait allows
        // 5 seconds after exit.
        server.WaitFor(stopEvent, 5);
    }
}
