using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.IO;
#if !VSTO
using System.Windows.Forms;
#endif

namespace ObroVik.Projects.Common {
    internal class IPC {
        // Don't modify MSG constants
        public const int MSG_REGISTER_NATIVE_WINDOW = 0x01;
        public const int MSG_UNREGISTER_NATIVE_WINDOW = 0x02;
        public const int MSG_SEND_CUSTOM_DATA = 0x03;

        public enum MessageDataType : byte {
            Unknown = 0,
            Bytes = 1,
            Hashtable = 2
        }

        // Received data may only build a Hashtable and the plain values it holds
        private sealed class HashtableBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                Type type = assemblyName.Split(',')[0] == "mscorlib" ? typeof(Hashtable).Assembly.GetType(typeName) : null;
                Type item = type != null && type.IsArray ? type.GetElementType() : type;
                if (item != null && (item == typeof(Hashtable) || item == typeof(object) || item == typeof(string) || item.IsPrimitive))
                    return type;
                throw new SerializationException("IPC data may not hold " + typeName + ".");
            }
        }

        public class IPCRequest : IDisposable {
            private bool disposed = false;
            private Hashtable data;
            private MessageDataType dataType;
            private byte[] dataBuffer;

            public static IPCRequest New() {
                return new IPCRequest();
            }

            bool clearData = true;

            private IPCRequest() {
                data = new Hashtable();
                dataType = MessageDataType.Hashtable;
            }

            public IPCRequest(Hashtable data) {
                this.data = data;
                dataType = MessageDataType.Hashtable;
                clearData = false;
            }

            public IPCRequest(byte[] buffer, int dataLength) {
                if (buffer != null && dataLength > 0) {
                    dataType = (MessageDataType)buffer[0];
                    if (dataType == MessageDataType.Hashtable) {
                        using (MemoryStream pStream = new MemoryStream(buffer, 1, dataLength - 1)) {
                            BinaryFormatter formatter = new BinaryFormatter { Binder = new HashtableBinder() };
                            data = formatter.Deserialize(pStream) as Hashtable;
                        }
                    }
                    else if (dataType == MessageDataType.Bytes) {
                        dataBuffer = new byte[dataLength - 1];
                        Array.Copy(buffer, 1, dataBuffer, 0, dataLength - 1);
                    }
                }
            }

            public IPCRequest(byte[] buffer, int dataLength, MessageDataType dataType) {
                if (buffer != null) {
                    this.dataType = dataType;
                    if (dataType == MessageDataType.Hashtable) {
                        MemoryStream pStream = new MemoryStream(buffer, 0, dataLength);
                        try {
                            BinaryFormatter formatter = new BinaryFormatter { Binder = new HashtableBinder() };
                            data = formatter.Deserialize(pStream) as Hashtable;
                        }
                        finally {
                            pStream.Dispose();
                        }
                    }
                    else if (dataType == MessageDataType.Bytes) {
                        dataBuffer = new byte[dataLength];
                        Array.Copy(buffer, 0, dataBuffer, 0, dataLength);
                    }
                }
            }

            ~IPCRequest() { Dispose(); }

            public void Dispose() {
                if (!disposed) {
                    disposed = true;
                    if (data != null && clearData) {
                        data.Clear();
                        data = null;
                    }
                    dataBuffer = null;
                }
                GC.SuppressFinalize(this);
            }

            public MessageDataType DataType { get { return dataType; } }
            public Hashtable DataTable { get { return data; } }
            public byte[] DataBuffer { get { return dataBuffer; } }

            public byte[] GetRequestData() {
                if (dataType == MessageDataType.Hashtable) {
                    using (MemoryStream pStream = new MemoryStream()) {
                        var formatter = new BinaryFormatter();
                        formatter.Serialize(pStream, data);

                        int size = (int)pStream.Length + 1;
                        byte[] bytes = new byte[size];

                        bytes[0] = (byte)dataType;
                        Array.Copy(pStream.GetBuffer(), 0, bytes, 1, pStream.Length);
                        return bytes;
                    }
                }
                if (dataType == MessageDataType.Bytes) {
                    int size = dataBuffer.Length + 1;
                    byte[] bytes = new byte[size];

                    bytes[0] = (byte)dataType;
                    Array.Copy(dataBuffer, 0, bytes, 1, dataBuffer.Length);
                    return bytes;
                }
                return null;
            }
        }

        public class IPCResponse : IDisposable {
            private bool disposed = false;
            private Hashtable data;
            private byte[] dataBuffer;
            private MemoryStream stream;
            private MessageDataType dataType;

            public static IPCResponse Empty() {
                return new IPCResponse();
            }

            private IPCResponse() {
                stream = new MemoryStream();
                dataType = MessageDataType.Bytes;
            }

            public IPCResponse(int capacity) {
                if (capacity > 0)
                    stream = new MemoryStream(capacity);
                dataType = MessageDataType.Unknown;
            }

            public IPCResponse(Hashtable data) {
                this.data = data;
                dataType = MessageDataType.Hashtable;
                stream = new MemoryStream();
            }

            public IPCResponse(byte[] data) {
                dataBuffer = data;
                dataType = MessageDataType.Bytes;
                stream = new MemoryStream();
            }

            ~IPCResponse() { Dispose(); }

            public void Dispose() {
                if (!disposed) {
                    disposed = true;
                    if (data != null) {
                        data.Clear();
                        data = null;
                    }
                    if (stream != null) {
                        stream.Dispose();
                        stream = null;
                    }
                    dataBuffer = null;

                }
                GC.SuppressFinalize(this);
            }

            public MemoryStream InternalStream { get { return stream; } }
            public Hashtable DataTable { get { return data; } }
            public byte[] DataBuffer { get { return dataBuffer; } }
            public MessageDataType DataType { get { return dataType; } }

            public byte[] PrepareResponseData() {
                if (stream != null) {
                    if (dataType == MessageDataType.Hashtable) {
                        if (data != null) {
                            using (MemoryStream dataStream = new MemoryStream()) {
                                var formatter = new BinaryFormatter();
                                formatter.Serialize(dataStream, data);

                                stream.WriteByte((byte)dataType);
                                dataStream.WriteTo(stream);

                                return stream.ToArray();

                            }
                        }
                    }
                    else if (dataType == MessageDataType.Bytes && dataBuffer != null) {
                        stream.WriteByte((byte)dataType);
                        stream.Write(dataBuffer, 0, dataBuffer.Length);
                        return stream.ToArray();
                    }
                }
                return new byte[1] { (byte)dataType };
            }

            public int SetResponseData(byte[] receivedData) {
                dataType = MessageDataType.Unknown;
                if (receivedData.Length > 0) {
                    MessageDataType pDataType = (MessageDataType)receivedData[0];
                    if (pDataType == MessageDataType.Hashtable) {
                        dataType = MessageDataType.Hashtable;
                        using (MemoryStream pStream = new MemoryStream(receivedData, 1, receivedData.Length - 1)) {
                            BinaryFormatter formatter = new BinaryFormatter { Binder = new HashtableBinder() };
                            data = formatter.Deserialize(pStream) as Hashtable;
                            return (int)pStream.Length;
                        }
                    }
                    else if (pDataType == MessageDataType.Bytes) {
                        dataType = MessageDataType.Bytes;
                        dataBuffer = new byte[receivedData.Length - 1];
                        Array.Copy(receivedData, 1, dataBuffer, 0, dataBuffer.Length);
                        return dataBuffer.Length;
                    }
                }
                return 0;
            }
        }
    }
}
