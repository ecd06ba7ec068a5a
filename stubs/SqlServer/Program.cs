// A stand-in for Microsoft SQL Server, not SQL Server itself: it speaks the part of SQL Server's protocol
// (TDS 7.4 over TCP, without TLS) that System.Data.SqlClient uses for the installer's calls, and hands each
// login and statement to PostgreSQL, which does the work. It listens on 127.0.0.1:SQLSERVER_PORT (1433).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Npgsql;

namespace Ixlelin.Stubs.SqlServer
{
    public class Program
    {
        public static void Main()
        {
            int _Port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");

            TcpListener _Listener = new TcpListener(IPAddress.Loopback, _Port);
            _Listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + _Port);

            while (true)
            {
                TcpClient _Client = _Listener.AcceptTcpClient();
                Task.Run(() => new Session(_Client.GetStream()).Serve());
            }
        }
    }

    public class Session
    {
        private Stream _Stream;
        private NpgsqlConnection _Connection;
        private byte _PacketId = 0;

        public Session(Stream stream)
        {
            _Stream = stream;
        }

        public void Serve()
        {
            try
            {
                byte _Type;
                byte[] _Message;

                while ((_Message = Read(out _Type)) != null)
                {
                    MemoryStream _Reply = new MemoryStream();
                    BinaryWriter _Writer = new BinaryWriter(_Reply);

                    if (_Type == 0x12)
                    {
                        PreLogin(_Writer);
                    }
                    else if (_Type == 0x10)
                    {
                        Login(_Message, _Writer);
                    }
                    else if (_Type == 0x01)
                    {
                        int _Offset = BitConverter.ToInt32(_Message, 0);
                        Execute(_Writer, Encoding.Unicode.GetString(_Message, _Offset, _Message.Length - _Offset), new List<NpgsqlParameter>(), false);
                    }
                    else if (_Type == 0x03)
                    {
                        Rpc(_Message, _Writer);
                    }
                    else
                    {
                        // Other message types, such as an attention, get no reply here, whereas
                        // SQL Server acknowledges an attention with a done token.
                        continue;
                    }

                    Send(_Reply.ToArray());
                }
            }
            catch (Exception _Exception)
            {
                Console.Error.WriteLine(_Exception.Message);
            }
            finally
            {
                _Stream.Dispose();
                _Connection?.Dispose();
            }
        }

        // A message is one or more packets: an 8-byte header (type, status with 0x01 on the last one, length) and data.
        private byte[] Read(out byte type)
        {
            MemoryStream _Message = new MemoryStream();
            byte[] _Header = new byte[8];

            do
            {
                if (_Stream.ReadAtLeast(_Header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }

                byte[] _Data = new byte[(_Header[2] << 8 | _Header[3]) - 8];
                _Stream.ReadExactly(_Data);
                _Message.Write(_Data);
            }
            while ((_Header[1] & 0x01) == 0);

            type = _Header[0];
            return _Message.ToArray();
        }

        private void Send(byte[] message)
        {
            int _Offset = 0;

            do
            {
                int _Length = Math.Min(4000, message.Length - _Offset);
                byte _Status = (byte)(_Offset + _Length == message.Length ? 0x01 : 0x00);

                // The SPID bytes are always zero, whereas SQL Server puts the session's id there.
                _Stream.Write(new byte[] { 0x04, _Status, (byte)((_Length + 8) >> 8), (byte)(_Length + 8), 0, 0, ++_PacketId, 0 });
                _Stream.Write(message, _Offset, _Length);
                _Offset += _Length;
            }
            while (_Offset < message.Length);
        }

        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS, then their data.
        private void PreLogin(BinaryWriter writer)
        {
            byte[] _Lengths = { 6, 1, 1, 4, 1 };
            int _Offset = 26;

            for (int i = 0; i < _Lengths.Length; i++)
            {
                writer.Write(new byte[] { (byte)i, (byte)(_Offset >> 8), (byte)_Offset, 0, _Lengths[i] });
                _Offset += _Lengths[i];
            }

            writer.Write((byte)0xFF);
            // Encryption is always refused, whereas SQL Server can offer TLS, so a client that
            // demands encryption cannot log in.
            writer.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0 });
        }

        private void Login(byte[] message, BinaryWriter writer)
        {
            byte[] _Password = LoginField(message, 2);

            for (int i = 0; i < _Password.Length; i++)
            {
                byte _Byte = (byte)(_Password[i] ^ 0xA5);
                _Password[i] = (byte)(_Byte << 4 | _Byte >> 4);
            }

            String _Database = Encoding.Unicode.GetString(LoginField(message, 8));

            try
            {
                _Connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                {
                    Host = "127.0.0.1",
                    Username = Encoding.Unicode.GetString(LoginField(message, 1)),
                    Password = Encoding.Unicode.GetString(_Password),
                    Database = _Database
                }.ConnectionString);
                _Connection.Open();
            }
            catch (Exception _Exception)
            {
                Error(writer, 18456, _Exception.Message, 0xFD);
                return;
            }

            Token(writer, 0xE3, _Token => { _Token.Write((byte)1); Text(_Token, _Database); Text(_Token, ""); });
            Token(writer, 0xE3, _Token => { _Token.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
            Token(writer, 0xAD, _Token =>
            {
                _Token.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
                Text(_Token, "Ixlelin SQL Server stand-in");
                _Token.Write(new byte[] { 16, 0, 0, 0 });
            });
            Done(writer, 0xFD, 0x00, 0);
        }

        // LOGIN7 holds after its 36 fixed bytes an offset and a length in characters for each of its texts.
        private static byte[] LoginField(byte[] message, int index)
        {
            int _Offset = BitConverter.ToUInt16(message, 36 + index * 4);
            int _Length = BitConverter.ToUInt16(message, 38 + index * 4) * 2;

            return message.AsSpan(_Offset, _Length).ToArray();
        }

        // sp_executesql: the statement, the declarations, then the values, each an NVARCHAR parameter.
        private void Rpc(byte[] message, BinaryWriter writer)
        {
            // The procedure is never identified: the six skipped bytes are taken as a procedure id
            // and option flags, and any RPC runs as sp_executesql, whereas SQL Server runs the
            // procedure named.
            int _Offset = BitConverter.ToInt32(message, 0) + 6;
            List<NpgsqlParameter> _Parameters = new List<NpgsqlParameter>();
            String _Statement = "";

            for (int i = 0; _Offset < message.Length; i++)
            {
                String _Name = Encoding.Unicode.GetString(message, _Offset + 1, message[_Offset] * 2);
                _Offset = _Offset + 1 + message[_Offset] * 2 + 1 + 8;

                int _Length = BitConverter.ToUInt16(message, _Offset);
                Object _Value = _Length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, _Offset + 2, _Length);
                _Offset = _Offset + 2 + (_Length == 0xFFFF ? 0 : _Length);

                if (i == 0)
                {
                    _Statement = (String)_Value;
                }
                else if (i > 1)
                {
                    _Parameters.Add(new NpgsqlParameter(_Name, _Value));
                }
            }

            Execute(writer, _Statement, _Parameters, true);
        }

        // The only result the installer reads is an integer count: the first value of a result comes back as a BIGINT.
        private void Execute(BinaryWriter writer, String sql, List<NpgsqlParameter> parameters, bool rpc)
        {
            byte _Done = (byte)(rpc ? 0xFF : 0xFD);
            byte _More = (byte)(rpc ? 0x01 : 0x00);

            // [name] is SQL Server's quoted name, "name" PostgreSQL's
            sql = Regex.Replace(sql, "\\[((?:[^\\]]|\\]\\])*)\\]", _Match => "\"" + _Match.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");

            try
            {
                using (NpgsqlCommand _Command = new NpgsqlCommand(sql, _Connection))
                {
                    _Command.Parameters.AddRange(parameters.ToArray());

                    using (NpgsqlDataReader _Reader = _Command.ExecuteReader())
                    {
                        if (_Reader.FieldCount > 0)
                        {
                            writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x7F });
                            Text(writer, _Reader.GetName(0));

                            int _Rows = 0;

                            // Only the first row is sent and counted, while SQL Server sends every
                            // row of every result.
                            if (_Reader.Read())
                            {
                                writer.Write((byte)0xD1);
                                writer.Write(Convert.ToInt64(_Reader.GetValue(0)));
                                _Rows = 1;
                            }

                            Done(writer, _Done, (byte)(0x10 | _More), _Rows);
                        }
                        else
                        {
                            _Reader.Close();
                            Done(writer, _Done, (byte)((_Reader.RecordsAffected >= 0 ? 0x10 : 0x00) | _More), Math.Max(0, _Reader.RecordsAffected));
                        }
                    }
                }
            }
            catch (Exception _Exception)
            {
                // Every failed statement reports number 50000, whereas SQL Server reports each
                // error's own number.
                Error(writer, 50000, _Exception.Message, _Done);
            }

            if (rpc)
            {
                writer.Write((byte)0x79);
                writer.Write(0);
                Done(writer, 0xFE, 0x00, 0);
            }
        }

        private static void Error(BinaryWriter writer, int number, String message, byte done)
        {
            Token(writer, 0xAA, _Token =>
            {
                _Token.Write(number);
                _Token.Write(new byte[] { 1, 16 });
                _Token.Write((ushort)message.Length);
                _Token.Write(Encoding.Unicode.GetBytes(message));
                _Token.Write(new byte[] { 0, 0 });
                _Token.Write(1);
            });
            Done(writer, done, (byte)(done == 0xFF ? 0x03 : 0x02), 0);
        }

        private static void Token(BinaryWriter writer, byte type, Action<BinaryWriter> body)
        {
            MemoryStream _Body = new MemoryStream();
            body(new BinaryWriter(_Body));

            writer.Write(type);
            writer.Write((ushort)_Body.Length);
            writer.Write(_Body.ToArray());
        }

        private static void Text(BinaryWriter writer, String text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter writer, byte type, byte status, long rows)
        {
            writer.Write(type);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }
    }
}
