using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using KkmStandIn;
using NordeTo;
using Xunit;

namespace KkmServer.Tests
{
    /// <summary>Задания KktDriver против заглушки ККТ (--kkt), на каждый тест своя заглушка.</summary>
    public class KktDriverTests : IDisposable
    {
        readonly StandInDevice device = new KktDevice(0).Start();
        readonly Unit unit;

        public KktDriverTests()
        {
            unit = CreateUnit("30");
        }

        /// <summary>Драйвер на заглушке; protokol - пароль оператора (null - по умолчанию).</summary>
        Unit CreateUnit(string protokol)
        {
            Global.DeviceSettings settings = new Global.DeviceSettings { NumDevice = 3 };
            settings.TypeDevice.Protocol = "KktDriver";
            settings.Paramets["PasswordAdmin"] = "T";
            settings.Paramets["LogFile"] = "127.0.0.1";
            settings.Paramets["COM_PORTS"] = device.Port.ToString();
            if (protokol != null)
            {
                settings.Paramets["Protokol"] = protokol;
            }
            return Global.CreateUnit(settings);
        }

        public void Dispose()
        {
            device.Stop();
        }

        Unit.CommandResult Run(string command, Action<Unit.DataCommand> fill = null)
        {
            Unit.DataCommand data = new Unit.DataCommand { Command = command, CashierName = "Иванов И.И." };
            fill?.Invoke(data);
            Unit.CommandResult result = new Unit.CommandResult();
            unit.ExecuteCommand(data, result);
            return result;
        }

        Unit.CommandResult Ok(string command, Action<Unit.DataCommand> fill = null)
        {
            Unit.CommandResult result = Run(command, fill);
            Assert.True(result.Status == Unit.ExecuteStatus.Ok, command + ": " + result.Error);
            return result;
        }

        string Sent()
        {
            return string.Join("\n", unit.NetLogs);
        }

        [Fact]
        public void GetDataKKT_AnswersDeviceData()
        {
            Unit.DataKKT info = Ok("GetDataKKT").Info;
            Assert.Equal("ККТ-заглушка", unit.NameDevice);
            Assert.Equal("0012345678", info.NumberKkm);
            Assert.Equal("9999078900001234", info.Fn_Number);
            Assert.True(info.FN_IsFiscal);
            Assert.Equal(1, info.SessionState);
            Assert.Equal(0m, info.BalanceCash);
        }

        [Fact]
        public void GetDataKKT_BalanceCashIsTheRegisterAfterTheOperatorByte()
        {
            Ok("DepositingCash", d => d.Amount = 1234.56m);
            Assert.Equal(1234.56m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void GetDataKKT_FfdVersionIsTheOneTheDeviceReports()
        {
            Assert.Equal(4, Ok("GetDataKKT").Info.FfdVersion);
        }

        [Fact]
        public void OpenShift_OpensTheShift()
        {
            Ok("OpenShift");
            Assert.Equal(2, Ok("GetDataKKT").Info.SessionState);
        }

        [Fact]
        public void CloseShift_ClosesTheShift()
        {
            Ok("OpenShift");
            Ok("CloseShift");
            Assert.Equal(1, Ok("GetDataKKT").Info.SessionState);
        }

        [Fact]
        public void RegisterCheck_RegistersItemsTextAndBarcode()
        {
            Ok("OpenShift");
            Unit.CommandResult result = Ok("RegisterCheck", d =>
            {
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.RegisterString { Name = "Молоко", Quantity = 2, Price = 50, Amount = 100, Tax = 20 } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.RegisterString { Name = "Хлеб", Quantity = 1, Price = 50, Amount = 50 } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { PrintText = new Unit.DataCommand.PrintString { Text = "Спасибо за покупку" } });
                d.CheckStrings.Add(new Unit.DataCommand.CheckString { BarCode = new Unit.DataCommand.PrintBarcode { BarcodeType = "EAN13", Barcode = "4600000000008" } });
                d.Cash = 200;
            });
            Assert.Equal(65535, result.CheckNumber);
            Assert.Contains(">> 0A C2 ", Sent());
            // 150 в чеке, 50 сдачи
            Assert.Equal(150m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void DepositingCash_AddsToTheDrawer()
        {
            Ok("DepositingCash", d => d.Amount = 500);
            Assert.Equal(500m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void PaymentCash_TakesFromTheDrawer()
        {
            Ok("DepositingCash", d => d.Amount = 500);
            Ok("PaymentCash", d => d.Amount = 200);
            Assert.Equal(300m, Ok("GetDataKKT").Info.BalanceCash);
        }

        [Fact]
        public void XReport_SendsCommand40WithLengthAndPassword()
        {
            Ok("XReport");
            Assert.Contains(">> 05 40 1E 00 00 00", Sent());
        }

        [Fact]
        public void XReport_WithDefaultSettingsSendsProtokolPasswordNotTimeAfterError()
        {
            // по умолчанию Protokol = 11111111 (C7 8A A9 00), TimeAfterError = 0
            Unit byDefault = CreateUnit(null);
            Unit.CommandResult result = new Unit.CommandResult();
            byDefault.ExecuteCommand(new Unit.DataCommand { Command = "XReport" }, result);
            Assert.True(result.Status == Unit.ExecuteStatus.Ok, result.Error);
            Assert.Contains(">> 05 40 C7 8A A9 00", string.Join("\n", byDefault.NetLogs));
        }

        [Fact]
        public void OfdReport_SendsTwoByteCommandAA10()
        {
            Ok("OfdReport");
            Assert.Contains(">> 06 AA 10 1E 00 00 00", Sent());
        }

        [Fact]
        public void GetLineLength_IsPrintWidthOverCharWidth()
        {
            Assert.Equal(48, Ok("GetLineLength").LineLength);
        }

        [Fact]
        public void KkmRegOfd_RegistersAndAnswersUrl()
        {
            Unit.CommandResult result = Ok("KkmRegOfd", d =>
            {
                d.RegKkmOfd.Command = "RegOfdFn";
                d.RegKkmOfd.RegNumber = "0000000001012345";
                d.RegKkmOfd.InnOrganization = "7700000000";
                d.RegKkmOfd.UrlServerOfd = "ofd.example";
                d.RegKkmOfd.PortServerOfd = "7777";
                d.RegKkmOfd.TaxVariant = "0,2";
            });
            Assert.StartsWith("http://service.ofd1.ru/?TOKEN=2024-01-15", result.URL);
            Assert.EndsWith("1234567890", result.URL);
        }

        [Fact]
        public void OpenCashDrawer_IsNotSupported()
        {
            Unit.CommandResult result = Run("OpenCashDrawer");
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Equal("Функция не поддерживается", result.Error);
        }

        [Fact]
        public void CheckConnection_TrueAgainstDeviceFalseAgainstClosedPort()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string port = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            Assert.True(KktDriver.CheckConnection("127.0.0.1", device.Port.ToString(), string.Empty));
            Assert.False(KktDriver.CheckConnection("127.0.0.1", port, string.Empty));
        }

        [Fact]
        public void DeviceErrorCode_GivesErrorWithItsText()
        {
            Unit.CommandResult result = Run("PaymentCash", d => d.Amount = 100);
            Assert.Equal(Unit.ExecuteStatus.Error, result.Status);
            Assert.Contains("70", result.Error);

            KktDriver driver = new KktDriver(null, 0);
            driver.BuildErrorMessage(1, "Проверка:", new byte[] { 0x11, 1 });
            Assert.StartsWith("Проверка:", driver.Error);
            Assert.Contains("Неверный пароль", driver.Error);
        }

        [Fact]
        public void WriteDecimal_IsLittleEndianAndReadDecimalReadsItBack()
        {
            KktDriver driver = new KktDriver(null, 0);
            MemoryStream stream = new MemoryStream();
            driver.WriteDecimal(new BinaryWriter(stream), 0x0102030405L, 5);
            byte[] bytes = stream.ToArray();
            Assert.Equal(new byte[] { 5, 4, 3, 2, 1 }, bytes);
            Assert.Equal(0x0102030405L, driver.ReadDecimal(bytes, 0, 5));
        }
    }
}
