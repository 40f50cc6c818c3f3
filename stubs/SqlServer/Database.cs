// The stand-in's databases: tables held in memory, the procedures and statements the library
// sends, and transactions that a rollback undoes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// A column of a result set.
    /// </summary>
    internal sealed class Column
    {
        public string Name;
        public Type Type;
        public byte Scale;
    }

    /// <summary>
    /// A result set: its columns and rows.
    /// </summary>
    internal sealed class ResultSet
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "int", typeof(int) }, { "bigint", typeof(long) }, { "smallint", typeof(short) }, { "tinyint", typeof(byte) },
            { "bit", typeof(bool) }, { "nvarchar", typeof(string) }, { "datetime", typeof(DateTime) }, { "guid", typeof(Guid) },
            { "decimal", typeof(decimal) }, { "float", typeof(double) }, { "varbinary", typeof(byte[]) },
        };

        public readonly List<Column> Columns = new List<Column>();
        public readonly List<object[]> Rows = new List<object[]>();

        /// <summary>
        /// Creates a result set from columns written as name:type, e.g. status:int.
        /// </summary>
        public ResultSet(params string[] columns)
        {
            foreach (string column in columns)
            {
                string[] parts = column.Split(':');
                Columns.Add(new Column { Name = parts[0], Type = Types[parts[1]], Scale = (byte)(parts.Length > 2 ? int.Parse(parts[2]) : 0) });
            }
        }

        /// <summary>
        /// Adds rows of a table, each column taken from the row field of its name.
        /// </summary>
        public ResultSet AddRows(IEnumerable<Row> rows)
        {
            foreach (Row row in rows)
                Rows.Add(Columns.Select(c => row.Get(c.Name)).ToArray());
            return this;
        }
    }

    /// <summary>
    /// A row of a table: field names to values.
    /// </summary>
    internal sealed class Row : Dictionary<string, object>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase) { }

        public Row(IDictionary<string, object> fields) : base(fields, StringComparer.OrdinalIgnoreCase) { }

        public object Get(string name)
        {
            object value;
            return TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>
    /// A procedure call or statement: its parameters, and what it gives back.
    /// </summary>
    internal sealed class Call
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public readonly string DatabaseName;
        public readonly List<Parameter> Parameters;
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public int ReturnValue;
        public long RowsAffected;

        public Call(string databaseName, List<Parameter> parameters)
        {
            DatabaseName = databaseName;
            Parameters = parameters;
            foreach (Parameter p in parameters)
                values[p.Name.TrimStart('@')] = p.Value;
        }

        public bool Has(string name) { return values.ContainsKey(name.TrimStart('@')); }

        public object Get(string name)
        {
            object value;
            return values.TryGetValue(name.TrimStart('@'), out value) ? value : null;
        }

        public string Text(string name) { object value = Get(name); return value == null ? null : Convert.ToString(value); }

        public int Int(string name) { object value = Get(name); return value == null ? 0 : Convert.ToInt32(value); }

        /// <summary>
        /// Sets a value, which an output parameter of that name gives back.
        /// </summary>
        public void Set(string name, object value) { values[name.TrimStart('@')] = value; }

        public ResultSet Result(params string[] columns)
        {
            ResultSet result = new ResultSet(columns);
            Results.Add(result);
            return result;
        }

        /// <summary>
        /// Gets the parameters as a row of the same names.
        /// </summary>
        public Row ToRow() { return new Row(values); }
    }

    /// <summary>
    /// The server's databases, with the procedures and statements it runs over them.
    /// </summary>
    internal sealed partial class Database
    {
        private Dictionary<string, List<Row>> tables = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Action<Call>> procedures = new Dictionary<string, Action<Call>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<Regex, Action<Call, Match>>> statements = new List<KeyValuePair<Regex, Action<Call, Match>>>();
        private readonly Dictionary<long, Dictionary<string, List<Row>>> snapshots = new Dictionary<long, Dictionary<string, List<Row>>>();

        public Database()
        {
            RegisterRepository();
            RegisterMsdb();
            RegisterStatus();
            RegisterMaster();
        }

        /// <summary>
        /// Gets the rows of a table, created empty when it is first named.
        /// </summary>
        public List<Row> Table(string name)
        {
            List<Row> rows;
            if (!tables.TryGetValue(name, out rows))
                tables[name] = rows = new List<Row>();
            return rows;
        }

        private void Procedure(string name, Action<Call> body)
        {
            procedures[name] = body;
        }

        private void Statement(string pattern, Action<Call, Match> body)
        {
            statements.Add(new KeyValuePair<Regex, Action<Call, Match>>(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), body));
        }

        /// <summary>
        /// Runs a procedure named plainly or with its database and schema (msdb.dbo.sp_help_job).
        /// </summary>
        public void ExecuteProcedure(Call call, string name)
        {
            string plain = name.Replace("[", "").Replace("]", "");
            plain = plain.Substring(plain.LastIndexOf('.') + 1);
            Action<Call> body;
            if (!procedures.TryGetValue(plain, out body))
                throw new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", name));
            body(call);
        }

        /// <summary>
        /// Runs the statement a text matches.
        /// </summary>
        public void ExecuteText(Call call, string text)
        {
            foreach (KeyValuePair<Regex, Action<Call, Match>> statement in statements)
            {
                Match match = statement.Key.Match(text.Trim());
                if (match.Success)
                {
                    statement.Value(call, match);
                    return;
                }
            }
            throw new SqlError(102, 15, string.Format("Incorrect syntax near '{0}'.", text.Trim().Split(' ')[0]));
        }

        /// <summary>
        /// Raises the duplicate key error where a row with the same key values exists.
        /// </summary>
        private static void CheckUnique(List<Row> table, Row row, params string[] key)
        {
            if (table.Any(r => key.All(k => Equals(r.Get(k), row.Get(k)))))
                throw new SqlError(2627, 14, string.Format("Violation of PRIMARY KEY constraint. Cannot insert duplicate key ({0}).", string.Join(", ", key.Select(k => Convert.ToString(row.Get(k))).ToArray())));
        }

        #region Transactions

        public void Begin(long transaction)
        {
            snapshots[transaction] = Copy(tables);
        }

        public void Commit(long transaction)
        {
            snapshots.Remove(transaction);
        }

        /// <summary>
        /// Puts the tables back as they were when the transaction began.
        /// </summary>
        public void Rollback(long transaction)
        {
            Dictionary<string, List<Row>> snapshot;
            if (snapshots.TryGetValue(transaction, out snapshot))
            {
                tables = snapshot;
                snapshots.Remove(transaction);
            }
        }

        private static Dictionary<string, List<Row>> Copy(Dictionary<string, List<Row>> source)
        {
            Dictionary<string, List<Row>> copy = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<Row>> table in source)
                copy[table.Key] = table.Value.Select(r => new Row(r)).ToList();
            return copy;
        }

        #endregion
    }
}
