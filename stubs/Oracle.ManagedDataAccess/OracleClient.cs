// Stand-in for Oracle.ManagedDataAccess.Client (the Oracle data provider, not served by any registry here):
// OracleConnection, OracleCommand and OracleException, only the members ConnectionOpener and DbQueryDictFetcher use.
// They hand on to System.Data.Odbc with the same connection string; an ODBC error surfaces as OracleException.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : DbConnection
    {
        internal readonly OdbcConnection inner;

        public OracleConnection() : this("")
        {
        }

        public OracleConnection(string connectionString)
        {
            // The connection string goes to an OdbcConnection, so it must be an ODBC one. The real
            // OracleConnection talks to Oracle itself and takes Oracle connection strings.
            inner = new OdbcConnection(connectionString);
        }

        public override string ConnectionString { get { return inner.ConnectionString; } set { inner.ConnectionString = value; } }
        public override string Database { get { return inner.Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return inner.ServerVersion; } }
        public override ConnectionState State { get { return inner.State; } }

        public override void Open()
        {
            try
            {
                inner.Open();
            }
            catch (OdbcException e)
            {
                throw new OracleException(e);
            }
        }

        public override void Close()
        {
            inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OracleCommand("", this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class OracleCommand : DbCommand
    {
        private readonly OdbcCommand inner;
        private OracleConnection connection;

        public OracleCommand(string commandText, OracleConnection conn)
        {
            connection = conn;
            inner = new OdbcCommand(commandText, conn.inner);
        }

        public override string CommandText { get { return inner.CommandText; } set { inner.CommandText = value; } }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (OdbcTransaction)value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (OracleConnection)value;
                inner.Connection = connection == null ? null : connection.inner;
            }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        public override void Prepare()
        {
            inner.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            // Gives an OdbcParameter, where the real class gives an OracleParameter.
            return inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            try
            {
                return inner.ExecuteNonQuery();
            }
            catch (OdbcException e)
            {
                throw new OracleException(e);
            }
        }

        public override object ExecuteScalar()
        {
            try
            {
                return inner.ExecuteScalar();
            }
            catch (OdbcException e)
            {
                throw new OracleException(e);
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            try
            {
                return inner.ExecuteReader(behavior);
            }
            catch (OdbcException e)
            {
                throw new OracleException(e);
            }
        }
    }

    public sealed class OracleException : DbException
    {
        /// <summary>
        /// Carries only the ODBC message and inner exception. The real OracleException also exposes
        /// the Oracle error number and an error collection.
        /// </summary>
        internal OracleException(OdbcException inner) : base(inner.Message, inner)
        {
        }
    }
}
