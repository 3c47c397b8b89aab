using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using KkmStandIn;
using NordeTo;
using Xunit;

namespace KkmServer.Tests
{
    public class ServisPlusTests : IDisposable
    {
        readonly StandInDevice device = new ServisPlusDevice(0).Start();
        readonly ServisPlus unit;

        public ServisPlusTests()
        {
            Global.DeviceSettings settings = new Global.DeviceSettings { NumDevice = 1 };
            settings.TypeDevice.Protocol = "ServisPlus";
            settings.Paramets["TypeConnect"] = "T";
            settings.Paramets["IP"] = "127.0.0.1";
            settings.Paramets["PortIP"] = device.Port.ToString();
            unit = (ServisPlus)Global.CreateUnit(settings);
        }

        public void Dispose()
        {
            device.Stop();
        }

        Unit.CommandResult Run(Unit.DataCommand data)
        {
            Unit.CommandResult result = new Unit.CommandResult();
            unit.ExecuteCommand(data, result);
            return result;
        }

        static Unit.DataCommand.CheckString Item(string name, decimal price, int tax)
        {
            return new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.RegisterString { Name = name, Quantity = 1, Price = price, Amount = price, Tax = tax } };
        }

        static Unit.DataCommand.CheckString Barcode(string type, string code)
        {
            return new Unit.DataCommand.CheckString { BarCode = new Unit.DataCommand.PrintBarcode { BarcodeType = type, Barcode = code } };
        }

        [Fact]
        public void InitDeviceReadsInnSerialNumberAndTaxTable()
        {
            Assert.True(unit.IsInit, unit.Error);
            Assert.Equal("7701234567", unit.Kkm.INN);
            Assert.Equal("00000000000123", unit.Kkm.NumberKkm);
            Assert.Equal(new[] { -1, 0, 10, 20 }, unit.Nalogs.Keys);      //второй 0 - без НДС
            Assert.Equal(0, unit.Nalogs[20]);
        }

        [Fact]
        public void RegisterCheckReturnsDocumentNumber()
        {
            Unit.DataCommand data = new Unit.DataCommand { Command = "RegisterCheck", Cash = 100, ElectronicPayment = 50.5m };
            data.CheckStrings.Add(Item("Молоко", 100, 20));
            data.CheckStrings.Add(new Unit.DataCommand.CheckString { PrintText = new Unit.DataCommand.PrintString { Text = "Спасибо" } });
            data.CheckStrings.Add(Item("Хлеб", 50.5m, 110));
            data.CheckStrings.Add(Barcode("QR", "https://example.org/check"));
            Unit.CommandResult result = Run(data);
            Assert.True(result.Status == Unit.ExecuteStatus.Ok, result.Error);
            Assert.Equal(1, result.CheckNumber);
        }

        [Fact]
        public void RegisterCheckPastTimeoutIsErrorAndTheNextCheckHasThePort()
        {
            Unit.DataCommand data = new Unit.DataCommand { Command = "RegisterCheck", Cash = 100, Timeout = 1 };
            for (int i = 0; i < 300; i++)
            {
                data.CheckStrings.Add(new Unit.DataCommand.CheckString { PrintText = new Unit.DataCommand.PrintString { Text = "Строка " + i } });
            }
            data.CheckStrings.Add(Item("Молоко", 100, 20));
            Unit.CommandResult result = Run(data);
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Equal("Чек не зарегистрирован за 1 мс", result.Error);

            Unit.DataCommand next = new Unit.DataCommand { Command = "RegisterCheck", Cash = 100 };
            next.CheckStrings.Add(Item("Молоко", 100, 20));
            result = Run(next);
            Assert.True(result.Status == Unit.ExecuteStatus.Ok, result.Error);
            Assert.Equal(1, result.CheckNumber);                        //прерванный чек не закрыт
        }

        [Fact]
        public void RegisterCheckWithShortEan13GivesDriverError()
        {
            Unit.DataCommand data = new Unit.DataCommand { Command = "RegisterCheck", Cash = 10 };
            data.CheckStrings.Add(Item("Сок", 10, -1));
            data.CheckStrings.Add(Barcode("EAN13", "460123456789"));
            Unit.CommandResult result = Run(data);
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Equal("Для типа CODE EAN13 длина штрихкода должна быть 13", result.Error);
        }

        [Theory]
        [InlineData("OpenShift")]
        [InlineData("DepositingCash")]
        [InlineData("PaymentCash")]
        [InlineData("XReport")]
        [InlineData("CloseShift")]
        [InlineData("OpenCashDrawer")]
        public void CommandAnswersOk(string command)
        {
            Unit.CommandResult result = Run(new Unit.DataCommand { Command = command, Amount = 250.75m });
            Assert.True(result.Status == Unit.ExecuteStatus.Ok, result.Error);
            Assert.Equal("", result.Error);
        }

        [Fact]
        public void GetLineLengthIs40()
        {
            Unit.CommandResult result = Run(new Unit.DataCommand { Command = "GetLineLength" });
            Assert.Equal(Unit.ExecuteStatus.Ok, result.Status);
            Assert.Equal(40, result.LineLength);
        }

        [Theory]
        [InlineData("OfdReport")]
        [InlineData("KkmRegOfd")]
        [InlineData("GetDataKKT")]
        public void CommandIsNotSupported(string command)
        {
            Unit.CommandResult result = Run(new Unit.DataCommand { Command = command });
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Equal(Global.NameErrorType.notSuport, result.Error);
        }

        [Fact]
        public void TestCommunicationAnswersPing()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect("127.0.0.1", device.Port);
                Assert.True(ServisPlus.TestCommunication(socket));
            }
        }

        /// <summary>Драйвер без порта: пишет в Sent, читает из Answer.</summary>
        class Wire : ServisPlus
        {
            public readonly MemoryStream Sent = new MemoryStream();
            public readonly Queue<byte> Answer = new Queue<byte>();

            public Wire(string answer) : base(new Global.DeviceSettings(), 1)
            {
                UnitParamets["VersionProtokol"] = "PONE";
                WriteParametsToUnits();
                foreach (byte b in Encoding.ASCII.GetBytes(answer)) Answer.Enqueue(b);
            }

            public override bool PortOpen() { return false; }
            public override bool PortClose() { return true; }
            public override void WriteBytes(byte[] buffer, int offset, int count) { Sent.Write(buffer, offset, count); }
            public override byte ReadByteWithTimeout(bool noWait) { return Answer.Dequeue(); }
        }

        [Fact]
        public void FrameBccIsXorAfterStxInHex()
        {
            Wire wire = new Wire("\x02 A000\x03" + "53");                 //верная BCC - 52
            wire.SendFrame(0xA0, new MemoryStream());
            Assert.Equal("\x02PONE A0\x03" + "46", Encoding.ASCII.GetString(wire.Sent.ToArray()));  //PING из TestCommunication
            wire.GetFrame(500);
            Assert.Equal("Ошибка.Фрейм некорректен", wire.Error);
        }

        [Fact]
        public void RunCommandSplitsAnswerIntoFields()
        {
            Wire wire = new Wire("\x02 A000ab\x1c\x1c" + "cd\x1c\x03" + "4A");
            Assert.Equal(new[] { " ", "A0", "00", "ab", "cd" }, wire.RunCommand(0xA0, new string[0]));   //пустые поля пропускаются
            Assert.Equal("", wire.Error);
        }

        [Fact]
        public void StatusOtherThan00IsErrorWithText()
        {
            Wire wire = new Wire("");
            Assert.False(wire.IsCommandBad(null, new[] { " ", "22", "00" }, false, false, "Ошибка закрытия чека"));
            Assert.True(wire.IsCommandBad(null, new[] { " ", "22", "05" }, false, false, "Ошибка закрытия чека"));
            Assert.Equal("Ошибка закрытия чека Байт статуса ошибки - 05. неизвестная ошибка.", wire.Error);
            wire.CreateTextError("5", "X");
            Assert.Equal("X Байт статуса ошибки - 5. Смена уже открыта.", wire.Error);
        }
    }
}
