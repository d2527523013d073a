/*
 * Runs a customer support session from one window against a single JSON endpoint. "Get my code"
 * posts a start action and shows the returned code. A 2.5-second timer then polls with read
 * actions until the server reports a connection, and after that the chat view replaces the hint.
 * All requests go through Post, which returns a deserialized State or throws. The busy, leaving
 * and closing flags, together with a check that the token hasn't changed during a request, stop
 * overlapping ticks, clicks and shutdown from acting on a session that has already changed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

class Support : Form {
    static string Endpoint => Environment.GetEnvironmentVariable("SUPPORT_ENDPOINT") ?? "https://support.velvovex.example/session";
    string token, code;
    bool busy, leaving, closing;
    /// <summary>
    /// Counts messages already appended to history, so each response adds only the entries past
    /// this index. Reset sets it back to zero.
    /// </summary>
    int seen;
    readonly Label title = new Label(), hint = new Label(), status = new Label();
    readonly Button start = new Button(), end = new Button(), send = new Button();
    readonly TextBox history = new TextBox(), input = new TextBox();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so its handler and the button handlers
    /// never run in parallel. They can still interleave at each await.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2500 };
    readonly Color ink = Color.FromArgb(32,36,40), red = Color.FromArgb(174,38,52);
    Support() {
        Text = "FensaTo"; ClientSize = new Size(460, 515);
        StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedSingle;
        AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.White; ForeColor = ink; Font = new Font("Segoe UI", 11);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var dark = Color.FromArgb(17,18,20);
        var header = new Panel { BackColor = dark }; Place(header, 0, 0, 460, 60, "");
        var logo = new PictureBox { Image = Image.FromStream(typeof(Support).Assembly.GetManifestResourceStream("velvovex.png")), SizeMode = PictureBoxSizeMode.Zoom, BackColor = dark };
        logo.SetBounds(24,12,142,36); header.Controls.Add(logo);
        var divider = new Panel { BackColor = Color.FromArgb(80,84,86) }; divider.SetBounds(187,15,1,30); header.Controls.Add(divider);
        var headerTitle = new Label { ForeColor = Color.White, Text = "Support", TextAlign = ContentAlignment.MiddleLeft }; headerTitle.SetBounds(206,12,180,36); header.Controls.Add(headerTitle);
        Place(new Panel { BackColor = red }, 0,60,460,3,"");
        title.Font = new Font("Segoe UI", 23, FontStyle.Bold);
        Place(title,24,70,420,61,"Get help");
        Place(hint,26,134,405,143,"");
        // History takes up the same area as the hint and start button. Only one group is visible
        // at a time: Reset shows the hint, and a connected response shows the chat.
        Place(start,26,278,408,52,"Get my code"); Place(history,26,131,408,205,""); history.Multiline = true; history.ReadOnly = true; history.ScrollBars = ScrollBars.Vertical; history.BackColor = Color.White; Place(input,26,347,305,38,""); input.MaxLength = 1200; Place(send,338,344,96,34,"Send");
        foreach (var button in new[] { start, send }) { button.FlatStyle = FlatStyle.Flat; button.BackColor = red; button.ForeColor = Color.White; }
        Place(status,26,390,410,54,""); Place(end,26,448,408,44,"Close");
        start.Click += async (o,e) => await Run("start"); send.Click += async (o,e) => await Run("send"); timer.Tick += async (o,e) => await Run("read");
        end.Click += async (o, e) => { if (token == null) Close(); else await EndRoom(); };
        // An async handler can't hold the form open while it awaits. So it cancels the close, ends
        // the room, then calls Close again. By then Reset has cleared token, so the second pass
        // exits at the first check.
        FormClosing += async (o, e) => {
            if (token == null || closing) return; e.Cancel = true;
            // If the Close button's EndRoom is already running, the close is only cancelled, and
            // the window stays open.
            if (leaving) return;
            closing = true; await EndRoom(); Close();
        };
        Reset("Only share your code with a technician you contacted.");
    }
    void Place(Control item,int x,int y,int width,int height,string text) { item.SetBounds(x,y,width,height); item.Text = text; Controls.Add(item); }
    void Reset(string message) {
        timer.Stop(); token = code = null; seen = 0; input.Visible = send.Visible = history.Visible = false; history.Clear(); input.Clear();
        title.Text = "Let's get started"; hint.Text = "Get a temporary code and read it to your Velvovex technician to start a chat. They may use AI to help with your messages.\r\n\r\nYour screen stays private. Never send passwords or sign-in codes."; status.Text = message;
        start.Visible = hint.Visible = true; end.Text = "Close"; AcceptButton = start;
    }
    /// <summary>
    /// The 8-second token aborts the request, and the pending await then fails with a WebException.
    /// Error statuses such as 410 arrive as a WebException that carries the response, which Run
    /// inspects.
    /// </summary>
    static async Task<State> Post(object data) {
        var json = new JavaScriptSerializer();
        var req = (HttpWebRequest)WebRequest.Create(Endpoint); req.Method = "POST"; req.AllowAutoRedirect = false; req.ContentType = "application/json"; req.Headers["X-Velvovex"] = "1";
        var bytes = System.Text.Encoding.UTF8.GetBytes(json.Serialize(data)); req.ContentLength = bytes.Length;
        using (var timeout = new CancellationTokenSource(8000))
        using (timeout.Token.Register(req.Abort))
        {
            using (var stream = await req.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
            using (var response = (HttpWebResponse)await req.GetResponseAsync())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // A success status other than 200, such as 204, is turned into a WebException with
                // no response.
                if (response.StatusCode != HttpStatusCode.OK) throw new WebException();
                return json.Deserialize<State>(await reader.ReadToEndAsync());
            }
        }
    }
    async Task EndRoom() {
        if (leaving) return; leaving = true; timer.Stop(); end.Enabled = false;
        // The token is copied before Reset clears it, so the end request still names the session
        // being closed.
        string endingToken = token; Reset("Ending session..."); start.Enabled = false;
        try { await Post(new { action="end", token=endingToken }); status.Text = "Session ended."; }
        catch { status.Text = "Disconnected here. The server will close any remaining session automatically."; }
        leaving = false; start.Enabled = end.Enabled = true;
    }
    async Task Run(string action) {
        // && binds tighter than ||, so the blank-text check applies only to send.
        if (busy || leaving || action == "send" && string.IsNullOrWhiteSpace(input.Text)) return;
        // The token is captured before the await. If Reset or EndRoom replaces it meanwhile, the
        // check after the await discards the stale result.
        var active = token; busy = true; start.Enabled = send.Enabled = false;
        var message = input.Text;
        try {
            var result = await Post(new { action=action,token=active,consent=true,text=action=="send"?message:"" });
            if (IsDisposed || active != token || leaving) return;
            // The code is split after its third character for reading aloud, for example 482913
            // becomes "482 913".
            if (action == "start") { code = result.code.Insert(3," "); token = result.token; start.Visible = false; title.Text = code; hint.Text = "Read this code to your technician. Keep this window open while they connect."; end.Text = "Cancel"; timer.Start(); }
            if (result.connected) {
                title.Text = "Connected"; code = null; hint.Visible = false; history.Visible = input.Visible = send.Visible = true; AcceptButton = send; end.Text = "End support session";
                // Input is cleared only if the user hasn't typed more during the request.
                if (action == "send" && input.Text == message) input.Clear();
                for (; seen < result.messages.Length; seen++) history.AppendText((result.messages[seen].sender == "support" ? "Velvovex: " : "You: ") + result.messages[seen].text + "\r\n\r\n");
            }
            // Remaining seconds are shown as minutes and seconds, for example 125 shows as 02:05.
            status.Text = (result.connected ? "Chat ends in " : "Code expires in ") + TimeSpan.FromSeconds(result.remaining).ToString("mm\\:ss");
        } catch (WebException ex) {
            if (IsDisposed || active != token || leaving) return;
            using (var response = ex.Response as HttpWebResponse) {
                // 410 Gone resets the window to its start state. Other failures keep the session,
                // with wording that depends on whether a token exists and on the action.
                if (response != null && response.StatusCode == HttpStatusCode.Gone) { Reset("Session ended or code expired."); }
                else status.Text = token != null
                    ? (action == "send" ? "Message unconfirmed. Check the chat before resending." : "Connection interrupted. Checking again...")
                    : "Unable to connect. Please try again.";
            }
        } catch (Exception) { if (!IsDisposed && active == token && !leaving) status.Text = "Unable to confirm the connection."; }
        finally { busy = false; if (!IsDisposed && !leaving) start.Enabled = send.Enabled = true; }
    }
    class Line { public string sender, text; }
    class State { public string token, code; public bool connected; public Line[] messages; public int remaining; public bool ended; }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Support()); }
}
