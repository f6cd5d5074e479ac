using System;
using System.Data.SqlClient;

namespace Weltelor.SyncAgent20.SqlProbe {
    /// <summary>
    /// SQL component started by the agent's Configuration page: "--probe" lists the SoftRestaurant
    /// databases of an instance and "--init-store" prepares WeltelorMiniBilling. Credentials come
    /// from WELTELOR_SQL_USERNAME and WELTELOR_SQL_PASSWORD; an empty user means Windows
    /// authentication.
    /// </summary>
    static class Program {
        const string StoreName = "WeltelorMiniBilling";
        const string DatabasePrefix = "softrestaurant";

        static int Main(string[] args) {
            bool probe = args.Length == 2 && args[0] == "--probe", init = args.Length == 3 && args[0] == "--init-store";
            if (!probe && !init) { Console.Error.WriteLine("Uso: WeltelorBillingMiniSqlProbe --probe \"<instancia>\" | --init-store \"<instancia>\" \"<base>\""); return 2; }
            try {
                using (var connection = new SqlConnection(ConnectionString(args[1].Trim(), probe ? 8 : 15))) {
                    connection.Open();
                    if (probe) Probe(connection); else InitStore(connection, args[2]);
                }
                return 0;
            } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }

        /// <summary>
        /// A bare name such as NATIONALSOFT is an instance on this machine; a name holding a
        /// backslash or a comma (server\instance, host,port) is used as given.
        /// </summary>
        static string ConnectionString(string instance, int timeoutSeconds) {
            var builder = new SqlConnectionStringBuilder { DataSource = instance.IndexOf('\\') < 0 && instance.IndexOf(',') < 0 ? ".\\" + instance : instance, InitialCatalog = "master", ConnectTimeout = timeoutSeconds };
            var user = Environment.GetEnvironmentVariable("WELTELOR_SQL_USERNAME");
            if (string.IsNullOrEmpty(user)) builder.IntegratedSecurity = true;
            else { builder.UserID = user; builder.Password = Environment.GetEnvironmentVariable("WELTELOR_SQL_PASSWORD") ?? ""; }
            return builder.ConnectionString;
        }

        static void Probe(SqlConnection connection) {
            using (var command = new SqlCommand("SELECT name FROM sys.databases WHERE name LIKE @prefix + '%' ORDER BY name", connection)) {
                command.Parameters.AddWithValue("@prefix", DatabasePrefix);
                using (var reader = command.ExecuteReader()) while (reader.Read()) Console.WriteLine("DATABASE\t" + reader.GetString(0));
            }
        }

        /// <summary>
        /// The SoftRestaurant database must exist; it is only checked, never changed.
        /// </summary>
        static void InitStore(SqlConnection connection, string database) {
            using (var command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @name", connection)) {
                command.Parameters.AddWithValue("@name", database);
                if ((int)command.ExecuteScalar() == 0) throw new InvalidOperationException("No existe la base " + database + " en la instancia.");
            }
            using (var command = new SqlCommand("IF DB_ID('" + StoreName + "') IS NULL CREATE DATABASE [" + StoreName + "]", connection)) command.ExecuteNonQuery();
            Console.WriteLine(StoreName + "\tREADY\t" + database);
        }
    }
}
