// Stand-in for the System.Data.OleDb classes with the Jet 4.0 provider (Access .MDB files), whose members
// throw NotImplementedException under Mono. Compiled into the three services off Windows only. It hands on
// to SQLite through Mono.Data.Sqlite: the Data Source of the connection string, backslashes turned into
// slashes, is the SQLite file (a password is ignored), and the Jet SQL forms the services write are turned
// into SQLite (JetSql). Dates are stored as ISO text and come back as DateTime.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(JetFormat));
            SqliteFunction.RegisterFunction(typeof(JetIsNull));
            SqliteFunction.RegisterFunction(typeof(JetDate));
            SqliteFunction.RegisterFunction(typeof(JetTime));
        }

        internal readonly SqliteConnection Sqlite;
        readonly string path;

        public OleDbConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    path = pair[1].Trim().Replace('\\', '/');
            }
            Sqlite = new SqliteConnection("Data Source=" + path);
        }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        /// <summary>Jet opens an existing file only; SQLite would make an empty one.</summary>
        public void Open()
        {
            if (!File.Exists(path))
                throw new OleDbException("Could not find file '" + path + "'.");
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(Sqlite.BeginTransaction());
        }
    }

    public class OleDbException : Exception
    {
        public OleDbException(string message) : base(message)
        {
        }
    }

    /// <summary>SQLite's transaction covers every command of its connection, as Jet's does.</summary>
    public class OleDbTransaction
    {
        readonly SqliteTransaction transaction;

        internal OleDbTransaction(SqliteTransaction transaction)
        {
            this.transaction = transaction;
        }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Rollback()
        {
            transaction.Rollback();
        }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> List = new List<OleDbParameter>();

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = new OleDbParameter { Value = value };
            List.Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string parameterName, OleDbType type)
        {
            return AddWithValue(parameterName, null);
        }
    }

    public class OleDbCommand : IDisposable
    {
        readonly string commandText;
        readonly OleDbConnection connection;

        public OleDbCommand(string cmdText, OleDbConnection connection) : this(cmdText, connection, null)
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction)
        {
            commandText = cmdText;
            this.connection = connection;
            Transaction = transaction;
            Parameters = new OleDbParameterCollection();
        }

        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        /// <summary>The ? parameters are bound in order, as Jet binds them.</summary>
        SqliteCommand ToSqlite()
        {
            SqliteCommand command = new SqliteCommand(JetSql.Translate(commandText), connection.Sqlite);
            for (int i = 0; i < Parameters.List.Count; i++)
            {
                object value = Parameters.List[i].Value;
                command.Parameters.AddWithValue("@p" + i, value is DateTime ? JetSql.Iso((DateTime)value) : value ?? DBNull.Value);
            }
            return command;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = ToSqlite())
                return command.ExecuteNonQuery();
        }

        /// <summary>The first column of the first row: null where there is no row, DBNull.Value for NULL.</summary>
        public object ExecuteScalar()
        {
            using (OleDbDataReader reader = ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(ToSqlite());
        }

        public void Dispose()
        {
        }
    }

    public class OleDbDataReader : IDisposable
    {
        readonly SqliteCommand command;
        readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteCommand command)
        {
            this.command = command;
            reader = command.ExecuteReader();
        }

        internal int FieldCount
        {
            get { return reader.FieldCount; }
        }

        /// <summary>Jet names an unaliased column after the column alone; SQLite may add :n in nested joins.</summary>
        internal string GetName(int i)
        {
            return Regex.Replace(reader.GetName(i), @"^\w+\.|:\d+$", "");
        }

        public bool Read()
        {
            return reader.Read();
        }

        /// <summary>Numbers as Int32 or Double and dates as DateTime, as Jet gives Long, Double and Date/Time.</summary>
        public object GetValue(int i)
        {
            object value = reader.GetValue(i);
            if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                return (int)(long)value;
            if (value is string && reader.GetDataTypeName(i).StartsWith("DATE", StringComparison.OrdinalIgnoreCase))
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            return value;
        }

        public void Close()
        {
            reader.Close();
            command.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            DataTable table = new DataTable("Table");
            dataSet.Tables.Add(table);
            return Fill(table);
        }

        /// <summary>
        /// A column takes the type its values share; SQLite may give one column integers in some rows and
        /// reals in others (0 AS Paid beside a sum), which become Double.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            List<object[]> rows = new List<object[]>();
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                Type[] types = new Type[reader.FieldCount];
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.GetValue(i);
                        Type type = row[i] is DBNull ? types[i] : row[i].GetType();
                        if (types[i] != null && types[i] != type)
                            type = (types[i] == typeof(int) || types[i] == typeof(double)) && (type == typeof(int) || type == typeof(double)) ? typeof(double) : typeof(object);
                        types[i] = type;
                    }
                    rows.Add(row);
                }
                for (int i = 0; i < types.Length; i++)
                    dataTable.Columns.Add(UniqueName(dataTable, reader.GetName(i)), types[i] ?? typeof(string));
            }
            foreach (object[] row in rows)
                dataTable.Rows.Add(row);
            return rows.Count;
        }

        static string UniqueName(DataTable table, string name)
        {
            string unique = name;
            for (int n = 1; table.Columns.Contains(unique); n++)
                unique = name + n;
            return unique;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Turns the Jet SQL the services write into SQLite.</summary>
    static class JetSql
    {
        static readonly Regex Token = new Regex(@"'(?:[^']|'')*'|""[^""]*""|#[^#]*#|\bISNULL\s*\(|\?", RegexOptions.IgnoreCase);
        static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
        static readonly Regex DateText = new Regex(@"^\d{1,2}[/-](\d{1,2}|[A-Za-z]{3})[/-]\d{4}\b");

        public static string Iso(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static string Quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        public static string Translate(string sql)
        {
            int parameter = 0;
            sql = Token.Replace(sql, match =>
            {
                string token = match.Value;
                DateTime date;
                switch (token[0])
                {
                    case '\'':
                        // Jet turns a string it stores into or compares with a date in the regional form.
                        string text = token.Substring(1, token.Length - 2).Replace("''", "'");
                        return DateText.IsMatch(text) && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date) ? Quote(Iso(date)) : token;
                    case '"':
                        return Quote(token.Substring(1, token.Length - 2));
                    case '#':
                        // A #date# literal is read month first where it can be, whatever the regional settings.
                        text = token.Substring(1, token.Length - 2).Trim();
                        if (!DateTime.TryParseExact(text, new[] { "M/d/yyyy", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            date = DateTime.Parse(text, CultureInfo.CurrentCulture);
                        return Quote(Iso(date));
                    case '?':
                        return "@p" + parameter++;
                    default:
                        return "jet_isnull(";
                }
            });
            Match top = Top.Match(sql);
            return top.Success ? "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        /// <summary>A date stored by the stand-in, or a text Jet would take as one (SyncTime1 as "2:30 PM").</summary>
        public static bool TryDate(object value, out DateTime date)
        {
            date = DateTime.MinValue;
            string text = value as string;
            return text != null && (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date));
        }
    }

    /// <summary>Format(value, "Medium Time") gives "02:30 PM"; other formats are .NET's, e.g. "dd/MMM/yyyy".</summary>
    [SqliteFunction(Name = "FORMAT", Arguments = 2, FuncType = FunctionType.Scalar)]
    class JetFormat : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime date;
            if (!JetSql.TryDate(args[0], out date))
                return args[0];
            string format = Convert.ToString(args[1]);
            return date.ToString(format == "Medium Time" ? "hh:mm tt" : format, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Jet's one-argument ISNULL(x): whether x is NULL.</summary>
    [SqliteFunction(Name = "jet_isnull", Arguments = 1, FuncType = FunctionType.Scalar)]
    class JetIsNull : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? 1 : 0;
        }
    }

    /// <summary>Jet's Date(): today on this machine's clock.</summary>
    [SqliteFunction(Name = "DATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    class JetDate : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return JetSql.Iso(DateTime.Today);
        }
    }

    /// <summary>Jet's TIME(): the time of day on this machine's clock.</summary>
    [SqliteFunction(Name = "TIME", Arguments = 0, FuncType = FunctionType.Scalar)]
    class JetTime : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
