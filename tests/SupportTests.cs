/*
 * Drives the customer's support form end to end against the local JSON session server from stubs/.
 * Stand launches Server.exe under mono on a free loopback port and waits until it accepts
 * connections. Each test points the form at it through the SUPPORT_ENDPOINT environment variable,
 * opens the form by reflection, and reads or clicks its private controls by field name. Technician
 * posts the technician's actions using the code the form displayed. Parallel runs are turned off,
 * so one test at a time sets that process-wide variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the stubs/ stand-in on a free port of this machine for the tests, and stops it after them.
public class Stand : IDisposable {
    public readonly string Endpoint; readonly Process process;
    /// <summary>
    /// Binding to port 0 makes the system choose an unused loopback port, which is read back from
    /// LocalEndpoint before the probe is released.
    /// </summary>
    public static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    public Stand() {
        var port = FreePort(); Endpoint = "http://127.0.0.1:" + port + "/session";
        process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe") + "\" " + port) { UseShellExecute = false });
        // Tries to connect every 100 ms. The filter stops catching once tries reaches 100, so
        // after 101 failed attempts, about ten seconds, the SocketException escapes the
        // constructor instead of waiting forever.
        for (var tries = 0; ; tries++) try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
    }
    /// <summary>
    /// Killing the process discards every session, since the server keeps them only in memory.
    /// </summary>
    public void Dispose() { process.Kill(); }
}

public class SupportTests : IClassFixture<Stand> {
    readonly string endpoint; string code;
    /// <summary>
    /// xUnit builds a new instance for each test, so this line restores the real endpoint even
    /// after an earlier test called ServerGone.
    /// </summary>
    public SupportTests(Stand stand) { endpoint = stand.Endpoint; Environment.SetEnvironmentVariable("SUPPORT_ENDPOINT", endpoint); }
    /// <summary>
    /// The freshly probed port has no listener, so the form's next request fails to connect.
    /// </summary>
    static void ServerGone() => Environment.SetEnvironmentVariable("SUPPORT_ENDPOINT", "http://127.0.0.1:" + Stand.FreePort() + "/session");

    // The form as Main creates it, shown as Application.Run shows it.
    static Form Open() { var form = (Form)Activator.CreateInstance(Assembly.Load("Support").GetType("Support"), true); form.Show(); return form; }
    /// <summary>
    /// An unknown control name makes GetField return null, and the test then fails with a
    /// NullReferenceException.
    /// </summary>
    static T Field<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    static string Text(Form form, string name) => Field<Control>(form, name).Text;
    static void Click(Form form, string name) => Field<Button>(form, name).PerformClick();
    // Runs the message loop, which carries the timer's ticks and the requests' continuations, until done.
    static void Until(Func<bool> done) { for (var stop = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < stop; Thread.Sleep(10)) Application.DoEvents(); Assert.True(done()); }
    static void Status(Form form, string text) => Until(() => Text(form, "status") == text);
    /// <summary>
    /// The title shows the code as "123 456". Removing the space gives the six digits the server
    /// matches for join, reply and close.
    /// </summary>
    Form Started() { var form = Open(); Click(form, "start"); Until(() => Text(form, "status").StartsWith("Code expires")); code = Text(form, "title").Replace(" ", ""); return form; }
    Form Connected() { var form = Started(); Technician("join"); Until(() => Text(form, "title") == "Connected"); return form; }
    // The technician's side of the stand-in; "Gone" when it answers 410.
    string Technician(string action, string text = "") {
        var json = "{\"action\":\"" + action + "\",\"code\":\"" + code + "\",\"text\":\"" + text + "\"}";
        // WebClient raises WebException on a non-success status, and the status enum's name for
        // 410 is "Gone".
        try { using (var web = new WebClient()) return web.UploadString(endpoint, json); }
        catch (WebException ex) { return ((HttpWebResponse)ex.Response).StatusCode.ToString(); }
    }

    [Fact] public void OpensInStartState() {
        using (var form = Open()) {
            Assert.Equal("Let's get started", Text(form, "title"));
            Assert.True(Field<Button>(form, "start").Visible); Assert.Equal("Get my code", Text(form, "start"));
            Assert.Equal("Only share your code with a technician you contacted.", Text(form, "status"));
        }
    }
    [Fact] public void GetMyCodeShowsTheSplitCode() {
        using (var form = Started()) {
            Assert.Matches(@"^\d{3} \d{3}$", Text(form, "title")); Assert.Equal("Cancel", Text(form, "end"));
            Assert.Matches(@"^Code expires in 0[0-5]:\d\d$", Text(form, "status"));
        }
    }
    [Fact] public void TechnicianJoinsAndReplies() {
        using (var form = Started()) {
            // The reply is stored with sender "support" before the form polls, so a single refresh
            // shows both the connection and the message.
            Technician("join"); Technician("reply", "Hello");
            Until(() => Text(form, "title") == "Connected");
            Assert.Equal("End support session", Text(form, "end")); Assert.Matches(@"^Chat ends in \d\d:\d\d$", Text(form, "status"));
            Assert.False(Field<Label>(form, "hint").Visible); Assert.StartsWith("Velvovex: Hello", Text(form, "history"));
        }
    }
    [Fact] public void SendsTypedTextButNotBlank() {
        using (var form = Connected()) {
            var input = Field<TextBox>(form, "input");
            input.Text = "  "; Click(form, "send");
            input.Text = "Printer"; Click(form, "send");
            Until(() => Text(form, "history").Contains("You: Printer")); Assert.Equal("", input.Text);
            // A repeated join on a connected session only returns its state. Exactly one
            // "customer" entry proves the blank text was never sent.
            Assert.Single(Regex.Matches(Technician("join"), "customer"));
        }
    }
    [Fact] public void EndResetsAndEndsTheSession() {
        using (var form = Started()) {
            // Cancel ends the session on the server, so the technician's join afterward is
            // refused.
            Click(form, "end"); Status(form, "Session ended.");
            Assert.Equal("Let's get started", Text(form, "title")); Assert.Equal("Gone", Technician("join"));
        }
    }
    [Fact] public void CloseEndsTheSessionFirst() {
        // A form with no session disposes at once. A started one is polled until disposed, and the
        // later 410 shows it ended its session.
        var idle = Open(); idle.Close(); Assert.True(idle.IsDisposed);
        var form = Started(); form.Close(); Until(() => form.IsDisposed); Assert.Equal("Gone", Technician("join"));
    }

    [Fact] public void FailuresShowTheirStatus() {
        ServerGone();
        using (var form = Open()) { Click(form, "start"); Status(form, "Unable to connect. Please try again."); }
        Environment.SetEnvironmentVariable("SUPPORT_ENDPOINT", endpoint);
        using (var form = Started()) {
            // The server ends the session, and the form's next poll receives 410 and returns to
            // the start state.
            Technician("close"); Status(form, "Session ended or code expired."); Assert.Equal("Let's get started", Text(form, "title"));
        }
        using (var form = Connected()) {
            ServerGone(); Status(form, "Connection interrupted. Checking again...");
            Field<TextBox>(form, "input").Text = "Hi"; Click(form, "send"); Status(form, "Message unconfirmed. Check the chat before resending.");
            Click(form, "end"); Status(form, "Disconnected here. The server will close any remaining session automatically.");
        }
    }
}
