/*
 * Tracks one target database on the local instance: it checks whether the database exists,
 * attaches it from a zipped data file and resets its user, permission and grant tables. Initialise
 * must run after Server.Initialise, because Connection is built from Server.Instance. Exists and
 * Attach open Server.Connection instead, which names no database and so works before the target
 * exists. Attach ends by calling Server.ConfigureCLR, ResetPermissions and ResetGrants in that
 * order. Failures are shown in message boxes rather than thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;

namespace Nordato.Installer.Helpers
{
    internal static class Database
    {
        public static string Name { get; private set; }
        public static string Connection { get; private set; }

        public static void Initialise(string name)
        {
            Name = name;
            // Uses Windows authentication; for example, instance SQLEXPRESS and name CORE give
            // Data Source=(local)\SQLEXPRESS;Database=CORE;Trusted_Connection=True.
            Connection = $"Data Source=(local)\\{Server.Instance};Database={name};Trusted_Connection=True";
        }

        public static bool Exists()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Server.Connection))
                {
                    connection.Open();
                    DataTable schema = connection.GetSchema("Databases");
                    foreach (DataRow row in schema.Rows)
                    {
                        // Matches the database_name column ignoring case, and the first match
                        // returns true.
                        if (row["database_name"].ToString().ToUpper() == Name.ToUpper()) return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Get Databases", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A connection error also gives false, the same answer as when the database is not
                // found.
                return false;
            }
        }

        /// <summary>
        /// Returns true once the attach statements have run, because the CLR, permission and grant
        /// steps catch and show their own errors.
        /// </summary>
        public static bool Attach(string dataPath)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Server.Connection))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connection.Open();
                        command.Connection = connection;
                        string serverLocation = string.Empty;
                        // Takes the path of master's primary data file and cuts it just before
                        // master.mdf, so C:\Data\master.mdf gives C:\Data\, the instance data
                        // folder. LOWER makes the match ignore case.
                        command.CommandText = "SELECT SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1) FROM master.sys.master_files WHERE database_id = 1 AND file_id = 1";
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read()) serverLocation = dataReader[0].ToString();
                        }

                        // When no row can be read the path stays empty, and the method stops
                        // before extracting anything.
                        if (string.IsNullOrWhiteSpace(serverLocation))
                        {
                            MessageBox.Show("It was not possible to get the server data path.\nYou must be an SQL Server administrator to perform this operation.", "Database Attach", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        // Unpacks dataPath\Database\{Name}.zip into the engine's data folder so
                        // the .mdf sits where the service reads its files. An existing file with
                        // the same name makes this throw.
                        ZipFile.ExtractToDirectory(Path.Combine(dataPath, "Database", $"{Name}.zip"), serverLocation);
                        // A doubled ] fits inside a bracketed identifier, so A]B becomes [A]]B].
                        // Doubled single quotes keep the path a valid string literal.
                        string quotedName = Name.Replace("]", "]]");
                        string quotedFile = Path.Combine(serverLocation, $"{Name}.mdf").Replace("'", "''");
                        command.CommandText = $"CREATE DATABASE [{quotedName}] ON (FILENAME='{quotedFile}') FOR ATTACH";
                        command.ExecuteNonQuery();
                        command.CommandText = $"ALTER DATABASE [{quotedName}] SET ONLINE";
                        command.ExecuteNonQuery();
                        // ConfigureCLR restarts the service first, so the reset steps open fresh
                        // connections to the restarted instance. Passing false suppresses only
                        // their completion boxes.
                        Server.ConfigureCLR(false);
                        ResetPermissions(false);
                        ResetGrants(false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Database Attach", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Leaves the current Windows account as the only user besides DATALOCK, with one active
        /// permission row for client and project MASTER. The statements run without a transaction,
        /// so a failure after the deletes leaves the tables emptied.
        /// </summary>
        public static void ResetPermissions(bool showMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Connection))
                {
                    connection.Open();
                    using (var command = new SqlCommand()) { command.Connection = connection; command.CommandText = "DELETE FROM [_perm]"; command.ExecuteNonQuery(); }
                    using (var command = new SqlCommand()) { command.Connection = connection; command.CommandText = "DELETE FROM [_user] WHERE [WIN_ID]<>@WIN_ID"; command.Parameters.AddWithValue("@WIN_ID", "DATALOCK"); command.ExecuteNonQuery(); }
                    string identityName = WindowsIdentity.GetCurrent().Name;
                    using (var command = new SqlCommand()) { command.Connection = connection; command.CommandText = "INSERT INTO [_user] ([WIN_ID],[Name],[Email],[Active]) VALUES (@WIN_ID,@Name,@Email,@Active)"; command.Parameters.AddWithValue("@WIN_ID", identityName); command.Parameters.AddWithValue("@Name", ""); command.Parameters.AddWithValue("@Email", ""); command.Parameters.AddWithValue("@Active", "1"); command.ExecuteNonQuery(); }
                    using (var command = new SqlCommand()) { command.Connection = connection; command.CommandText = "INSERT INTO [_perm] ([CLNT_ID],[PROJ_ID],[WIN_ID],[Active]) VALUES (@CLNT_ID,@PROJ_ID,@WIN_ID,@Active)"; command.Parameters.AddWithValue("@CLNT_ID", "MASTER"); command.Parameters.AddWithValue("@PROJ_ID", "MASTER"); command.Parameters.AddWithValue("@WIN_ID", identityName); command.Parameters.AddWithValue("@Active", "1"); command.ExecuteNonQuery(); }
                }
                if (showMessage) MessageBox.Show("Process complete.", "Reset Permissions", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Reset Permissions", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Grants database-wide CONNECT, SELECT, INSERT, UPDATE, DELETE and EXECUTE to public, so
        /// every user in the database gets them. The first grant that fails skips the rest.
        /// </summary>
        public static void ResetGrants(bool showMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(Connection))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connection.Open();
                        command.Connection = connection;
                        command.CommandText = "GRANT CONNECT TO PUBLIC";
                        command.ExecuteNonQuery();
                        command.CommandText = "GRANT SELECT TO PUBLIC";
                        command.ExecuteNonQuery();
                        command.CommandText = "GRANT INSERT TO PUBLIC";
                        command.ExecuteNonQuery();
                        command.CommandText = "GRANT UPDATE TO PUBLIC";
                        command.ExecuteNonQuery();
                        command.CommandText = "GRANT DELETE TO PUBLIC";
                        command.ExecuteNonQuery();
                        command.CommandText = "GRANT EXECUTE TO PUBLIC";
                        command.ExecuteNonQuery();
                    }
                }
                if (showMessage) MessageBox.Show("Process complete.", "Reset Grants", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Reset Grants", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
