// Part of the sqlservr stand-in: one client connection, speaking TDS 7.4 (MS-TDS) without encryption.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Stubs.SqlServr
{
    internal sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        private const ushort DoneError = 0x02, DoneCount = 0x10;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Catalog catalog;
        private readonly string instance;
        private string loginDatabase = "master";
        public string Database { get; private set; } = "master";

        public Session(TcpClient client, Catalog catalog, string instance)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.catalog = catalog;
            this.instance = instance;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    byte[] message = this.Receive(out type, out status);
                    if (message == null) break;
                    // A reset-connection request restores only the login database, where SQL
                    // Server resets the whole session state.
                    if ((status & 0x08) != 0) this.Database = this.loginDatabase;
                    switch (type)
                    {
                        case 0x12: this.Send(PreLogin()); break;
                        case 0x10: if (!this.Login(message)) return; break;
                        case 0x01: this.Batch(message); break;
                        case 0x03: this.Rpc(message); break;
                        // Any other packet type, including an attention, ends the connection; SQL
                        // Server answers an attention with a DONE that carries the attention flag.
                        default: return;
                    }
                }
            }
            catch (IOException) { }
            finally { this.client.Close(); }
        }

        private byte[] Receive(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            byte[] header = new byte[8];
            do
            {
                if (!this.ReadExactly(header)) return null;
                type = header[0];
                status |= header[1];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!this.ReadExactly(body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = this.stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
            }
            return true;
        }

        private void Send(byte[] message)
        {
            const int size = 4096;
            byte id = 1;
            for (int offset = 0; offset < message.Length || offset == 0; offset += size - 8)
            {
                int length = Math.Min(size - 8, message.Length - offset);
                bool last = offset + length >= message.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id++;
                Array.Copy(message, offset, packet, 8, length);
                this.stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT (match), THREADID (empty), MARS (off), terminator.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            MemoryStream result = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                result.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            result.WriteByte(0xFF);
            foreach (byte[] option in options) result.Write(option, 0, option.Length);
            return result.ToArray();
        }

        private bool Login(byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            string database = Encoding.Unicode.GetString(login, offset, length * 2);
            if (database.Length == 0) database = "master";

            Tokens tokens = new Tokens();
            if (!this.catalog.CanOpen(database))
            {
                tokens.Message(0xAA, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", this.instance);
                tokens.Done(DoneToken, DoneError, 0);
                this.Send(tokens.ToArray());
                return false;
            }

            this.Database = this.loginDatabase = database;
            tokens.EnvChange(1, database, "master");
            tokens.EnvChangeCollation(Collation);
            tokens.EnvChange(2, "us_english", "");
            // The packet size is always 4096, whatever the login asks for, where SQL Server agrees
            // to the size the client requests.
            tokens.EnvChange(4, "4096", "4096");
            Version version = new Version(this.catalog.Version);
            tokens.LoginAck(new[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build });
            if (SessionRecoveryRequested(login)) tokens.SessionRecoveryAck();
            tokens.Done(DoneToken, 0, 0);
            this.Send(tokens.ToArray());
            return true;
        }

        // Session recovery (feature 0x01 of LOGIN7's FeatureExt) lets the client reconnect a pooled connection
        // that a restart broke, as SQL Server 2019 does; the other features requested are not acknowledged.
        private static bool SessionRecoveryRequested(byte[] login)
        {
            if ((login[27] & 0x10) == 0) return false;
            for (int position = BitConverter.ToInt32(login, BitConverter.ToUInt16(login, 56)); login[position] != 0xFF; position += 5 + BitConverter.ToInt32(login, position + 1))
            {
                if (login[position] == 0x01) return true;
            }
            return false;
        }

        private void Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            string text = Encoding.Unicode.GetString(message, start, message.Length - start);
            Tokens tokens = new Tokens();
            this.Execute(tokens, text, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), DoneToken);
            this.Send(tokens.ToArray());
        }

        // sp_executesql (proc id 10) with NVARCHAR parameters: statement, declarations, then the values.
        private void Rpc(byte[] message)
        {
            Tokens tokens = new Tokens();
            int position = BitConverter.ToInt32(message, 0);
            ushort procedure = BitConverter.ToUInt16(message, position);
            // Only sp_executesql called by its procedure id runs here; a procedure called by name
            // gets 2812, where SQL Server would run it.
            if (procedure != 0xFFFF || BitConverter.ToUInt16(message, position + 2) != 10)
            {
                tokens.Message(0xAA, 2812, 16, "Could not find stored procedure.", this.instance);
                tokens.Done(DoneProcToken, DoneError, 0);
                this.Send(tokens.ToArray());
                return;
            }
            position += 6;

            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            while (position < message.Length)
            {
                int nameLength = message[position];
                string name = Encoding.Unicode.GetString(message, position + 1, nameLength * 2);
                position += 1 + nameLength * 2 + 1;
                byte type = message[position];
                // Only NVARCHAR values of up to 4000 characters are read; other types and
                // NVARCHAR(MAX), which SQL Server accepts, fail with 8016.
                if (type != 0xE7 || BitConverter.ToUInt16(message, position + 1) == 0xFFFF)
                {
                    tokens.Message(0xAA, 8016, 16, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {parameters.Count + 1} (\"{name}\"): Data type 0x{type:X2} is unknown.", this.instance);
                    tokens.Done(DoneProcToken, DoneError, 0);
                    this.Send(tokens.ToArray());
                    return;
                }
                position += 8;
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                parameters.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(message, position, length)));
                if (length != 0xFFFF) position += length;
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The declarations parameter is not parsed, so names and types are not checked against
            // it as SQL Server checks them.
            for (int i = 2; i < parameters.Count; i++) values[parameters[i].Key] = parameters[i].Value;
            bool failed = this.Execute(tokens, parameters.Count > 0 ? parameters[0].Value : "", values, DoneInProcToken);
            tokens.ReturnStatus(failed ? 1 : 0);
            tokens.Done(DoneProcToken, failed ? DoneError : (ushort)0, 0);
            this.Send(tokens.ToArray());
        }

        private bool Execute(Tokens tokens, string statement, Dictionary<string, string> parameters, byte done)
        {
            try
            {
                Result result = this.catalog.Execute(this, statement, parameters);
                foreach (string info in result.Infos) tokens.Message(0xAB, 0, 0, info, this.instance);
                if (result.Columns != null)
                {
                    tokens.Columns(result.Columns, result.Types, Collation);
                    foreach (object[] row in result.Rows) tokens.Row(row);
                }
                tokens.Done(done, result.Count >= 0 ? DoneCount : (ushort)0, Math.Max(result.Count, 0));
                return false;
            }
            catch (SqlError error)
            {
                foreach (SqlError.Entry entry in error.Entries) tokens.Message(0xAA, entry.Number, entry.Class, entry.Text, this.instance);
                tokens.Done(done, DoneError, 0);
                return true;
            }
        }
    }
}
