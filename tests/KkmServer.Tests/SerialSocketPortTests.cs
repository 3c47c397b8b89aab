using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KkmServer.Tests
{
    public class SerialSocketPortTests
    {
        [Fact]
        public void ReadByte_AfterATimeoutReturnsTheByteThatCameLate()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            SerialSocketPort port = new SerialSocketPort(null, 0);
            port.state.kind = SerialSocketPort.PortState.PortKind.Socket;
            port.state.ipAddress = "127.0.0.1";
            port.state.port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            Assert.True(port.OpenSocket(), port.Error);
            using (Socket device = listener.AcceptSocket())
            {
                port.SetReadTimeout(100);
                Assert.ThrowsAny<Exception>(() => port.ReadByte());     // байт еще не пришел
                device.Send(new byte[] { 0x42 });
                port.SetReadTimeout(5000);
                Assert.Equal(0x42, port.ReadByte());
            }
            port.CloseSocket();
            listener.Stop();
        }
    }
}
