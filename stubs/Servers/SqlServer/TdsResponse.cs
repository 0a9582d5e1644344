// Part of the SQL Server stand-in (TDS over SQLite): builds one tabular-result message out of tokens
// ([MS-TDS] 2.2.7): COLMETADATA, ROW, DONE/DONEPROC/DONEINPROC, ERROR, ENVCHANGE, LOGINACK,
// RETURNSTATUS, RETURNVALUE.
namespace StandIns.SqlServer
{
    internal interface IResultSink
    {
        void ResultSet(ResultSet rs, bool inProc);
        void RowsAffected(int count, byte curCmd, bool inProc);
    }

    internal sealed class TdsResponse : IResultSink
    {
        private const byte ColMetadataToken = 0x81, RowToken = 0xD1, DoneToken = 0xFD, DoneProcToken = 0xFE,
            DoneInProcToken = 0xFF, ErrorToken = 0xAA, EnvChangeToken = 0xE3, LoginAckToken = 0xAD,
            ReturnStatusToken = 0x79, ReturnValueToken = 0xAC;

        public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const byte CurCmdSelect = 0xC1;
        public const byte CurCmdExecProc = 0xE0;

        private readonly TdsWriter _w = new TdsWriter();
        private int _lastDoneAt = -1;

        public byte[] ToArray() => _w.ToArray();
        public bool IsEmpty => _w.Position == 0;

        public void ResultSet(ResultSet rs, bool inProc)
        {
            _w.WriteByte(ColMetadataToken);
            _w.WriteUInt16((ushort)rs.Columns.Count);
            // Every column is declared nullable with user type 0, whatever the SQLite column
            // allows, while SQL Server reports each column's own nullability in COLMETADATA.
            foreach (var c in rs.Columns)
            {
                _w.WriteUInt32(0);      // user type
                _w.WriteUInt16(0x0001); // nullable
                c.Type.Write(_w);
                _w.WriteBVarChar(c.Name ?? "");
            }
            foreach (var row in rs.Rows)
            {
                _w.WriteByte(RowToken);
                for (int i = 0; i < row.Length; i++) rs.Columns[i].Type.WriteValue(_w, row[i]);
            }
            Done(inProc ? DoneInProcToken : DoneToken, DoneMore | DoneCount, CurCmdSelect, rs.Rows.Count);
        }

        public void RowsAffected(int count, byte curCmd, bool inProc) =>
            Done(inProc ? DoneInProcToken : DoneToken, DoneMore | DoneCount, curCmd, count);

        public void Done(ushort status, ushort curCmd = 0, long rows = 0) => Done(DoneToken, status, curCmd, rows);
        public void DoneProc(ushort status, long rows = 0) => Done(DoneProcToken, status, CurCmdExecProc, rows);

        private void Done(byte token, ushort status, ushort curCmd, long rows)
        {
            _w.WriteByte(token);
            _lastDoneAt = _w.Position;
            _w.WriteUInt16(status);
            _w.WriteUInt16(curCmd);
            _w.WriteInt64(rows);
        }

        /// <summary>Ends a batch: the last DONE loses its MORE bit, or a final DONE is added.</summary>
        public void EndBatch()
        {
            if (_lastDoneAt >= 0 && _lastDoneAt == _w.Position - 12 && _w.ByteAt(_lastDoneAt - 1) == DoneToken)
                _w.Patch(_lastDoneAt, (byte)(_w.ByteAt(_lastDoneAt) & ~DoneMore));
            else
                Done(DoneFinal);
        }

        public void Error(SqlErrorException e, string serverName)
        {
            var body = new TdsWriter();
            body.WriteInt32(e.Number);
            body.WriteByte(e.State);
            body.WriteByte(e.Class);
            body.WriteUsVarChar(e.Message);
            body.WriteBVarChar(serverName);
            body.WriteBVarChar(e.ProcName ?? "");
            // The line number is always 1 here, where SQL Server reports the line of the batch
            // that raised the error.
            body.WriteInt32(1); // line number
            WriteWithLength(ErrorToken, body);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TdsWriter();
            body.WriteByte(type);
            body.WriteBVarChar(newValue);
            body.WriteBVarChar(oldValue);
            WriteWithLength(EnvChangeToken, body);
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new TdsWriter();
            body.WriteByte(type);
            body.WriteByte((byte)newValue.Length);
            body.WriteBytes(newValue);
            body.WriteByte((byte)oldValue.Length);
            body.WriteBytes(oldValue);
            WriteWithLength(EnvChangeToken, body);
        }

        /// <summary>
        /// The acknowledgement always names TDS 7.4 and version 16.0.4000, whatever the client
        /// sent, while SQL Server reports its own build and the TDS version agreed with the client.
        /// </summary>
        public void LoginAck()
        {
            var body = new TdsWriter();
            body.WriteByte(1);                                   // interface: SQL_TSQL
            body.WriteBytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            body.WriteBVarChar("Microsoft SQL Server");
            body.WriteBytes(new byte[] { 16, 0, 0x0F, 0xA0 });    // 16.0.4000
            WriteWithLength(LoginAckToken, body);
        }

        public void ReturnStatus(int status)
        {
            _w.WriteByte(ReturnStatusToken);
            _w.WriteInt32(status);
        }

        public void ReturnValue(ushort ordinal, string name, TdsTypeInfo type, object value)
        {
            _w.WriteByte(ReturnValueToken);
            _w.WriteUInt16(ordinal);
            _w.WriteBVarChar(name);
            _w.WriteByte(0x01);      // output parameter
            _w.WriteUInt32(0);       // user type
            _w.WriteUInt16(0x0001);  // nullable
            type.Write(_w);
            type.WriteValue(_w, value);
        }

        private void WriteWithLength(byte token, TdsWriter body)
        {
            var bytes = body.ToArray();
            _w.WriteByte(token);
            _w.WriteUInt16((ushort)bytes.Length);
            _w.WriteBytes(bytes);
        }
    }
}
