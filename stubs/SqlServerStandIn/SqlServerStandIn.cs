// Stand-in for SQL Server: an ADO.NET provider that hands every command on to SQLite through
// Mono.Data.Sqlite. Its one translation drops the T-SQL table hint (NOLOCK) from the command text.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn {
    public sealed class SqlServerStandInFactory : DbProviderFactory {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();
        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(new SqliteCommand()); }
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
    }

    public class StandInConnection : DbConnection {
        internal readonly SqliteConnection Inner = new SqliteConnection();
        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new StandInCommand(Inner.CreateCommand()) { Connection = this }; }
    }

    public class StandInCommand : DbCommand {
        /// <summary>
        /// SQL Server reads a table hinted (NOLOCK) without shared locks, so it can see uncommitted
        /// rows. This stub removes the hint, with or without a leading WITH, so the command runs
        /// under SQLite's normal isolation and dirty reads do not happen here.
        /// </summary>
        static readonly Regex NoLock = new Regex(@"(\bWITH\s*)?\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        readonly SqliteCommand mInner;
        StandInConnection mConnection;
        public StandInCommand(SqliteCommand pInner) { mInner = pInner; }
        public override string CommandText { get { return mInner.CommandText; } set { mInner.CommandText = value == null ? null : NoLock.Replace(value, ""); } }
        public override int CommandTimeout { get { return mInner.CommandTimeout; } set { mInner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return mInner.CommandType; } set { mInner.CommandType = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return mInner.UpdatedRowSource; } set { mInner.UpdatedRowSource = value; } }
        public override bool DesignTimeVisible { get; set; }
        protected override DbConnection DbConnection { get { return mConnection; } set { mConnection = (StandInConnection)value; mInner.Connection = mConnection == null ? null : mConnection.Inner; } }
        protected override DbParameterCollection DbParameterCollection { get { return mInner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return mInner.Transaction; } set { mInner.Transaction = (SqliteTransaction)value; } }
        public override void Cancel() { mInner.Cancel(); }
        public override void Prepare() { mInner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return mInner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return mInner.ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return mInner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return mInner.ExecuteScalar(); }
        protected override void Dispose(bool disposing) { if (disposing) mInner.Dispose(); base.Dispose(disposing); }
    }
}
