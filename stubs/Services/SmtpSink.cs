// Stand-in for the mail server EmailController sends through (the mailer-* settings): an SMTP sink on
// 127.0.0.1 that accepts every message and keeps it as a file <time>-<n>.eml in its folder, the envelope
// in X-Envelope-From / X-Envelope-To header lines in front of the message as received.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Services
{
    public static class SmtpSink
    {
        private static int counter;

        public static void Run(int port, string dir)
        {
            Directory.CreateDirectory(dir);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SMTP sink on 127.0.0.1:{port}, messages in {dir}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    try { Serve(client, dir); }
                    catch (Exception e) { Console.Error.WriteLine(e.Message); }
                    finally { client.Dispose(); }
                });
            }
        }

        private static void Serve(TcpClient client, string dir)
        {
            using var stream = client.GetStream();
            // Decoding as ASCII turns each byte above 0x7F into '?', so unlike a server that takes
            // 8-bit mail, the kept file need not match the bytes that were sent.
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            writer.WriteLine("220 localhost SMTP sink ready");
            string from = null;
            var to = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                string arg = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
                switch (verb)
                {
                    case "EHLO":
                    case "HELO":
                        // No extensions follow the greeting, so unlike a real server this sink
                        // offers no AUTH, STARTTLS or SIZE, and a client that insists on them
                        // stops here.
                        writer.WriteLine("250 localhost");
                        break;
                    case "MAIL":
                        from = Address(arg);
                        to.Clear();
                        writer.WriteLine("250 OK");
                        break;
                    case "RCPT":
                        // RFC 5321 wants 503 for RCPT before MAIL, but here any recipient is taken
                        // at any time.
                        to.Add(Address(arg));
                        writer.WriteLine("250 OK");
                        break;
                    case "DATA":
                        if (from == null || to.Count == 0)
                        {
                            writer.WriteLine("503 need MAIL and RCPT first");
                            break;
                        }
                        writer.WriteLine("354 end with <CRLF>.<CRLF>");
                        var message = new StringBuilder();
                        message.Append("X-Envelope-From: ").Append(from).Append("\r\n");
                        message.Append("X-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            message.Append(line.StartsWith('.') ? line.Substring(1) : line).Append("\r\n");
                        }
                        string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref counter)}.eml";
                        File.WriteAllText(Path.Combine(dir, name + ".tmp"), message.ToString());
                        File.Move(Path.Combine(dir, name + ".tmp"), Path.Combine(dir, name));
                        Console.WriteLine($"kept {name}: from {from} to {string.Join(", ", to)}");
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 OK kept");
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 OK");
                        break;
                    case "NOOP":
                        writer.WriteLine("250 OK");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 bye");
                        return;
                    default:
                        writer.WriteLine("502 command not implemented");
                        break;
                }
            }
        }

        // "FROM:<a@b> SIZE=1" -> "a@b"
        private static string Address(string arg)
        {
            int start = arg.IndexOf('<'), end = arg.IndexOf('>');
            if (start >= 0 && end > start)
            {
                return arg.Substring(start + 1, end - start - 1);
            }
            return arg.Substring(arg.IndexOf(':') + 1).Trim();
        }
    }
}
