/*
 * Stand-in for the support server, which can't be had here. It serves the program's one JSON endpoint on
 * 127.0.0.1 at the port given as its argument and keeps its sessions in memory. The customer's actions
 * (start, read, send, end) name a session by its token; the technician's (join, reply, close) by its code.
 * A session past its time, ended or unknown answers 410 Gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

class Server {
    const int CodeSeconds = 300, ChatSeconds = 1800;
    class Request { public string action, token, code, text; }
    class Session { public string token, code; public bool connected, ended; public DateTime until; public List<object> messages = new List<object>(); }
    static void Main(string[] args) {
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/"); listener.Start();
        var sessions = new List<Session>(); var json = new JavaScriptSerializer(); var random = new Random();
        while (true) {
            var context = listener.GetContext(); var response = context.Response;
            var request = json.Deserialize<Request>(new StreamReader(context.Request.InputStream).ReadToEnd()); var action = request.action;
            var byCode = action == "join" || action == "reply" || action == "close";
            var session = action == "start" ? new Session { token = Guid.NewGuid().ToString("N"), code = random.Next(1000000).ToString("D6"), until = DateTime.UtcNow.AddSeconds(CodeSeconds) }
                : sessions.FindLast(s => byCode ? s.code == request.code : s.token == request.token);
            if (session == null || session.ended || session.until < DateTime.UtcNow) { response.StatusCode = 410; response.Close(); continue; }
            if (action == "start") sessions.Add(session);
            else if (action == "join" && !session.connected) { session.connected = true; session.until = DateTime.UtcNow.AddSeconds(ChatSeconds); }
            else if (action == "send" || action == "reply") session.messages.Add(new { sender = action == "reply" ? "support" : "customer", request.text });
            else if (action == "end" || action == "close") session.ended = true;
            var answer = System.Text.Encoding.UTF8.GetBytes(json.Serialize(new { session.token, session.code, session.connected, session.messages, remaining = (int)(session.until - DateTime.UtcNow).TotalSeconds, session.ended }));
            response.ContentType = "application/json"; response.OutputStream.Write(answer, 0, answer.Length); response.Close();
        }
    }
}
