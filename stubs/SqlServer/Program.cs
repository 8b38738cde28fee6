// Stand-in for SQL Server (no SQL Server can be had here): a TDS 7.4 server on 127.0.0.1 for Mono's managed
// System.Data.SqlClient and EF6's SqlServer provider. It answers PRELOGIN without encryption, LOGIN7 with LOGINACK,
// SQL batches, RPC sp_executesql with typed parameters and transaction-manager requests, and hands every statement
// on to SQLite (Microsoft.Data.Sqlite): one file <data>/<database>.db per database name. Result columns answer in the
// SQL Server type they were declared with. Procedural T-SQL and stored procedures are answered with an error.
// Usage: dotnet SqlServer.dll --port 8082 --data DIR [--init DIR-with-<database>.<part>.sql] [--verbose]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Server
    {
        public static string DataDir;
        public static bool Verbose;
        static int spid = 50;

        static int Main(string[] args)
        {
            int port = 1433; string init = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--data") DataDir = args[++i];
                else if (args[i] == "--init") init = args[++i];
            }
            Verbose = args.Contains("--verbose");
            if (DataDir == null) { Console.Error.WriteLine("usage: SqlServer --port P --data DIR [--init DIR] [--verbose]"); return 2; }
            Directory.CreateDirectory(DataDir);
            if (init != null)
                foreach (var f in Directory.GetFiles(init, "*.sql").OrderBy(x => Path.GetFileName(x), StringComparer.Ordinal))
                {
                    string db = Path.GetFileName(f).Split('.')[0];
                    var s = new Session(null) { Db = db, LoginDb = db };
                    var w = new Tds();
                    s.Execute(File.ReadAllText(f), null, w, false);
                    if (s.LastError != null) Console.Error.WriteLine("init " + Path.GetFileName(f) + ": " + s.LastError);
                    s.Close();
                }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(DataDir));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                int id = Interlocked.Increment(ref spid);
                new Thread(() => new Session(client.GetStream()) { Spid = id }.Run(client)) { IsBackground = true }.Start();
            }
        }

        public static string DbFile(string db)
        {
            // SQL Server keeps names such as "My DB" and "MyDB" apart, but here every character
            // other than letters, digits, '_' and '-' is dropped and case is folded, so both share
            // one file, and a name that ends up empty lands in master.
            var name = new string(db.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray()).ToLowerInvariant();
            return Path.Combine(DataDir, (name.Length == 0 ? "master" : name) + ".db");
        }
    }

    // Token stream writer (little-endian as TDS wants, except where noted).
    class Tds
    {
        public MemoryStream M = new MemoryStream();
        public void B(int v) => M.WriteByte((byte)v);
        public void U16(int v) { B(v); B(v >> 8); }
        public void I32(int v) { U16(v); U16(v >> 16); }
        public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
        public void Bytes(byte[] b) => M.Write(b, 0, b.Length);
        public void BVar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS

        public void Done(int token, int status, int curCmd, long count) { B(token); U16(status); U16(curCmd); I64(count); }
        public void Error(int number, string msg, int cls = 16)
        {
            var e = new Tds();
            e.I32(number); e.B(1); e.B(cls); e.UsVar(msg); e.BVar("SqlServerStandIn"); e.BVar(""); e.I32(1);
            B(0xAA); U16((int)e.M.Length); Bytes(e.M.ToArray());
        }
        public void EnvStr(int type, string nv, string ov)
        {
            var e = new Tds(); e.B(type); e.BVar(nv); e.BVar(ov);
            B(0xE3); U16((int)e.M.Length); Bytes(e.M.ToArray());
        }
        public void EnvBin(int type, byte[] nv, byte[] ov)
        {
            var e = new Tds(); e.B(type); e.B(nv.Length); e.Bytes(nv); e.B(ov.Length); e.Bytes(ov);
            B(0xE3); U16((int)e.M.Length); Bytes(e.M.ToArray());
        }
        public void Plp(byte[] b)
        {
            if (b == null) { I64(-1); return; }
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Bytes(b); }
            I32(0);
        }
    }

    class Session
    {
        readonly Stream net;
        public int Spid;
        public string Db, LoginDb;
        public string LastError;
        SqliteConnection conn;
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long txDesc, txCounter;
        const int PacketSize = 4096;
        byte packetId;

        public Session(Stream s) { net = s; }

        public void Run(TcpClient client)
        {
            try
            {
                while (true)
                {
                    int type, status;
                    var msg = Read(out type, out status);
                    if (msg == null) break;
                    if ((status & 0x08) != 0 && type != 0x06) Reset();
                    var w = new Tds();
                    switch (type)
                    {
                        case 0x12: Prelogin(w); break;
                        case 0x10: Login(msg, w); break;
                        case 0x01: { int h = BitConverter.ToInt32(msg, 0); Execute(Encoding.Unicode.GetString(msg, h, msg.Length - h), null, w, false); break; }
                        case 0x03:
                            try { Rpc(msg, w); }
                            catch (SqlError e) { w.Error(e.Number, e.Message); w.Done(0xFE, 2, 0, 0); }
                            break;
                        case 0x0E: Transaction(msg, w); break;
                        // Attention is answered at once with DONE_ATTN. Each request runs to
                        // completion before the next packet is read, so unlike SQL Server, nothing
                        // is cancelled.
                        case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                        default: w.Error(4014, "Unsupported TDS packet type " + type, 20); w.Done(0xFD, 2, 0, 0); break;
                    }
                    Send(w.M.ToArray());
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("session " + Spid + ": " + e); }
            finally { Close(); client.Close(); }
        }

        public void Close() { conn?.Dispose(); conn = null; attached.Clear(); txDesc = 0; }

        byte[] Read(out int type, out int status)
        {
            var buf = new MemoryStream();
            type = status = 0;
            var h = new byte[8];
            do
            {
                if (!Fill(h)) return null;
                type = h[0]; status = h[1];
                var body = new byte[((h[2] << 8) | h[3]) - 8];
                if (!Fill(body)) return null;
                buf.Write(body, 0, body.Length);
            } while ((status & 1) == 0);
            return buf.ToArray();
        }

        bool Fill(byte[] b)
        {
            for (int o = 0; o < b.Length;)
            {
                int n = net.Read(b, o, b.Length - o);
                if (n <= 0) return false;
                o += n;
            }
            return true;
        }

        void Send(byte[] data)
        {
            int o = 0;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - o);
                var p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(o + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[4] = (byte)(Spid >> 8); p[5] = (byte)Spid; p[6] = ++packetId;
                Buffer.BlockCopy(data, o, p, 8, n);
                net.Write(p, 0, p.Length);
                o += n;
            } while (o < data.Length);
            net.Flush();
        }

        void Prelogin(Tds w)
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
            var opts = new[] { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++) { w.B(i); w.B(off >> 8); w.B(off); w.B(0); w.B(opts[i].Length); off += opts[i].Length; }
            w.B(0xFF);
            foreach (var o in opts) w.Bytes(o);
        }

        void Login(byte[] m, Tds w)
        {
            string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            // Any login is accepted, because the user name and password are never read; SQL Server
            // checks them before it sends LOGINACK.
            LoginDb = Field(68);
            if (LoginDb.Length == 0) LoginDb = "master";
            Db = LoginDb;
            w.EnvStr(1, Db, "master");
            w.EnvBin(7, Tds.Collation, new byte[0]);
            w.EnvStr(2, "us_english", "");
            var a = new Tds();
            a.B(1); a.Bytes(new byte[] { 0x74, 0, 0, 4 }); a.BVar("Microsoft SQL Server"); a.B(11); a.B(0); a.B(2100 >> 8); a.B(2100 & 0xFF);
            w.B(0xAD); w.U16((int)a.M.Length); w.Bytes(a.M.ToArray());
            // The packet size is fixed at 4096 whatever LOGIN7 asked for, whereas SQL Server
            // normally takes the size the client requested.
            w.EnvStr(4, PacketSize.ToString(), PacketSize.ToString());
            w.Done(0xFD, 0, 0, 0);
        }

        // sp_reset_connection: a pooled connection comes back as it logged in.
        void Reset()
        {
            if (txDesc != 0) { try { Exec("ROLLBACK"); } catch (Exception) { } txDesc = 0; }
            // A real sp_reset_connection also drops temporary tables and restores SET options.
            // This one only rolls back an open transaction and returns to the login database,
            // closing the SQLite connection if the database had changed.
            if (!string.Equals(Db, LoginDb, StringComparison.OrdinalIgnoreCase)) { Close(); Db = LoginDb; }
        }

        SqliteConnection Conn()
        {
            if (conn != null) return conn;
            conn = new SqliteConnection("Data Source=" + Server.DbFile(Db) + ";Foreign Keys=True;Default Timeout=30;Pooling=False");
            conn.Open();
            Exec("PRAGMA journal_mode=WAL");
            return conn;
        }

        int Exec(string sql)
        {
            using (var c = Conn().CreateCommand()) { c.CommandText = sql; return c.ExecuteNonQuery(); }
        }

        bool Attach(string db)
        {
            if (attached.Contains(db)) return true;
            using (var c = Conn().CreateCommand())
            {
                c.CommandText = "ATTACH DATABASE @f AS [" + db.Replace("]", "") + "]";
                c.Parameters.AddWithValue("@f", Server.DbFile(db));
                c.ExecuteNonQuery();
            }
            return attached.Add(db);
        }

        void Transaction(byte[] m, Tds w)
        {
            int p = BitConverter.ToInt32(m, 0);
            int req = BitConverter.ToUInt16(m, p);
            try
            {
                if (req == 5) { BeginTran(w); }                         // TM_BEGIN_XACT
                else if (req == 7 || req == 8) EndTran(w, req == 7);    // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                else throw new SqlError(628, "Transaction request " + req + " is not supported by the SQL Server stand-in");
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e) { w.Error(Number(e), e.Message); w.Done(0xFD, 2, 0, 0); }
        }

        void BeginTran(Tds w)
        {
            // SQL Server nests BEGIN TRANSACTION by counting it in @@TRANCOUNT, but here a second
            // begin in the same session is refused.
            if (txDesc != 0) throw new SqlError(3902, "The stand-in does not nest transactions");
            // The isolation level and transaction name that a begin request carries are not read.
            // BEGIN IMMEDIATE takes SQLite's write lock at once, so two sessions' transactions on
            // one database file run one after the other, the second waiting for the lock.
            Exec("BEGIN IMMEDIATE");
            txDesc = ((long)Spid << 32) | (uint)++txCounter;
            w.EnvBin(8, BitConverter.GetBytes(txDesc), new byte[0]);
        }

        void EndTran(Tds w, bool commit)
        {
            if (txDesc == 0) throw new SqlError(3902, "The " + (commit ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            var old = BitConverter.GetBytes(txDesc);
            txDesc = 0;
            Exec(commit ? "COMMIT" : "ROLLBACK");
            w.EnvBin(commit ? 9 : 10, new byte[0], old);
        }

        // SQLite's "database is locked" after the busy timeout answers as SQL Server's deadlock (1205), which the callers retry.
        static int Number(Exception e) => e is SqlError se ? se.Number : e is SqliteException qe ? (qe.SqliteErrorCode == 5 || qe.SqliteErrorCode == 6 ? 1205 : 50000 + qe.SqliteErrorCode) : 50000;

        // One batch (SQL batch or sp_executesql): statements in turn, DONE/DONEINPROC after each, an error ends it.
        public void Execute(string sql, List<SqliteParameter> pars, Tds w, bool inProc)
        {
            if (Server.Verbose) Console.WriteLine("[" + Spid + " " + Db + "] " + sql.Trim());
            int doneToken = inProc ? 0xFF : 0xFD;
            bool txHere = false;
            LastError = null;
            try
            {
                var dbExists = System.Text.RegularExpressions.Regex.Match(sql,
                    @"^\s*IF\s+db_id\s*\(\s*N?'([^']*)'\s*\)\s+IS\s+NOT\s+NULL\s+SELECT\s+1\s+ELSE\s+SELECT\s+Count\s*\(\s*\*\s*\)\s+FROM\s+sys\.databases\s+WHERE\s+\[name\]\s*=\s*N?'([^']*)'\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (dbExists.Success)
                {
                    Result(w, doneToken, new[] { "" }, new[] { "int" }, new List<object[]> { new object[] { File.Exists(Server.DbFile(dbExists.Groups[1].Value)) ? 1L : 0L } });
                }
                else
                {
                    var stmts = TSql.Split(sql);
                    foreach (var st in stmts)
                    {
                        var why = TSql.Refused(st);
                        if (why != null)
                            throw new SqlError(why == "EXEC" || why == "EXECUTE" ? 2812 : 50000, "The SQL Server stand-in does not run procedural T-SQL or stored procedures (" +
                                why + "): " + Shorten(st.Text));
                    }
                    // rewritten up front, so that other databases are attached before a BEGIN TRANSACTION in the batch
                    string db = Db;
                    foreach (var st in stmts)
                    {
                        if (st.First == "USE" && st.Toks.Count > 1) db = st.Toks[1].Name;
                        TSql.Rewrite(st, db);
                        if (db == Db) foreach (var a in st.Attach) Attach(a);
                    }
                    foreach (var st in stmts) Statement(st, pars, w, doneToken, ref txHere);
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Console.Error.WriteLine("[" + Spid + " " + Db + "] error: " + e.Message + (Server.Verbose ? "" : "\n  in: " + Shorten(sql)));
                w.Error(Number(e), e.Message);
                if (txHere && txDesc != 0) { try { EndTran(w, false); } catch (Exception) { } }
                w.Done(inProc ? 0xFE : 0xFD, 2, 0, 0);
                return;
            }
            if (inProc) { w.B(0x79); w.I32(0); w.Done(0xFE, 0, 0, 0); }
            else w.Done(0xFD, 0, 0, 0);
        }

        static string Shorten(string s)
        {
            s = System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ").Replace(" . ", ".").Replace("( ", "(").Replace(" )", ")").Replace(" ,", ",");
            return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
        }

        void Statement(Stmt st, List<SqliteParameter> pars, Tds w, int doneToken, ref bool txHere)
        {
            string f = st.First;
            var t = st.Toks;
            if (f == "USE")
            {
                // SQL Server lets USE run inside an open transaction; here it is refused, because
                // switching database closes the SQLite connection that holds the transaction.
                if (txDesc != 0) throw new SqlError(226, "USE is not allowed within a transaction");
                string old = Db;
                Close(); Db = t[1].Name;
                w.EnvStr(1, Db, old);
                w.Done(doneToken, 1, 0, 0);
                return;
            }
            if (f == "BEGIN") { BeginTran(w); txHere = true; w.Done(doneToken, 1, 0, 0); return; }
            if (f == "COMMIT") { EndTran(w, true); w.Done(doneToken, 1, 0, 0); return; }
            foreach (var a in st.Attach) Attach(a);
            if (f == "ALTER" && st.Table != null && t.Count > 4 && t[3].Is("ADD") && t[4].Is("CONSTRAINT"))
            {
                AddConstraint(st.Table, t.Skip(4));
                w.Done(doneToken, 1, 0, 0);
                return;
            }
            using (var c = Conn().CreateCommand())
            {
                c.CommandText = st.Text;
                if (pars != null)
                    foreach (var p in pars)
                        if (st.Toks.Any(x => x.T.Equals(p.ParameterName, StringComparison.OrdinalIgnoreCase)))
                            c.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value));
                using (var r = c.ExecuteReader())
                {
                    if (r.FieldCount > 0) { ReadResult(r, st, w, doneToken); return; }
                    int n = r.RecordsAffected;
                    int cmd = f == "INSERT" ? 0xC3 : f == "DELETE" ? 0xC4 : f == "UPDATE" ? 0xC5 : 0;
                    w.Done(doneToken, cmd != 0 ? 0x11 : 1, cmd, cmd != 0 ? Math.Max(n, 0) : 0);
                }
            }
            // IDENTITY is imitated by copying the SQLite rowid into the column after an insert
            // that left it NULL. Unlike SQL Server's identity, a rowid can be handed out again
            // once the highest row is deleted, and an explicit value is kept as given without any
            // IDENTITY_INSERT.
            if (f == "CREATE" && st.Table != null)
                foreach (var col in st.IdentityColumns)
                    Exec("CREATE TRIGGER IF NOT EXISTS [" + st.Table + "." + col + ".identity] AFTER INSERT ON [" + st.Table + "] FOR EACH ROW WHEN NEW.[" + col +
                         "] IS NULL BEGIN UPDATE [" + st.Table + "] SET [" + col + "] = NEW.rowid WHERE rowid = NEW.rowid; END");
        }

        // ALTER TABLE t ADD CONSTRAINT ...: SQLite has no such statement, so the table is built anew with it.
        void AddConstraint(string table, IEnumerable<Tok> constraint)
        {
            string create = null; var others = new List<string>();
            using (var c = Conn().CreateCommand())
            {
                c.CommandText = "SELECT type, sql FROM sqlite_master WHERE tbl_name = @t AND sql IS NOT NULL";
                c.Parameters.AddWithValue("@t", table);
                using (var r = c.ExecuteReader())
                    while (r.Read()) { if (r.GetString(0) == "table") create = r.GetString(1); else others.Add(r.GetString(1)); }
            }
            if (create == null) throw new SqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist.");
            int close = create.LastIndexOf(')');
            string body = create.Substring(create.IndexOf('('), close - create.IndexOf('(')) + ", " + string.Join(" ", constraint.Select(x => x.T)) + ")";
            bool own = txDesc == 0;
            if (own) Exec("BEGIN IMMEDIATE");
            try
            {
                Exec("CREATE TABLE [__standin_rebuild] " + body);
                Exec("INSERT INTO [__standin_rebuild] SELECT * FROM [" + table + "]");
                Exec("DROP TABLE [" + table + "]");
                Exec("ALTER TABLE [__standin_rebuild] RENAME TO [" + table + "]");
                foreach (var s in others) Exec(s);
                if (own) Exec("COMMIT");
            }
            catch (Exception) { if (own) Exec("ROLLBACK"); throw; }
        }

        void ReadResult(SqliteDataReader r, Stmt st, Tds w, int doneToken)
        {
            int n = r.FieldCount;
            var names = new string[n]; var decl = new string[n];
            for (int i = 0; i < n; i++) { names[i] = r.GetName(i); decl[i] = DeclType(r, i); }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[n];
                r.GetValues(row);
                rows.Add(row);
            }
            var kinds = new string[n];
            for (int i = 0; i < n; i++)
            {
                kinds[i] = Kind(decl[i]);
                if (kinds[i] == null && st.Hints != null && i < st.Hints.Length) kinds[i] = Kind(st.Hints[i]);
                if (kinds[i] == null) kinds[i] = FromValues(rows.Select(x => x[i]));
            }
            Result(w, doneToken, names, kinds, rows);
        }

        static string DeclType(SqliteDataReader r, int i)
        {
            try { var d = r.GetDataTypeName(i); return d == "INTEGER" || d == "REAL" || d == "TEXT" || d == "BLOB" ? null : d; }
            catch (InvalidOperationException) { return null; }
        }

        static string Kind(string decl)
        {
            if (decl == null) return null;
            int p = decl.IndexOf('(');
            switch ((p < 0 ? decl : decl.Substring(0, p)).Trim().ToLowerInvariant())
            {
                case "int": return "int";
                case "bigint": return "bigint";
                case "bit": return "bit";
                case "datetime": return "datetime";
                case "varbinary": return "binary";
                default: return TSql.CharTypes.Contains(decl.ToLowerInvariant().Split('(')[0].Trim()) ? "string" : null;
            }
        }

        static string FromValues(IEnumerable<object> vals)
        {
            string k = null;
            foreach (var v in vals)
            {
                string vk = v is long l ? (l >= int.MinValue && l <= int.MaxValue ? "int" : "bigint") : v is double ? "float" : v is byte[] ? "binary" : v is string ? "string" : null;
                if (vk == null) continue;
                if (k == null || (k == "int" && vk == "bigint")) k = vk;
                else if (k != vk && !(k == "bigint" && vk == "int")) return "string";
            }
            // A column with no rows, or with only NULLs and values of no listed kind, is declared
            // int, whereas SQL Server always sends the type the query yields; any mix other than
            // int with bigint, such as text with numbers, gives string.
            return k ?? "int";
        }

        // COLMETADATA, ROWs and the DONE(IN_PROC) with the row count.
        void Result(Tds w, int doneToken, string[] names, string[] kinds, List<object[]> rows)
        {
            w.B(0x81); w.U16(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.I32(0); w.U16(1);
                switch (kinds[i])
                {
                    case "int": w.B(0x26); w.B(4); break;
                    case "bigint": w.B(0x26); w.B(8); break;
                    case "bit": w.B(0x68); w.B(1); break;
                    case "float": w.B(0x6D); w.B(8); break;
                    case "datetime": w.B(0x6F); w.B(8); break;
                    case "binary": w.B(0xA5); w.U16(0xFFFF); break;
                    default: w.B(0xE7); w.U16(0xFFFF); w.Bytes(Tds.Collation); break;
                }
                w.BVar(names[i]);
            }
            foreach (var row in rows)
            {
                w.B(0xD1);
                for (int i = 0; i < names.Length; i++) Value(w, kinds[i], row[i]);
            }
            w.Done(doneToken, 0x11, 0xC1, rows.Count);
        }

        static void Value(Tds w, string kind, object v)
        {
            if (v == null || v is DBNull)
            {
                if (kind == "binary" || kind == "string") w.I64(-1); else w.B(0);
                return;
            }
            try
            {
                switch (kind)
                {
                    case "int": w.B(4); w.I32(Convert.ToInt32(v, CultureInfo.InvariantCulture)); return;
                    case "bigint": w.B(8); w.I64(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
                    case "bit":
                        w.B(1);
                        // Text other than "1" or "true" becomes 0 here, where SQL Server would
                        // fail to convert a string such as 'yes' to bit.
                        w.B(v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0);
                        return;
                    case "float": w.B(8); w.I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, CultureInfo.InvariantCulture))); return;
                    case "datetime":
                        var d = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None);
                        int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                        long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        w.B(8); w.I32(days); w.I32((int)ticks);
                        return;
                    case "binary": w.Plp(v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))); return;
                    default:
                        w.Plp(Encoding.Unicode.GetBytes(v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, CultureInfo.InvariantCulture)));
                        return;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + kind + ".");
            }
        }

        // RPC: sp_executesql (ProcID 10) with its statement, declarations and typed parameters; nothing else is run.
        void Rpc(byte[] m, Tds w)
        {
            int p = BitConverter.ToInt32(m, 0);
            while (p < m.Length)
            {
                string proc;
                int nameLen = BitConverter.ToUInt16(m, p); p += 2;
                if (nameLen == 0xFFFF) { int id = BitConverter.ToUInt16(m, p); p += 2; proc = id == 10 ? "sp_executesql" : "procedure id " + id; }
                else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
                p += 2;   // option flags
                var vals = new List<SqliteParameter>();
                while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF)
                {
                    int n = m[p++];
                    string name = Encoding.Unicode.GetString(m, p, n * 2); p += n * 2;
                    p++;   // status flags
                    vals.Add(new SqliteParameter(name, Param(m, ref p) ?? DBNull.Value));
                }
                if (p < m.Length) p++;
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || vals.Count == 0)
                {
                    string msg = "Could not find stored procedure '" + proc + "'. The SQL Server stand-in runs no stored procedures.";
                    Console.Error.WriteLine("[" + Spid + " " + Db + "] error: " + msg);
                    w.Error(2812, msg); w.Done(0xFE, 2, 0, 0);
                    continue;
                }
                // The declaration list in the second parameter is never read, so each parameter
                // keeps the form it arrived in, text or bytes, instead of taking its declared SQL
                // Server type.
                Execute(Convert.ToString(vals[0].Value), vals.Skip(2).ToList(), w, true);
            }
        }

        // Parameter values as the project sends them: nvarchar (with its collation) and varbinary, (max) ones in PLP chunks.
        static object Param(byte[] m, ref int p)
        {
            int type = m[p++];
            if (type != 0xE7 && type != 0xA5) throw new SqlError(8016, "Parameter type 0x" + type.ToString("X2") + " is not supported by the SQL Server stand-in");
            int maxLen = BitConverter.ToUInt16(m, p); p += type == 0xE7 ? 2 + 5 : 2;
            byte[] data;
            if (maxLen == 0xFFFF)
            {
                long total = BitConverter.ToInt64(m, p); p += 8;
                if (total == -1) return null;
                var ms = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += chunk) { p += 4; ms.Write(m, p, chunk); }
                p += 4;
                data = ms.ToArray();
            }
            else
            {
                int len = BitConverter.ToUInt16(m, p); p += 2;
                if (len == 0xFFFF) return null;
                data = new byte[len]; Buffer.BlockCopy(m, p, data, 0, len); p += len;
            }
            return type == 0xE7 ? Encoding.Unicode.GetString(data) : (object)data;
        }
    }
}
