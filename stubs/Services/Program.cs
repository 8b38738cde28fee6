// Stand-ins for hosts that can't be had here, one sub-command each:
//   smtp --port P --dir D                     SMTP sink (the mail server of EmailController)
//   lexisnexis --port P --names FILE [--accounts FILE]   LexisNexis screening service (LexisNexisAdapter)
//   fsso-keys --port P --key FILE              FSSO issuer's key endpoint (a tenant's fetchKeyUrl)
namespace Services
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var opts = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                opts[args[i].TrimStart('-')] = args[i + 1];
            }
            string command = args.Length > 0 ? args[0] : "";
            if (!opts.ContainsKey("port"))
            {
                Console.Error.WriteLine("usage: Services smtp|lexisnexis|fsso-keys --port P ...");
                return 2;
            }
            int port = int.Parse(opts["port"]);
            switch (command)
            {
                case "smtp":
                    SmtpSink.Run(port, opts["dir"]);
                    return 0;
                case "lexisnexis":
                    string names = opts["names"];
                    string accounts = opts.ContainsKey("accounts") ? opts["accounts"]
                        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(names)), "accounts.txt");
                    LexisNexisService.Run(port, names, accounts);
                    return 0;
                case "fsso-keys":
                    FssoKeys.Run(port, opts["key"]);
                    return 0;
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    return 2;
            }
        }
    }
}
