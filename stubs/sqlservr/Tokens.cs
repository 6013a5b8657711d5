// Part of the sqlservr stand-in: writes the TDS tokens of a server response (MS-TDS 2.2.7).
using System;
using System.IO;
using System.Text;

namespace Stubs.SqlServr
{
    /// <summary>
    /// Builds one server response as TDS tokens that each method appends, in call order, to a
    /// shared buffer which ToArray returns.
    /// </summary>
    internal sealed class Tokens
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        public Tokens()
        {
            this.writer = new BinaryWriter(this.buffer, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return this.buffer.ToArray();
        }

        private void ByteText(string text)
        {
            this.writer.Write((byte)text.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private void Token(byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            this.writer.Write(token);
            this.writer.Write((ushort)data.Length);
            this.writer.Write(data.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            this.Token(0xE3, w =>
            {
                w.Write(type);
                w.Write((byte)newValue.Length);
                w.Write(Encoding.Unicode.GetBytes(newValue));
                w.Write((byte)oldValue.Length);
                w.Write(Encoding.Unicode.GetBytes(oldValue));
            });
        }

        public void EnvChangeCollation(byte[] collation)
        {
            this.Token(0xE3, w =>
            {
                w.Write((byte)7);
                w.Write((byte)collation.Length);
                w.Write(collation);
                w.Write((byte)0);
            });
        }

        public void LoginAck(byte[] version)
        {
            this.Token(0xAD, w =>
            {
                w.Write((byte)1);
                // The TDS version is fixed here whatever the client asked for, whereas SQL Server
                // answers with the version it negotiates.
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.Write((byte)"Microsoft SQL Server".Length);
                w.Write(Encoding.Unicode.GetBytes("Microsoft SQL Server"));
                w.Write(version);
            });
        }

        // FEATUREEXTACK (0xAE) for session recovery, with an empty initial session state.
        public void SessionRecoveryAck()
        {
            this.writer.Write(new byte[] { 0xAE, 0x01, 0, 0, 0, 0, 0xFF });
        }

        // ERROR (0xAA) or INFO (0xAB).
        public void Message(byte token, int number, byte severity, string text, string server)
        {
            this.Token(token, w =>
            {
                w.Write(number);
                // State and line number are always 1 here, whereas SQL Server reports real ones.
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
                w.Write((byte)server.Length);
                w.Write(Encoding.Unicode.GetBytes(server));
                w.Write((byte)0);
                w.Write(1);
            });
        }

        // Columns are NVARCHAR(4000), SMALLINT (INTN 2) or DATETIME (DATETIMN 8), all nullable.
        public void Columns(string[] names, Type[] types, byte[] collation)
        {
            this.writer.Write((byte)0x81);
            this.writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                this.writer.Write(0);
                this.writer.Write((ushort)0x0001);
                if (types[i] == typeof(string))
                {
                    this.writer.Write((byte)0xE7);
                    this.writer.Write((ushort)8000);
                    this.writer.Write(collation);
                }
                else
                {
                    this.writer.Write(types[i] == typeof(short) ? new byte[] { 0x26, 2 } : new byte[] { 0x6F, 8 });
                }
                this.ByteText(names[i]);
            }
        }

        public void Row(object[] values)
        {
            this.writer.Write((byte)0xD1);
            foreach (object value in values)
            {
                // A null value fails the DateTime cast here, whereas SQL Server sends nulls in
                // nullable columns.
                if (value is string text)
                {
                    this.writer.Write((ushort)(text.Length * 2));
                    this.writer.Write(Encoding.Unicode.GetBytes(text));
                }
                else if (value is short number)
                {
                    this.writer.Write((byte)2);
                    this.writer.Write(number);
                }
                else
                {
                    DateTime time = (DateTime)value;
                    this.writer.Write((byte)8);
                    this.writer.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                    this.writer.Write((uint)(time.TimeOfDay.TotalMilliseconds * 3 / 10));
                }
            }
        }

        public void ReturnStatus(int status)
        {
            this.writer.Write((byte)0x79);
            this.writer.Write(status);
        }

        // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).
        public void Done(byte token, ushort status, long count)
        {
            this.writer.Write(token);
            this.writer.Write(status);
            this.writer.Write((ushort)0);
            this.writer.Write(count);
        }
    }
}
