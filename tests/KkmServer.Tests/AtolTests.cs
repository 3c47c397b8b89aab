using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KkmStandIn;
using NordeTo;
using Xunit;

namespace KkmServer.Tests
{
    /// <summary>Задания драйвера Атол против заглушки (--atol), на каждый тест своя заглушка.</summary>
    public class AtolTests : IDisposable
    {
        readonly StandInDevice device = new AtolDevice(0).Start();
        readonly Atol unit;

        public AtolTests()
        {
            unit = CreateAtol(device.Port);
        }

        static Atol CreateAtol(int port)
        {
            Global.DeviceSettings settings = new Global.DeviceSettings { NumDevice = 1 };
            settings.TypeDevice.Protocol = "Atol";
            settings.Paramets["ComPortType"] = "1";
            settings.Paramets["TCPIP"] = "127.0.0.1";
            settings.Paramets["TCPPort"] = port.ToString();
            return (Atol)Global.CreateUnit(settings);
        }

        /// <summary>Драйвер без настроек на слушателе теста, который отвечает сам.</summary>
        static Atol AtolOn(TcpListener listener, Atol.enProtocol protocol)
        {
            Atol atol = new Atol(null, 0);
            atol.Protocol = protocol;
            atol.state.kind = SerialSocketPort.PortState.PortKind.Socket;
            atol.state.ipAddress = "127.0.0.1";
            atol.state.port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            return atol;
        }

        /// <summary>Заглушка, в которой тест подменяет ответы на отдельные команды.</summary>
        class ScriptedAtol : AtolDevice
        {
            public Func<byte, byte[], byte[]> Answer = (command, p) => null;

            public ScriptedAtol() : base(0)
            {
            }

            protected override byte[] Execute(byte command, byte[] p)
            {
                return Answer(command, p) ?? base.Execute(command, p);
            }
        }

        public void Dispose()
        {
            device.Stop();
        }

        Unit.CommandResult Ok(string command, Action<Unit.DataCommand> fill = null)
        {
            Unit.DataCommand data = new Unit.DataCommand { Command = command, CashierName = "Иванов И.И." };
            fill?.Invoke(data);
            Unit.CommandResult result = new Unit.CommandResult();
            unit.ExecuteCommand(data, result);
            Assert.True(result.Status == Unit.ExecuteStatus.Ok && result.Error == string.Empty, command + ": " + result.Error);
            return result;
        }

        [Fact]
        public void GetDataKKT_AnswersDeviceData()
        {
            Unit.DataKKT info = Ok("GetDataKKT").Info;
            Assert.Equal(Atol.enProtocol.Version3, unit.Protocol);
            Assert.Equal("АТОЛ 30Ф", unit.NameDevice);
            Assert.Equal("12345678", info.NumberKkm);
            Assert.Equal("9999078900001234", info.Fn_Number);
            Assert.Equal(1, info.SessionState);
            Assert.Equal(0m, info.BalanceCash);
        }

        [Fact]
        public void OpenShift_AnswersSessionNumber()
        {
            Assert.Equal(1, Ok("OpenShift").SessionNumber);
            Assert.Equal(2, Ok("GetDataKKT").Info.SessionState);
        }

        [Fact]
        public void RegisterCheck_AnswersCheckNumber()
        {
            int before = Ok("OpenShift").CheckNumber;
            Unit.CommandResult result = Ok("RegisterCheck", d =>
            {
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.RegisterString { Name = "Хлеб", Quantity = 2, Price = 10.5m, Tax = 20 } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.RegisterString { Name = "Молоко", Quantity = 1, Price = 5m, Tax = 10 } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { PrintText = new Unit.DataCommand.PrintString { Text = "Спасибо за покупку" } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { BarCode = new Unit.DataCommand.PrintBarcode { BarcodeType = "EAN13", Barcode = "4601234567893" } });
                d.Cash = 30m;
            });
            Assert.Equal(before + 1, result.CheckNumber);
            Assert.Equal(1, result.SessionNumber);
        }

        [Fact]
        public void DepositingCash_ShowsInGetDataKKT()
        {
            Ok("DepositingCash", d => d.Amount = 100m);
            Assert.Equal(100m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void PaymentCash_TakesFromTheDrawer()
        {
            Ok("DepositingCash", d => d.Amount = 100m);
            Ok("PaymentCash", d => d.Amount = 40m);
            Assert.Equal(60m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void XReport_Prints()
        {
            Ok("XReport");
        }

        [Fact]
        public void CloseShift_ClosesTheShift()
        {
            Ok("OpenShift");
            Ok("CloseShift");
            Assert.Equal(1, Ok("GetDataKKT").Info.SessionState);
        }

        [Fact]
        public void OfdReport_Prints()
        {
            Ok("OfdReport");
        }

        [Fact]
        public void DeviceDownAtStart_ErrorThenInitOnCommand()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Atol late = CreateAtol(port);
            Unit.CommandResult result = new Unit.CommandResult();
            late.GetLineLength(new Unit.DataCommand(), result);
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            // устройство появилось: отчет ОФД сначала инициализирует его
            StandInDevice up = new AtolDevice(port).Start();
            try
            {
                result = new Unit.CommandResult();
                late.ExecuteCommand(new Unit.DataCommand { Command = "OfdReport" }, result);
                Assert.True(result.Status == Unit.ExecuteStatus.Ok, result.Error);
            }
            finally
            {
                up.Stop();
            }
        }

        [Fact]
        public void OpenCashDrawer_Opens()
        {
            Ok("OpenCashDrawer");
        }

        [Fact]
        public void GetLineLength_AnswersDeviceWidth()
        {
            Assert.Equal(48, Ok("GetLineLength").LineLength);
        }

        [Fact]
        public void KkmRegOfd_AnswersRegistrationResult()
        {
            Unit.CommandResult result = Ok("KkmRegOfd", d =>
            {
                Unit.DataCommand.DataRegKkmOfd reg = d.RegKkmOfd;
                reg.Command = "RegOfdAndFnOnly";
                reg.UrlServerOfd = "ofd.example";
                reg.PortServerOfd = "7777";
                reg.UrlOfd = "nalog.ru";
                reg.InnOfd = "7704211201";
                reg.InnOrganization = "7701234567";
                reg.RegNumber = "0000000001012345";
                reg.NameOrganization = "ООО Ромашка";
                reg.AddressSettle = "Москва";
                reg.TaxVariant = "0";
            });
            Assert.StartsWith("ДАТА ОКОНЧАНИЯ", result.URL);
            // при открытой смене регистрация не выполняется
            Ok("OpenShift");
            Unit.CommandResult refused = new Unit.CommandResult();
            unit.ExecuteCommand(new Unit.DataCommand { Command = "KkmRegOfd" }, refused);
            Assert.Equal(Unit.ExecuteStatus.Error, refused.Status);
            Assert.StartsWith("Операция невозможна", refused.Error);
        }

        [Fact]
        public void KkmRegOfd_ReportsRejectedTableWrite()
        {
            ScriptedAtol rejecting = new ScriptedAtol();
            rejecting.Answer = (command, p) => command == 0x50 || command == 0x46 ? new byte[] { 0x55, 0x66 } : null;
            rejecting.Start();
            try
            {
                Atol atol = CreateAtol(rejecting.Port);
                Unit.DataCommand data = new Unit.DataCommand { Command = "KkmRegOfd" };
                data.RegKkmOfd.Command = "RegIp";
                data.RegKkmOfd.UrlServerOfd = "ofd.example";
                Unit.CommandResult result = new Unit.CommandResult();
                atol.ExecuteCommand(data, result);
                Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
                Assert.StartsWith("Не удалось записать URL сервера ОФД", result.Error);
                // строка без длины: длину поля не прочитать - запись не удалась, без исключения
                Assert.False(atol.SetValueInTable(19, 1, 1, "ofd.example"));
                Assert.NotEqual(string.Empty, atol.Error);
            }
            finally
            {
                rejecting.Stop();
            }
        }

        [Fact]
        public void TestCommunication_TrueForDeviceFalseForClosedPort()
        {
            Assert.True(Atol.TestCommunication("127.0.0.1", device.Port.ToString(), string.Empty));
            device.Stop();
            Assert.False(Atol.TestCommunication("127.0.0.1", device.Port.ToString(), string.Empty));
        }

        [Fact]
        public void V3Frame_HasCrc8AndStuffsFeFd()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Atol atol = AtolOn(listener, Atol.enProtocol.Auto);
            int crc = 0xFF;
            foreach (byte b in Encoding.ASCII.GetBytes("123456789"))
            {
                crc = atol.AtolCalcCRC(crc, b);
            }
            Assert.Equal(0xF7, (byte)crc); // CRC-8: полином 31h, начальное FFh
            atol.PortOpen();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                atol.v3SendFrame(0x4C, 0xC1, 1, new MemoryStream(new byte[] { 0xFE, 0xFD, 0x31 }));
                byte[] sent = new byte[16];
                for (int read = 0; read < sent.Length; read += client.GetStream().Read(sent, read, sent.Length - read))
                {
                }
                // FE, длина 9, пакет 1, C1, флаги, задание 0, пароль 30 (BCD), команда 4C, данные со стаффингом, CRC
                crc = 0xFF;
                foreach (byte b in new byte[] { 1, 0xC1, 1, 0, 0x00, 0x30, 0x4C, 0xFE, 0xFD, 0x31 })
                {
                    crc = atol.AtolCalcCRC(crc, b);
                }
                Assert.Equal(new byte[] { 0xFE, 9, 0, 1, 0xC1, 1, 0, 0x00, 0x30, 0x4C, 0xFD, 0xEE, 0xFD, 0xED, 0x31, (byte)crc }, sent);
            }
            atol.PortClose();
            listener.Stop();
        }

        [Fact]
        public void Bcd_WritesAndReadsDecimalDigits()
        {
            Atol atol = new Atol(null, 0);
            byte[] bytes = atol.IntToStream(new BinaryWriter(new MemoryStream()), 1234567, 5, true);
            Assert.Equal(new byte[] { 0x00, 0x01, 0x23, 0x45, 0x67 }, bytes);
            Assert.Equal(1234567L, atol.IntFromStream(bytes, 0, 5));
        }

        [Fact]
        public void EnterMode_WalksThroughModeZero()
        {
            Assert.True(unit.EnterMode(1));
            Assert.Equal("10", new string(unit.GetMode()));
            Assert.True(unit.EnterMode(4));
            Assert.Equal("40", new string(unit.GetMode()));
            Assert.True(unit.EnterMode(0));
            Assert.Equal("00", new string(unit.GetMode()));
            // чтение поля таблицы возвращает ККТ в режим выбора
            Assert.NotNull(unit.GetValueInTable(12, 1, 1, typeof(string)));
            Assert.Equal("00", new string(unit.GetMode()));
        }

        [Fact]
        public async Task EnterMode_LeavesWaitModeAfterRetries()
        {
            // ККТ остается в режиме 3 (ожидание), пока не придет выход из режима
            bool stuck = true;
            ScriptedAtol waiting = new ScriptedAtol();
            waiting.Answer = (command, p) =>
            {
                if (command == 0x48)
                {
                    stuck = false;
                }
                return command == 0x45 && stuck ? new byte[] { 0x55, 0x03, 0 } : null;
            };
            waiting.Start();
            try
            {
                Atol atol = CreateAtol(waiting.Port);
                Task<bool> enter = Task.Run(() => atol.EnterMode(1));
                Assert.True(await Task.WhenAny(enter, Task.Delay(60000)) == enter, "EnterMode не вернулся");
                Assert.True(await enter, atol.Error);
            }
            finally
            {
                waiting.Stop();
            }
        }

        [Fact]
        public void FiscalProps_AnyStringTagAndFourByteInt()
        {
            ScriptedAtol props = new ScriptedAtol();
            props.Answer = (command, p) => command == 0xE9 ? new byte[] { 0x55, 0, 1, p[0], p[1], 0, 4, 0x00, 0x01, 0x02, 0x03 } : null;
            props.Start();
            try
            {
                Atol atol = CreateAtol(props.Port);
                Assert.True(atol.InitDevice());
                Assert.Equal(0x00010203, atol.ReadProp(1012, typeof(int)));
                // тег без известной длины пишется целиком
                atol.WriteProp(true, 1227, "Петров Петр");
                Assert.Equal(string.Empty, atol.Error);
            }
            finally
            {
                props.Stop();
            }
        }

        [Fact]
        public async Task V2Frame_RereadAfterNakAndErrorAfterFiveBadCrc()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Atol atol = AtolOn(listener, Atol.enProtocol.Version2);
            atol.PortOpen();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                byte[] data = { 0x55, 0x00, 0x12, 0x03 };
                byte crc = (byte)(0x55 ^ 0x00 ^ 0x12 ^ 0x03);
                // ККТ: ENQ, пакет с неверной суммой, после NAK - верный, EOT
                Task peer = Task.Run(() =>
                {
                    stream.WriteByte(0x05);
                    Assert.Equal(0x06, stream.ReadByte());
                    stream.Write(new byte[] { 0x02, 0x55, 0x00, 0x12, 0x03, (byte)(crc ^ 0xFF) }, 0, 6);
                    Assert.Equal(0x15, stream.ReadByte());
                    stream.Write(new byte[] { 0x02, 0x55, 0x00, 0x12, 0x03, crc, 0x04 }, 0, 7);
                    Assert.Equal(0x06, stream.ReadByte());
                });
                Assert.Equal(data, atol.v2GetFrame(2000));
                Assert.Equal(string.Empty, atol.Error);
                await peer;
                // пять пакетов с неверной суммой - ошибка
                peer = Task.Run(() =>
                {
                    stream.WriteByte(0x05);
                    stream.ReadByte();
                    for (int i = 0; i < 5; i++)
                    {
                        stream.Write(new byte[] { 0x02, 0x55, 0x00, 0x12, 0x03, (byte)(crc ^ 0xFF) }, 0, 6);
                        stream.ReadByte();
                    }
                    stream.WriteByte(0x04);
                });
                atol.v2GetFrame(2000);
                Assert.NotEqual(string.Empty, atol.Error);
                await peer;
            }
            atol.PortClose();
            listener.Stop();
        }

        [Fact]
        public async Task V3Command_NotExecutedStopsAfterRetries()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Atol atol = AtolOn(listener, Atol.enProtocol.Version3);
            // ККТ на каждое задание отвечает B1 (задание не исполнено), на очистку очереди - A5
            Thread peer = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        while (true)
                        {
                            while (stream.ReadByte() != 0xFE)
                            {
                            }
                            int length = stream.ReadByte() + (stream.ReadByte() << 7);
                            int id = stream.ReadByte();
                            byte[] frame = new byte[length + 1];
                            for (int i = 0; i <= length; i++)
                            {
                                int b = stream.ReadByte();
                                frame[i] = (byte)(b != 0xFD ? b : stream.ReadByte() == 0xEE ? 0xFE : 0xFD);
                            }
                            byte[] answer = frame[0] == 0xC4 ? new byte[] { 0xA5, 0 } : new byte[] { 0xB1, frame[2] };
                            int crc = atol.AtolCalcCRC(0xFF, (byte)id);
                            foreach (byte b in answer)
                            {
                                crc = atol.AtolCalcCRC(crc, b);
                            }
                            byte[] reply = crc == 0xFE || crc == 0xFD ? new byte[] { 0xFD, (byte)(crc == 0xFE ? 0xEE : 0xED) } : new byte[] { (byte)crc };
                            stream.Write(new byte[] { 0xFE, 2, 0, (byte)id, answer[0], answer[1] }, 0, 6);
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            peer.Start();
            Task<byte[]> run = Task.Run(() => atol.RunCommand(0x45, new MemoryStream()));
            Assert.True(await Task.WhenAny(run, Task.Delay(30000)) == run, "команда повторяется без конца");
            Assert.Equal("Команда не исполнилась на ККТ", atol.Error);
            listener.Stop();
        }

        [Fact]
        public void ErrorTexts_NameCodeAndDetails()
        {
            Atol atol = new Atol(null, 0);
            Assert.True(atol.CreateTextError(0x7A, "Команда"));
            Assert.StartsWith("Команда", atol.Error);
            Assert.Contains("122", atol.Error);
            Assert.Contains(StringTable.Get(-955231888), atol.Error);
            atol.CreateTextError(0x02, "Команда");
            Assert.Contains(StringTable.Get(-955236248), atol.Error);
            // ошибка в ответе ККТ (второй байт) - результат с ошибкой
            Unit.CommandResult result = new Unit.CommandResult();
            Assert.True(unit.IsCommandBad(result, unit.RunCommand(0x77, new MemoryStream()), false, false, "Команда"));
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Contains(StringTable.Get(-955231888), unit.Error);
        }
    }
}
