/*
 * Wraps a SqlConnection in a DbConnection that forwards its connection members to the wrapped
 * object and gives every command it creates a shared timeout. The constructors leave the
 * connection closed, while the three static factories open it before returning it. Either way the
 * caller owns the connection, and disposing it disposes the wrapped SqlConnection. Two of the
 * factories also overwrite the process-wide static timeouts.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using Assemble.Public.Logging;

using Microsoft.Extensions.Logging;

using AssembleConfigurationManager = Assemble.Common.Core.Utility.ConfigurationManagerWrapper;

using Assemble.Common.Data.Core.MultiTenant;
using Assemble.Domain.Entities.Tenant;

namespace Assemble.Data {
    public class AssembleSqlConnection : DbConnection {
        public readonly SqlConnection Underlying;
        /// <summary>
        /// Timeout in seconds (default 1200, i.e. 20 minutes) that CreateCommand puts on each
        /// command. It is static, so all connections in the process share it.
        /// OpenConnection(tenantService, …) and CreateConnection overwrite it on every call; the
        /// constructors and OpenConnection(string, …) leave it unchanged.
        /// </summary>
        public static int CommandTimeout { get; private set; }= 1200;
        public static int LongRunningCommandTimeout { get; private set; }= 1200;

        public static int PublishingCommandTimeout { get; private set;} = 1200;

        public AssembleSqlConnection(string connectionString) : this(new SqlConnection(connectionString)) {}

        public AssembleSqlConnection(SqlConnection underlying) {
            Underlying = underlying;
        }

        /// <summary>
        /// The tenant's connection string is read once, here, and the connection is returned
        /// closed.
        /// </summary>
        public AssembleSqlConnection(ITenantService<AppTenant> tenantService) : this(tenantService.GetTenant().ConnectionString) {

        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (disposing) {
                Underlying.Dispose();
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) {
            return Underlying.BeginTransaction(isolationLevel);
        }

        public override void Close() {
            Underlying.Close();
        }
        
        public override void ChangeDatabase(string databaseName) {
            Underlying.ChangeDatabase(databaseName);
        }
        
        /// <summary>
        /// Hides the base CreateCommand instead of overriding it, so callers get a SqlCommand.
        /// DbConnection.CreateCommand still reaches this method through CreateDbCommand, so both
        /// paths get the shared timeout.
        /// </summary>
        public new SqlCommand CreateCommand() {
            SqlCommand command = Underlying.CreateCommand();
            command.CommandTimeout = CommandTimeout;
            return command;
        }

        public override void Open() {
            Underlying.Open();
        }

        protected override DbCommand CreateDbCommand() {
            return CreateCommand();
        }

        public SqlCommand CreateCommand(string query) {
            var cmd = CreateCommand();
            cmd.CommandText = query;
            return cmd;
        }

        public override string ConnectionString {
            get => Underlying.ConnectionString;
            set => Underlying.ConnectionString = value;
        }

        public override int ConnectionTimeout => Underlying.ConnectionTimeout;
        public override string Database => Underlying.Database;
        public override string DataSource => Underlying.DataSource;
        public override string ServerVersion => Underlying.ServerVersion;
        public override ConnectionState State => Underlying.State;


        /// <summary>
        /// The argument is first tried as a connection-string name in configuration. If
        /// configuration holds one under that name, it replaces the argument; otherwise the
        /// argument is used as a literal string. Multiple active result sets are always switched
        /// on. A locator, when given, replaces the initial catalog, so a locator returning "Sales"
        /// sends the connection there whatever database the string named.
        /// </summary>
        public static AssembleSqlConnection OpenConnection(string connectionString, Common.Data.IDatabaseLocator locator = null) {
            string configConnStr = AssembleConfigurationManager.GetConnectionString(connectionString);
            if (configConnStr != null) {
                connectionString = configConnStr;
            }

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString) {
                MultipleActiveResultSets = true
            };

            if (locator != null) {
                builder.InitialCatalog = locator.GetDatabaseName();
            }

            AssembleSqlConnection connection = new AssembleSqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }


        /// <summary>
        /// Sets the static timeouts before connecting, so these values apply to commands created
        /// afterwards on every connection, not only this one.
        /// </summary>
        public static AssembleSqlConnection OpenConnection(ITenantService<AppTenant> tenantService, int sqlCommandTimeout = 1200, int sqlLongRunningCommandTimeout = 1200, int sqlPublishingCommandTimeout = 1200) {
            CommandTimeout = sqlCommandTimeout;
            LongRunningCommandTimeout = sqlLongRunningCommandTimeout;
            PublishingCommandTimeout = sqlPublishingCommandTimeout;

            AssembleSqlConnection connection = new AssembleSqlConnection(tenantService.GetTenant().ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Same as the tenant overload, but takes a literal connection string and does no
        /// configuration lookup; the connection is opened before it is returned.
        /// </summary>
        public static AssembleSqlConnection CreateConnection(string connectionString, int sqlCommandTimeout = 1200, int sqlLongRunningCommandTimeout = 1200, int sqlPublishingCommandTimeout = 1200) {
            CommandTimeout = sqlCommandTimeout;
            LongRunningCommandTimeout = sqlLongRunningCommandTimeout;
            PublishingCommandTimeout = sqlPublishingCommandTimeout;

            AssembleSqlConnection connection = new AssembleSqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
