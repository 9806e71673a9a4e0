// Stand-in for the central server: a hand-written net.tcp listener (no WCF server package is
// served here) that answers the library's WCF client for IDataService, calling CentralDataService.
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
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using DataStorageUtility.Logging;

namespace CentralServer
{
    /// <summary>
    /// Listens on localhost (IPv6 and IPv4) and serves IDataService at
    /// net.tcp://host:port/DataService/DataService.svc/netTcp, one dedicated thread a connection.
    /// </summary>
    public sealed class CentralServerHost : IDisposable
    {
        private const string sNamespace = "http://tempuri.org/";
        private const string sContentType = "application/soap+msbin1";

        private readonly IDataService mService;
        private readonly MessageEncoder mEncoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;
        private readonly List<TcpClient> mConnections = new List<TcpClient>();
        private TcpListener mListener;

        public int Port { get; private set; }

        public CentralServerHost(string centralFolder, int port)
        {
            mService = new CentralDataService(centralFolder);
            Port = port;
        }

        public void Start()
        {
            mListener = new TcpListener(IPAddress.IPv6Any, Port);
            mListener.Server.DualMode = true;
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            StartThread(AcceptLoop, mListener);
        }

        /// <summary>
        /// Stops listening and drops every open connection.
        /// </summary>
        public void Stop()
        {
            mListener.Stop();
            lock (mConnections)
            {
                foreach (TcpClient connection in mConnections)
                {
                    connection.Close();
                }
                mConnections.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static void StartThread(Action<object> loop, object state)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(loop));
            thread.IsBackground = true;
            thread.Start(state);
        }

        private void AcceptLoop(object listener)
        {
            try
            {
                while (true)
                {
                    TcpClient connection = ((TcpListener)listener).AcceptTcpClient();
                    lock (mConnections)
                    {
                        mConnections.Add(connection);
                    }
                    StartThread(ConnectionLoop, connection);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Each request comes after its own preamble: answer it, then wait for the next one.
        /// </summary>
        private void ConnectionLoop(object state)
        {
            TcpClient connection = (TcpClient)state;
            connection.NoDelay = true;
            try
            {
                using (NetworkStream stream = connection.GetStream())
                {
                    while (ReadPreamble(stream))
                    {
                        stream.WriteByte(0x0B);
                        Expect(stream, 0x05);
                        Message reply;
                        using (ChunkedReadStream request = new ChunkedReadStream(stream))
                        {
                            reply = Dispatch(mEncoder.ReadMessage(request, 65536, sContentType));
                            request.CopyTo(Stream.Null);
                        }
                        Expect(stream, 0x07);
                        stream.WriteByte(0x05);
                        using (ChunkedWriteStream replyStream = new ChunkedWriteStream(stream))
                        {
                            mEncoder.WriteMessage(reply, replyStream);
                        }
                        reply.Close();
                        stream.WriteByte(0x07);
                        stream.Flush();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidDataException)
            {
                LogUtility.logComment("CentralServer: connection closed: " + e.Message);
            }
            finally
            {
                lock (mConnections)
                {
                    mConnections.Remove(connection);
                }
                connection.Close();
            }
        }

        /// <summary>
        /// Reads the client's preamble records up to Preamble End; false when the client closed the
        /// connection instead.
        /// </summary>
        private static bool ReadPreamble(Stream stream)
        {
            while (true)
            {
                int record = stream.ReadByte();
                switch (record)
                {
                    case -1:
                    case 0x07:
                        return false;
                    case 0x00:
                        ReadBytes(stream, 2);
                        break;
                    case 0x01:
                    case 0x03:
                        ReadBytes(stream, 1);
                        break;
                    case 0x02:
                    case 0x04:
                        ReadBytes(stream, ReadSize(stream));
                        break;
                    case 0x0C:
                        return true;
                    default:
                        throw new InvalidDataException("Unexpected framing record " + record);
                }
            }
        }

        private static void Expect(Stream stream, int record)
        {
            int read = stream.ReadByte();
            if (read != record)
            {
                throw new InvalidDataException("Expected framing record " + record + ", got " + read);
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return size;
                }
            }
        }

        /// <summary>
        /// Calls the operation that the request's action names and builds its reply, or a fault.
        /// </summary>
        private Message Dispatch(Message request)
        {
            MessageVersion version = request.Version;
            string operation = request.Headers.Action.Substring(request.Headers.Action.LastIndexOf('/') + 1);
            string contractAction = sNamespace + nameof(IDataService) + "/" + operation;
            LogUtility.logComment("CentralServer: " + operation);
            Message reply;
            try
            {
                // An action whose last segment names no IDataService method leaves method null, so
                // the next line throws and the general catch below answers with a Receiver fault.
                // A WCF service instead answers an unknown action with its ActionNotSupported
                // fault.
                MethodInfo method = typeof(IDataService).GetMethod(operation);
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && IsMessageContract(parameters[0].ParameterType))
                {
                    object argument = TypedMessageConverter.Create(parameters[0].ParameterType, contractAction, sNamespace).FromMessage(request);
                    object result = Invoke(method, new object[] { argument });
                    reply = method.ReturnType == typeof(void)
                        ? Message.CreateMessage(version, contractAction + "Response")
                        : TypedMessageConverter.Create(method.ReturnType, contractAction + "Response", sNamespace).ToMessage(result, version);
                }
                else
                {
                    object[] arguments = ReadArguments(request, operation, parameters);
                    object result = Invoke(method, arguments);
                    reply = Message.CreateMessage(version, contractAction + "Response", new ResponseBodyWriter(method, result, arguments));
                }
            }
            catch (FaultException<ChunkTransferFault> fault)
            {
                reply = Message.CreateMessage(version, new FaultCode("Sender"), fault.Message, fault.Detail,
                    contractAction + nameof(ChunkTransferFault) + "Fault");
            }
            catch (Exception e)
            {
                LogUtility.logException(e);
                // Any other exception goes back as a Receiver fault carrying its own message. A
                // WCF service that is not set to include exception detail in faults sends a
                // generic internal-error message instead.
                reply = Message.CreateMessage(version, new FaultCode("Receiver"), e.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private object Invoke(MethodInfo method, object[] arguments)
        {
            try
            {
                return method.Invoke(mService, arguments);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static bool IsMessageContract(Type type)
        {
            return type.GetCustomAttribute<MessageContractAttribute>() != null;
        }

        /// <summary>
        /// The body is the operation's element holding one element per in parameter.
        /// </summary>
        private static object[] ReadArguments(Message request, string operation, ParameterInfo[] parameters)
        {
            object[] arguments = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(operation, sNamespace);
                foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
                {
                    reader.MoveToContent();
                    arguments[parameter.Position] = new DataContractSerializer(parameter.ParameterType, parameter.Name, sNamespace).ReadObject(reader);
                }
            }
            return arguments;
        }

        /// <summary>
        /// Writes OpResponse holding OpResult and then each out parameter.
        /// </summary>
        private sealed class ResponseBodyWriter : BodyWriter
        {
            private readonly MethodInfo mMethod;
            private readonly object mResult;
            private readonly object[] mArguments;

            public ResponseBodyWriter(MethodInfo method, object result, object[] arguments)
                : base(true)
            {
                mMethod = method;
                mResult = result;
                mArguments = arguments;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(mMethod.Name + "Response", sNamespace);
                if (mMethod.ReturnType != typeof(void))
                {
                    new DataContractSerializer(mMethod.ReturnType, mMethod.Name + "Result", sNamespace).WriteObject(writer, mResult);
                }
                foreach (ParameterInfo parameter in mMethod.GetParameters().Where(p => p.IsOut))
                {
                    new DataContractSerializer(parameter.ParameterType.GetElementType(), parameter.Name, sNamespace).WriteObject(writer, mArguments[parameter.Position]);
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The data of an unsized envelope: size-prefixed chunks up to a zero size.
        /// </summary>
        private sealed class ChunkedReadStream : Stream
        {
            private readonly Stream mInner;
            private int mLeftInChunk;
            private bool mEnded;

            public ChunkedReadStream(Stream inner)
            {
                mInner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (mLeftInChunk == 0 && !mEnded)
                {
                    mLeftInChunk = ReadSize(mInner);
                    mEnded = mLeftInChunk == 0;
                }
                if (mEnded || count == 0)
                {
                    return 0;
                }
                int read = mInner.Read(buffer, offset, Math.Min(count, mLeftInChunk));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                mLeftInChunk -= read;
                return read;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Writes what it is given as size-prefixed chunks of up to 64 KB; closing it writes the zero
        /// size that ends the envelope.
        /// </summary>
        private sealed class ChunkedWriteStream : Stream
        {
            private readonly Stream mInner;
            private readonly MemoryStream mPending = new MemoryStream();

            public ChunkedWriteStream(Stream inner)
            {
                mInner = inner;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                mPending.Write(buffer, offset, count);
                if (mPending.Length >= 65536)
                {
                    Flush();
                }
            }

            public override void Flush()
            {
                if (mPending.Length > 0)
                {
                    WriteChunk(mPending.GetBuffer(), (int)mPending.Length);
                    mPending.SetLength(0);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Flush();
                    WriteChunk(new byte[0], 0);
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Sends the size, 7 bits a byte, and the bytes in one write.
            /// </summary>
            private void WriteChunk(byte[] data, int count)
            {
                byte[] frame = new byte[count + 5];
                int headerLength = 0;
                int size = count;
                do
                {
                    int b = size & 0x7F;
                    size >>= 7;
                    frame[headerLength++] = (byte)(size > 0 ? b | 0x80 : b);
                }
                while (size > 0);
                Array.Copy(data, 0, frame, headerLength, count);
                mInner.Write(frame, 0, headerLength + count);
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
