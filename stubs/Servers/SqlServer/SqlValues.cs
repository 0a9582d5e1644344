// Part of the SQL Server stand-in (TDS over SQLite): how values move between .NET, SQLite and the
// declared T-SQL types, and how a result set's columns get their TDS types.
using System.Globalization;

namespace StandIns.SqlServer
{
    internal static class SqlValues
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>A .NET value as SQLite stores it: long, double, string, byte[] or null.</summary>
        public static object ToSqlite(object v) => v switch
        {
            null or DBNull => null,
            long or double or string or byte[] => v,
            int i => (long)i,
            short s => (long)s,
            byte b => (long)b,
            bool b => b ? 1L : 0L,
            float f => (double)f,
            DateTime dt => dt.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            Guid g => g.ToString("D").ToUpperInvariant(),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        public static string ToText(object v) => v switch
        {
            null or DBNull => null,
            string s => s,
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            _ => Convert.ToString(ToSqlite(v), CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Converts a SQLite-style value to the storage a declared T-SQL type implies (a parameter's or
        /// variable's type): integers for int types, reals for float, text for char types.
        /// </summary>
        public static object ToDeclared(object v, string declaredType)
        {
            v = ToSqlite(v);
            if (v == null || string.IsNullOrWhiteSpace(declaredType)) return v;
            var type = ForDeclaredType(declaredType);
            if (type == null) return v;
            switch (type.Type)
            {
                case TdsType.IntN: case TdsType.BitN:
                {
                    var coerced = type.Coerce(v);
                    return coerced is bool b ? (b ? 1L : 0L) : Convert.ToInt64(coerced, CultureInfo.InvariantCulture);
                }
                case TdsType.FltN:
                    return Convert.ToDouble(type.Coerce(v), CultureInfo.InvariantCulture);
                case TdsType.NVarChar:
                    return ToText(v);
                case TdsType.DateTimeN:
                    return ((DateTime)type.Coerce(v)).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                case TdsType.Guid:
                    return ((Guid)type.Coerce(v)).ToString("D").ToUpperInvariant();
                default:
                    return v;
            }
        }

        /// <summary>
        /// The TDS type a declared column type maps to (INT/INTEGER→int, BIGINT→bigint, BIT→bit,
        /// FLOAT/REAL→float, DATETIME→datetime, NVARCHAR/TEXT/XML→nvarchar, UNIQUEIDENTIFIER→uniqueidentifier …);
        /// null when the declared type says nothing (the values decide).
        /// </summary>
        public static TdsTypeInfo ForDeclaredType(string declared)
        {
            if (string.IsNullOrWhiteSpace(declared)) return null;
            string upper = declared.Trim().ToUpperInvariant();
            int paren = upper.IndexOf('(');
            string baseName = (paren < 0 ? upper : upper.Substring(0, paren)).Trim().Trim('[', ']');
            switch (baseName)
            {
                case "INT": case "INTEGER": case "MEDIUMINT": case "INT4":
                    return TdsTypeInfo.Int(4);
                case "BIGINT": case "INT8": case "UNSIGNED BIG INT":
                    return TdsTypeInfo.Int(8);
                case "SMALLINT": case "INT2":
                    return TdsTypeInfo.Int(2);
                case "TINYINT":
                    return TdsTypeInfo.Int(1);
                case "BIT": case "BOOL": case "BOOLEAN":
                    return TdsTypeInfo.BitType();
                case "FLOAT": case "REAL": case "DOUBLE": case "DOUBLE PRECISION":
                    return TdsTypeInfo.Float();
                case "DATETIME": case "SMALLDATETIME":
                    return TdsTypeInfo.DateTimeType();
                case "UNIQUEIDENTIFIER": case "GUID":
                    return TdsTypeInfo.GuidType();
                case "BLOB": case "VARBINARY": case "BINARY": case "IMAGE": case "ROWVERSION":
                    return TdsTypeInfo.VarBinaryType(false);
                case "NVARCHAR": case "VARCHAR": case "NCHAR": case "CHAR": case "TEXT": case "NTEXT": case "XML":
                case "CLOB": case "SYSNAME": case "STRING": case "CHARACTER": case "VARYING CHARACTER":
                case "NATIVE CHARACTER": case "TIME": case "DATETIMEOFFSET": case "SQL_VARIANT":
                    return TdsTypeInfo.NVarCharType(false);
                default:
                    return null;
            }
        }
    }

    internal sealed class ResultColumn
    {
        public string Name;
        public TdsTypeInfo Type;
    }

    /// <summary>A result set whose values are already converted to their columns' TDS types.</summary>
    internal sealed class ResultSet
    {
        public List<ResultColumn> Columns = new List<ResultColumn>();
        public List<object[]> Rows = new List<object[]>();

        /// <summary>
        /// Types each column from its declared SQLite type, or for computed columns from the values
        /// (integers that fit in Int32 → int, else bigint; reals → float; text → nvarchar), then
        /// converts every value to that type.
        /// </summary>
        public static ResultSet Build(IReadOnlyList<string> names, IReadOnlyList<string> declaredTypes, List<object[]> rawRows)
        {
            var rs = new ResultSet();
            for (int c = 0; c < names.Count; c++)
            {
                var values = rawRows.Select(r => r[c]).ToList();
                var type = SqlValues.ForDeclaredType(declaredTypes[c]) ?? Infer(values);
                if (type.Type == TdsType.IntN && type.Length == 4 && values.Any(v => v is long l && (l < int.MinValue || l > int.MaxValue)))
                    type = TdsTypeInfo.Int(8);
                if (type.Type == TdsType.NVarChar && values.Any(v => v is string s && s.Length > 4000))
                    type = TdsTypeInfo.NVarCharType(true);
                if (type.Type == TdsType.BigVarBinary && values.Any(v => v is byte[] b && b.Length > 8000))
                    type = TdsTypeInfo.VarBinaryType(true);
                rs.Columns.Add(new ResultColumn { Name = names[c], Type = type });
            }
            foreach (var raw in rawRows)
            {
                var row = new object[raw.Length];
                for (int c = 0; c < raw.Length; c++) row[c] = rs.Columns[c].Type.Coerce(raw[c]);
                rs.Rows.Add(row);
            }
            return rs;
        }

        private static TdsTypeInfo Infer(List<object> values)
        {
            if (values.Any(v => v is string)) return TdsTypeInfo.NVarCharType(false);
            if (values.Any(v => v is byte[])) return TdsTypeInfo.VarBinaryType(false);
            if (values.Any(v => v is double)) return TdsTypeInfo.Float();
            return TdsTypeInfo.Int(4);
        }
    }
}
