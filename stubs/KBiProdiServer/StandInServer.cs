// Stand-in for the application server behind IKBiProdiWCF, which can't be had here: it speaks what
// NetTcpBinding(SecurityMode.None) speaks on a loopback port and hands each call to a Session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KBiProdiBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KBiProdiServer
{
    public sealed class StandInServer
    {
        const string Ns = "http://kactus";
        static readonly MessageEncoderFactory Encoders = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory();
        static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        internal readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        StandInServer(int port)
        {
            Db.Open();
            using (var seed = new StreamReader(typeof(StandInServer).Assembly.GetManifestResourceStream("seed.sql")))
            using (var command = new SqliteCommand(seed.ReadToEnd(), Db))
                command.ExecuteNonQuery();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        /// <summary>Starts listening on 127.0.0.1 at the port (0: a free one) with a fresh database.</summary>
        public static StandInServer Start(int port)
        {
            var server = new StandInServer(port);
            Task.Run(server.AcceptAsync);
            return server;
        }

        /// <summary>Stops listening and resets every open connection, so clients see a lost connection.</summary>
        public void Stop()
        {
            listener.Stop();
            Drop();
            lock (Db)
                Db.Close();
        }

        /// <summary>Resets every open connection, so clients see a lost connection; the database stays.</summary>
        public void Drop()
        {
            lock (clients)
                foreach (var client in clients)
                {
                    client.LingerState = new LingerOption(true, 0); // reset: the connection is lost, not ended
                    client.Close();
                }
        }

        async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    lock (clients)
                        clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new BinaryReader(client.GetStream()))
            using (var writer = new BinaryWriter(client.GetStream()))
            {
                try
                {
                    // Preamble: version, mode, via, known encoding, then the end of the preamble.
                    for (int record = reader.ReadByte(); record != 0x0C; record = reader.ReadByte())
                    {
                        // Each preamble value is skipped unread, so this stub accepts any via,
                        // mode or encoding and always decodes with the binary session encoder; a
                        // WCF net.tcp listener checks them against its endpoint and binding and
                        // answers a mismatch with a framing fault record, while an unknown record
                        // here only ends the connection.
                        if (record == 0x00) reader.ReadBytes(2);
                        else if (record == 0x01 || record == 0x03) reader.ReadByte();
                        else if (record == 0x02) reader.ReadBytes(reader.Read7BitEncodedInt());
                        else return;
                    }
                    writer.Write((byte)0x0B);
                    var encoder = Encoders.CreateSessionEncoder();
                    var session = new Session(this);
                    // Sized envelopes, one message each, until the end record.
                    for (int record = reader.ReadByte(); record == 0x06; record = reader.ReadByte())
                    {
                        byte[] bytes = reader.ReadBytes(reader.Read7BitEncodedInt());
                        Message reply;
                        using (var request = encoder.ReadMessage(new ArraySegment<byte>(bytes), Buffers))
                        {
                            lock (Db)
                                reply = Dispatch(session, request);
                        }
                        var data = encoder.WriteMessage(reply, int.MaxValue, Buffers);
                        writer.Write((byte)0x06);
                        writer.Write7BitEncodedInt(data.Count);
                        writer.Write(data.Array, data.Offset, data.Count);
                        Buffers.ReturnBuffer(data.Array);
                    }
                    writer.Write((byte)0x07);
                }
                catch (Exception) { } // the connection was closed
                finally
                {
                    lock (clients)
                        clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Calls the IKBiProdiWCF operation whose Action the request names, with the parameters read
        /// from its body, and answers with its result and ref/out parameters, or a fault.
        /// </summary>
        static Message Dispatch(Session session, Message request)
        {
            // An Action that names no operation makes First throw here, before the try below, so
            // no fault is sent and Serve's catch closes the connection; a WCF service answers such
            // a request with an ActionNotSupported fault.
            var operation = typeof(IKBiProdiWCF).GetMethods()
                .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            var parameters = operation.GetParameters();
            var args = new object[parameters.Length];
            var body = request.GetReaderAtBodyContents();
            body.ReadStartElement(operation.Name, Ns);
            foreach (var parameter in parameters.Where(p => !p.IsOut))
                args[parameter.Position] = Serializer(parameter.ParameterType, parameter.Name).ReadObject(body);

            Message reply;
            try
            {
                object result = session.Call(operation, args);
                reply = Message.CreateMessage(request.Version, operation.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new Body(writer =>
                    {
                        writer.WriteStartElement(operation.Name + "Response", Ns);
                        if (operation.ReturnType != typeof(void))
                            Serializer(operation.ReturnType, operation.Name + "Result").WriteObject(writer, result);
                        foreach (var parameter in parameters.Where(p => p.ParameterType.IsByRef))
                            Serializer(parameter.ParameterType, parameter.Name).WriteObject(writer, args[parameter.Position]);
                        writer.WriteEndElement();
                    }));
            }
            catch (Exception ex)
            {
                reply = Message.CreateMessage(request.Version, new FaultCode("Receiver"), ex.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });
        }

        sealed class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true) { this.write = write; }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { write(writer); }
        }
    }
}
