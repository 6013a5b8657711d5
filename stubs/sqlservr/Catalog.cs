// Part of the sqlservr stand-in: the instance's catalog (databases, their files and state, sp_configure values),
// kept in DATA/catalog.txt so that it survives a restart, and the statements that the installer sends.
// Each statement carried out is written, with its parameter values, to DATA/statements.log. It holds no table data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs.SqlServr
{
    internal sealed class Result
    {
        public string[] Columns;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
        public long Count = -1;
        public List<string> Infos = new List<string>();
    }

    internal sealed class SqlError : Exception
    {
        public sealed class Entry
        {
            public int Number;
            public byte Class;
            public string Text;
        }

        public List<Entry> Entries = new List<Entry>();

        public SqlError(int number, byte severity, string text)
        {
            this.And(number, severity, text);
        }

        public SqlError And(int number, byte severity, string text)
        {
            this.Entries.Add(new Entry { Number = number, Class = severity, Text = text });
            return this;
        }
    }

    internal sealed class Catalog
    {
        private sealed class Database
        {
            public string Name;
            public short Id;
            public DateTime Created;
            public string State = "ONLINE";
            public string[] Files;
        }

        private sealed class Option
        {
            public bool Advanced;
            public int Value;
            public int InUse;
        }

        /// <summary>
        /// Object names match only in brackets, so an unbracketed name that SQL Server would accept
        /// falls through to the syntax error.
        /// </summary>
        private const string Name = @"\[((?:[^\]]|\]\])+)\]";
        private const string Text = @"N?'((?:[^']|'')*)'";
        private static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };

        private readonly string folder;
        private readonly List<Database> databases = new List<Database>();
        /// <summary>
        /// Only these three options exist, so any other name fails sp_configure with 15123, where
        /// SQL Server has many more.
        /// </summary>
        private readonly Dictionary<string, Option> options = new Dictionary<string, Option>(StringComparer.OrdinalIgnoreCase)
        {
            { "show advanced options", new Option() },
            { "clr enabled", new Option() },
            { "clr strict security", new Option { Advanced = true, Value = 1, InUse = 1 } },
        };
        private readonly List<KeyValuePair<Regex, Func<Match, Session, Dictionary<string, string>, Result>>> statements = new List<KeyValuePair<Regex, Func<Match, Session, Dictionary<string, string>, Result>>>();

        public string Version { get; }

        public Catalog(string folder, string version)
        {
            this.folder = folder;
            this.Version = version;
            this.Load();

            this.On(@"SELECT SERVERPROPERTY\('productversion'\)", (m, s, p) => Rows(new[] { "" }, new[] { typeof(string) }, new object[] { this.Version }));
            this.On(@"SELECT SUBSTRING\(physical_name, 1, CHARINDEX\(N'master\.mdf', LOWER\(physical_name\)\) - 1\) FROM master\.sys\.master_files WHERE database_id = 1 AND file_id = 1", (m, s, p) =>
            {
                string file = this.Find("master").Files[0];
                return Rows(new[] { "" }, new[] { typeof(string) }, new object[] { file.Substring(0, file.ToLowerInvariant().IndexOf("master.mdf", StringComparison.Ordinal)) });
            });
            // No object is looked up: master..sysdatabases takes the ELSE text and any other name
            // takes the IF text, whereas SQL Server evaluates OBJECT_ID.
            this.On(@"IF OBJECT_ID\('(.+?)'\) IS NULL EXEC sp_executesql " + Text + @",\s*N'[^']*',\s*@Name=@Name ELSE EXEC sp_executesql " + Text + @",\s*N'[^']*',\s*@Name=@Name", (m, s, p) =>
                this.Execute(s, (m.Groups[1].Value.Equals("master..sysdatabases", StringComparison.OrdinalIgnoreCase) ? m.Groups[3] : m.Groups[2]).Value.Replace("''", "'"), p));
            this.On(@"select name as database_name, dbid, crdate as create_date from (?:master\.\.)?sysdatabases where \(name = @Name or \(@Name is null\)\)", (m, s, p) =>
            {
                string name = Parameter(p, "@Name");
                return Rows(new[] { "database_name", "dbid", "create_date" }, new[] { typeof(string), typeof(short), typeof(DateTime) },
                    this.databases.Where(d => name == null || d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(d => new object[] { d.Name, d.Id, d.Created }).ToArray());
            });
            // Any existing file attaches, whatever it holds, where SQL Server checks that it is a
            // database file.
            this.On(@"CREATE DATABASE " + Name + @" ON \(FILENAME\s*=\s*" + Text + @"\) FOR ATTACH", (m, s, p) => this.Attach(Unquote(m, 1), m.Groups[2].Value.Replace("''", "'")));
            this.On(@"ALTER DATABASE " + Name + @" SET (ONLINE|OFFLINE)", (m, s, p) =>
            {
                Database database = this.Find(Unquote(m, 1));
                if (database == null) throw new SqlError(5011, 14, $"User does not have permission to alter database '{Unquote(m, 1)}', the database does not exist, or the database is not in a state that allows access checks.").And(5069, 16, "ALTER DATABASE statement failed.");
                database.State = m.Groups[2].Value.ToUpperInvariant();
                return new Result();
            });
            this.On(@"DROP DATABASE " + Name, (m, s, p) =>
            {
                Database database = this.Find(Unquote(m, 1));
                if (database == null) throw new SqlError(3701, 11, $"Cannot drop the database '{Unquote(m, 1)}', because it does not exist or you do not have permission.");
                if (SystemDatabases.Contains(database.Name)) throw new SqlError(3708, 16, $"Cannot drop the database '{database.Name}' because it is a system database.");
                // Only the catalog entry is removed and the files stay on disk, whereas SQL Server
                // deletes the files of an online database it drops.
                this.databases.Remove(database);
                return new Result();
            });
            this.On(@"(?:EXEC(?:UTE)?\s+)?sp_configure\s+'([^']*)'\s*,\s*(\d+)", (m, s, p) =>
            {
                Option option;
                string name = m.Groups[1].Value;
                if (!this.options.TryGetValue(name, out option) || (option.Advanced && this.options["show advanced options"].InUse == 0))
                {
                    throw new SqlError(15123, 16, $"The configuration option '{name}' does not exist, or it may be an advanced option.");
                }
                Result result = new Result();
                result.Infos.Add($"Configuration option '{name.ToLowerInvariant()}' changed from {option.Value} to {m.Groups[2].Value}. Run the RECONFIGURE statement to install.");
                // The value is not range-checked, where SQL Server rejects a value outside the
                // option's range with 15129.
                option.Value = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                return result;
            });
            this.On(@"RECONFIGURE", (m, s, p) =>
            {
                foreach (Option option in this.options.Values) option.InUse = option.Value;
                return new Result();
            });
            // No permission is recorded; the grant only succeeds.
            this.On(@"GRANT (?:CONNECT|SELECT|INSERT|UPDATE|DELETE|EXECUTE) TO PUBLIC", (m, s, p) => new Result());
            this.On(@"DELETE FROM " + Name + @"(?: WHERE \[\w+\]\s*<>\s*(@\w+))?", (m, s, p) =>
            {
                this.UserTable(s, Unquote(m, 1));
                if (m.Groups[2].Success) Parameter(p, m.Groups[2].Value);
                return new Result { Count = 0 };
            });
            this.On(@"INSERT INTO " + Name + @" \((\[\w+\](?:,\s*\[\w+\])*)\) VALUES \((@\w+(?:,\s*@\w+)*)\)", (m, s, p) =>
            {
                this.UserTable(s, Unquote(m, 1));
                foreach (string name in m.Groups[3].Value.Split(',')) Parameter(p, name.Trim());
                return new Result { Count = 1 };
            });
        }

        private void On(string pattern, Func<Match, Session, Dictionary<string, string>, Result> action)
        {
            this.statements.Add(new KeyValuePair<Regex, Func<Match, Session, Dictionary<string, string>, Result>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), action));
        }

        private static string Unquote(Match match, int group)
        {
            return match.Groups[group].Value.Replace("]]", "]");
        }

        private static string Parameter(Dictionary<string, string> parameters, string name)
        {
            string value;
            if (!parameters.TryGetValue(name, out value)) throw new SqlError(137, 15, $"Must declare the scalar variable \"{name}\".");
            return value;
        }

        private static Result Rows(string[] columns, Type[] types, params object[][] rows)
        {
            return new Result { Columns = columns, Types = types, Rows = rows.ToList(), Count = rows.Length };
        }

        private Database Find(string name)
        {
            return this.databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private void UserTable(Session session, string table)
        {
            // Any table name passes in a user database, and every one fails with 208 in a system
            // database, where SQL Server checks that the table exists.
            if (SystemDatabases.Contains(session.Database.ToLowerInvariant())) throw new SqlError(208, 16, $"Invalid object name '{table}'.");
        }

        public bool CanOpen(string name)
        {
            lock (this)
            {
                Database database = this.Find(name);
                return database != null && database.State == "ONLINE";
            }
        }

        public Result Execute(Session session, string statement, Dictionary<string, string> parameters)
        {
            lock (this)
            {
                statement = statement.Trim().TrimEnd(';');
                // The whole trimmed batch must match one pattern, so several statements sent in
                // one batch fail, where SQL Server runs them in turn.
                foreach (KeyValuePair<Regex, Func<Match, Session, Dictionary<string, string>, Result>> entry in this.statements)
                {
                    Match match = entry.Key.Match(statement);
                    if (!match.Success) continue;
                    Result result = entry.Value(match, session, parameters);
                    this.Save();
                    File.AppendAllText(Path.Combine(this.folder, "statements.log"), $"{session.Database}: {statement}{string.Concat(parameters.Select(p => $" {p.Key}={p.Value ?? "NULL"}"))}\n");
                    return result;
                }
                string near = statement.Split(new[] { ' ', '(', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                // Every unmatched statement gets error 102 near its first word, whatever SQL
                // Server would report for it.
                throw new SqlError(102, 15, $"Incorrect syntax near '{near}'.");
            }
        }

        private Result Attach(string name, string file)
        {
            if (this.Find(name) != null) throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.");
            if (!File.Exists(file)) throw OpenFailed(file, "2(The system cannot find the file specified.)");
            if (this.databases.Any(d => d.Files.Contains(file, StringComparer.OrdinalIgnoreCase))) throw OpenFailed(file, "32(The process cannot access the file because it is being used by another process.)");

            Result result = new Result();
            string log = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_log.ldf");
            if (!File.Exists(log))
            {
                File.WriteAllBytes(log, new byte[0]);
                result.Infos.Add($"New log file '{log}' was created.");
            }
            this.databases.Add(new Database { Name = name, Id = (short)(this.databases.Max(d => d.Id) + 1), Created = DateTime.Now, Files = new[] { file, log } });
            return result;
        }

        private static SqlError OpenFailed(string file, string reason)
        {
            return new SqlError(5120, 16, $"Unable to open the physical file \"{file}\". Operating system error {reason.Substring(0, reason.IndexOf('('))}: \"{reason}\".")
                .And(1802, 16, "CREATE DATABASE failed. Some file names listed could not be created. Check related errors.");
        }

        private string CatalogFile => Path.Combine(this.folder, "catalog.txt");

        private void Load()
        {
            if (!File.Exists(this.CatalogFile))
            {
                string[][] files = { new[] { "master.mdf", "mastlog.ldf" }, new[] { "tempdb.mdf", "templog.ldf" }, new[] { "model.mdf", "modellog.ldf" }, new[] { "MSDBData.mdf", "MSDBLog.ldf" } };
                for (int i = 0; i < SystemDatabases.Length; i++)
                {
                    string[] paths = files[i].Select(f => Path.Combine(this.folder, f)).ToArray();
                    foreach (string path in paths) File.WriteAllBytes(path, new byte[0]);
                    this.databases.Add(new Database { Name = SystemDatabases[i], Id = (short)(i + 1), Created = DateTime.Now, Files = paths });
                }
                this.Save();
                return;
            }
            foreach (string[] fields in File.ReadAllLines(this.CatalogFile).Select(l => l.Split('\t')))
            {
                if (fields[0] == "database")
                {
                    this.databases.Add(new Database { Name = fields[1], Id = short.Parse(fields[2], CultureInfo.InvariantCulture), Created = new DateTime(long.Parse(fields[3], CultureInfo.InvariantCulture)), State = fields[4], Files = fields[5].Split('|') });
                }
                else
                {
                    this.options[fields[1]].Value = int.Parse(fields[2], CultureInfo.InvariantCulture);
                    this.options[fields[1]].InUse = int.Parse(fields[3], CultureInfo.InvariantCulture);
                }
            }
        }

        private void Save()
        {
            File.WriteAllLines(this.CatalogFile, this.databases.Select(d => $"database\t{d.Name}\t{d.Id}\t{d.Created.Ticks}\t{d.State}\t{string.Join("|", d.Files)}")
                .Concat(this.options.Select(o => $"option\t{o.Key}\t{o.Value.Value}\t{o.Value.InUse}")));
        }
    }
}
