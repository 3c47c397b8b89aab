// Заглушка ККТ для проверки драйверов без устройств: --atol PORT, --servisplus PORT, --kkt PORT.
using System;
using System.Threading;

namespace KkmStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int started = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                int port = int.Parse(args[i + 1]);
                StandInDevice device;
                switch (args[i])
                {
                    case "--atol":
                        device = new AtolDevice(port);
                        break;
                    case "--servisplus":
                        device = new ServisPlusDevice(port);
                        break;
                    case "--kkt":
                        device = new KktDevice(port);
                        break;
                    default:
                        Console.Error.WriteLine("usage: KkmStandIn [--atol PORT] [--servisplus PORT] [--kkt PORT]");
                        return 2;
                }
                device.Start();
                Console.WriteLine(device.GetType().Name + " listens on 127.0.0.1:" + device.Port);
                started++;
            }
            if (started == 0)
            {
                Console.Error.WriteLine("usage: KkmStandIn [--atol PORT] [--servisplus PORT] [--kkt PORT]");
                return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
