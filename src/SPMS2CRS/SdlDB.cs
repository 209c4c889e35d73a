using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;

namespace SPMS2CRS {
    /// <summary>
    /// The connection to the reservation database and the API log (SdAPILog).
    /// </summary>
    public class SdlDB {

        public enum LogType {
            HostelWorld
        }

        /// <summary>
        /// Opens the connection string "SPMS" of the config file through the factory of its providerName.
        /// </summary>
        private static DbConnection OpenConnection() {
            ConnectionStringSettings vSettings = ConfigurationManager.ConnectionStrings["SPMS"];
            DbConnection vConnection = DbProviderFactories.GetFactory(vSettings.ProviderName).CreateConnection();
            vConnection.ConnectionString = vSettings.ConnectionString;
            vConnection.Open();
            return vConnection;
        }

        /// <summary>
        /// Makes a command on pConnection; pParameters holds name and value pairs, such as "@VenueID", 5.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection pConnection, string pSQL, params object[] pParameters) {
            DbCommand vCommand = pConnection.CreateCommand();
            vCommand.CommandText = pSQL;
            for (int i = 0; i < pParameters.Length; i += 2) {
                DbParameter vParameter = vCommand.CreateParameter();
                vParameter.ParameterName = (string)pParameters[i];
                vParameter.Value = pParameters[i + 1] ?? DBNull.Value;
                vCommand.Parameters.Add(vParameter);
            }
            return vCommand;
        }

        /// <summary>
        /// Runs one statement that returns no rows.
        /// </summary>
        public static void Execute(string pSQL, params object[] pParameters) {
            using (DbConnection vConnection = OpenConnection())
            using (DbCommand vCommand = CreateCommand(vConnection, pSQL, pParameters)) {
                vCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs one query and makes one item of each row with pRow.
        /// </summary>
        public static List<T> Select<T>(string pSQL, Func<DbDataReader, T> pRow, params object[] pParameters) {
            List<T> vRows = new List<T>();
            using (DbConnection vConnection = OpenConnection())
            using (DbCommand vCommand = CreateCommand(vConnection, pSQL, pParameters))
            using (DbDataReader vReader = vCommand.ExecuteReader()) {
                while (vReader.Read()) vRows.Add(pRow(vReader));
            }
            return vRows;
        }

        public static void APIWriteLog(int pVenueID, Exception pException, LogType pLogType) {
            WriteLog(pException.ToString(), pVenueID, pLogType);
        }

        public static void WriteLog(string pMessage, int pVenueID, LogType pLogType) {
            Execute("INSERT INTO SdAPILog (VenueID, LogType, LogDate, Message) VALUES (@VenueID, @LogType, @LogDate, @Message)",
                "@VenueID", pVenueID, "@LogType", (int)pLogType, "@LogDate", DateTime.Now, "@Message", pMessage);
        }
    }
}
