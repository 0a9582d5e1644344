// Part of the SQL Server stand-in (TDS over SQLite): an error that goes back to the client as an
// ERROR token (number, state, class, message), which System.Data.SqlClient raises as SqlException.
namespace StandIns.SqlServer
{
    internal sealed class SqlErrorException : Exception
    {
        public int Number { get; }
        public byte State { get; }
        public byte Class { get; }
        public string ProcName { get; set; } = "";

        public SqlErrorException(int number, string message, byte @class = 16, byte state = 1)
            : base(message)
        {
            Number = number;
            Class = @class;
            State = state;
        }

        public static SqlErrorException NotSupported(string what) =>
            new SqlErrorException(50000, $"The SQL Server stand-in does not support {what}.");
    }

    /// <summary>Thrown by RETURN to end a procedure or batch with a status.</summary>
    internal sealed class ReturnSignal : Exception
    {
        public int Status { get; }
        public ReturnSignal(int status) { Status = status; }
    }
}
