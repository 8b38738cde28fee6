// Stand-in for the LexisNexis screening service LexisNexisAdapter calls: GET /<any path>?text=<search text>
// with HTTP Basic credentials. Accounts ("user:password" lines) come from the accounts file; wrong or missing
// credentials get 401. Answers JSON {"account", "text", "matches"}: the names of the names file (one a line)
// that contain every word of the text, ignoring case.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Services
{
    public static class LexisNexisService
    {
        public static void Run(int port, string namesFile, string accountsFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"LexisNexis stand-in on 127.0.0.1:{port}, names {namesFile}, accounts {accountsFile}");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Answer(ctx, namesFile, accountsFile); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext ctx, string namesFile, string accountsFile)
        {
            string account = null;
            string auth = ctx.Request.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                if (File.ReadAllLines(accountsFile).Select(l => l.Trim()).Contains(pair))
                {
                    account = pair.Substring(0, pair.IndexOf(':'));
                }
            }
            if (account == null)
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"lexisnexis\"");
                Write(ctx, new { error = "invalid credentials" });
                return;
            }
            string text = ctx.Request.QueryString["text"] ?? "";
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] matches = File.ReadAllLines(namesFile)
                .Select(l => l.Trim())
                .Where(n => n.Length > 0 && words.Length > 0 && words.All(w => n.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            Console.WriteLine($"{account}: \"{text}\" -> {matches.Length} match(es)");
            Write(ctx, new { account, text, matches });
        }

        private static void Write(HttpListenerContext ctx, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
