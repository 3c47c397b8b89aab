// Заглушка ККТ: не настоящее устройство. Слушает TCP на loopback, разбирает кадры драйвера,
// отвечает на каждую команду успехом и держит только состояние смены, номера документов,
// наличность в ящике и режим Атола. Каждая принятая команда печатается в консоль.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KkmStandIn
{
    public abstract class StandInDevice
    {
        readonly TcpListener listener;

        protected StandInDevice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Порт, на котором слушает заглушка (0 при создании — свободный порт).</summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public StandInDevice Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return this;
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            Serve(client.GetStream());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Обслуживает одно соединение, пока драйвер его не закроет.</summary>
        protected abstract void Serve(Stream stream);

        /// <summary>Читает один байт; конец потока — исключение, соединение закрывается.</summary>
        protected static byte ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)b;
        }

        protected void Log(string text)
        {
            Console.WriteLine(GetType().Name + ": " + text);
        }
    }
}
