/*
 * Round-trips a Hashtable and a raw byte array through the IPC request and response byte formats,
 * then checks that reading back a table holding a custom type throws. A single reused IPCResponse
 * unpacks each response through SetResponseData.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using ObroVik.Projects.Common;
using Xunit;

namespace Tests
{
    public class IpcTests
    {
        [Fact]
        public void RequestAndResponseDataSurviveTheirBytes()
        {
            Hashtable table = new Hashtable();
            table["command"] = "register";
            table["handle"] = 42L;

            byte[] request = new IPC.IPCRequest(table).GetRequestData();
            // The first byte of request data is the MessageDataType tag, here Hashtable.
            Assert.Equal((byte)IPC.MessageDataType.Hashtable, request[0]);
            IPC.IPCRequest received = new IPC.IPCRequest(request, request.Length);
            Assert.Equal("register", received.DataTable["command"]);
            Assert.Equal(42L, received.DataTable["handle"]);

            byte[] response = new IPC.IPCResponse(table).PrepareResponseData();
            IPC.IPCResponse answer = new IPC.IPCResponse(0);
            Assert.True(answer.SetResponseData(response) > 0);
            Assert.Equal(IPC.MessageDataType.Hashtable, answer.DataType);
            Assert.Equal("register", answer.DataTable["command"]);

            byte[] bytes = new IPC.IPCResponse(new byte[] { 1, 2, 3 }).PrepareResponseData();
            // For a byte payload SetResponseData returns the payload length, 3 here, and the same
            // answer object now holds the new buffer.
            Assert.Equal(3, answer.SetResponseData(bytes));
            Assert.Equal(new byte[] { 1, 2, 3 }, answer.DataBuffer);

            // Writing a table that holds a Window still succeeds; the three reads below all throw
            // SerializationException.
            table["window"] = new Window();
            request = new IPC.IPCRequest(table).GetRequestData();
            Assert.Throws<SerializationException>(() => new IPC.IPCRequest(request, request.Length));
            // When the type is passed in, the constructor takes data without the tag byte, so the
            // array drops its first byte and the length shrinks by one.
            Assert.Throws<SerializationException>(() => new IPC.IPCRequest(request.Skip(1).ToArray(), request.Length - 1, IPC.MessageDataType.Hashtable));
            Assert.Throws<SerializationException>(() => answer.SetResponseData(new IPC.IPCResponse(table).PrepareResponseData()));
        }

        [Serializable]
        public class Window { }
    }
}
