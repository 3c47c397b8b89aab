using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using KkmStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordeTo;
using Xunit;

namespace KkmServer.Tests
{
    /// <summary>
    /// Три заглушки ККТ и Settings.json рядом с KkmServer.exe, указывающий на них.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly int ServerPort;
        readonly StandInDevice[] devices = { new AtolDevice(0).Start(), new ServisPlusDevice(0).Start(), new KktDevice(0).Start() };

        public ServerFixture()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            ServerPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string path = Path.Combine(Folder, "Settings.json");
            JObject settings = JObject.Parse(File.ReadAllText(path));
            settings["ServerPort"] = ServerPort;
            settings["Devices"][0]["Paramets"]["TCPPort"] = devices[0].Port.ToString();
            settings["Devices"][1]["Paramets"]["PortIP"] = devices[1].Port.ToString();
            settings["Devices"][2]["Paramets"]["COM_PORTS"] = devices[2].Port.ToString();
            File.WriteAllText(path, settings.ToString());
        }

        public Process Start(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public void Dispose()
        {
            foreach (StandInDevice device in devices)
            {
                device.Stop();
            }
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fixture;

        public ServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        static JObject Exchange(Process host, string json)
        {
            Send(host, json);
            return Receive(host);
        }

        /// <summary>
        /// Пишет сообщения одной записью в stdin хоста, не закрывая его.
        /// </summary>
        static void Send(Process host, params string[] jsons)
        {
            MemoryStream frames = new MemoryStream();
            foreach (string json in jsons)
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                frames.Write(BitConverter.GetBytes(data.Length), 0, 4);
                frames.Write(data, 0, data.Length);
            }
            Stream input = host.StandardInput.BaseStream;
            input.Write(frames.ToArray(), 0, (int)frames.Length);
            input.Flush();
        }

        static JObject Receive(Process host)
        {
            BinaryReader output = new BinaryReader(host.StandardOutput.BaseStream);
            return JObject.Parse(Encoding.UTF8.GetString(output.ReadBytes(output.ReadInt32())));
        }

        [Fact]
        public void NativeMessagingAnswersServerDataAndRunsCommands()
        {
            Process host = fixture.Start("mono", "KkmServer.exe chrome-extension://test/");
            JObject data = Exchange(host, "{\"Command\":\"GetServerData\",\"IdCommand\":\"1\"}");
            Assert.Equal("http://localhost:" + fixture.ServerPort + "/", (string)data["UriProgram"]);
            Assert.Equal("Admin", (string)data["LoginAdmin"]);
            Assert.Equal(Global.Verson, (string)data["Verson"]);
            Assert.Equal("1", (string)data["IdCommand"]);
            Assert.Equal(new[] { "Atol", "ServisPlus", "KktDriver" }, data["Units"].Select(u => (string)u["UnitName"]));
            JObject rezult = Exchange(host, "{\"Command\":\"GetLineLength\",\"NumDevice\":2,\"IdCommand\":\"2\"}");
            Assert.Equal("2", (string)rezult["IdCommand"]);
            Assert.Equal((int)Unit.ExecuteStatus.Ok, (int)rezult["Status"]);
            Assert.Equal(40, (int)rezult["LineLength"]);
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(20000));
        }

        [Fact]
        public async Task NativeMessagingAnswersEachOfMessagesSentTogether()
        {
            Process host = fixture.Start("mono", "KkmServer.exe chrome-extension://test/");
            try
            {
                Send(host, "{\"Command\":\"GetLineLength\",\"NumDevice\":2,\"IdCommand\":\"1\"}",
                    "{\"Command\":\"GetLineLength\",\"NumDevice\":3,\"IdCommand\":\"2\"}");
                Task<JObject[]> answers = Task.Run(() => new[] { Receive(host), Receive(host) });
                Assert.True(await Task.WhenAny(answers, Task.Delay(20000)) == answers);
                Assert.Equal(new[] { "1", "2" }, (await answers).Select(a => (string)a["IdCommand"]).OrderBy(id => id));
                Assert.All(await answers, a => Assert.Equal((int)Unit.ExecuteStatus.Ok, (int)a["Status"]));
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(20000));
            }
            finally
            {
                if (!host.HasExited)
                {
                    host.Kill();
                }
            }
        }

        [Fact]
        public void ServiceServesHttpAndEndsOnSigterm()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            Process service = fixture.Start("mono-service", "--no-daemon -l:" + lockFile + " KkmServer.exe");
            try
            {
                string uri = "http://localhost:" + fixture.ServerPort + "/Execute";
                Unit.CommandResult rezult = null;
                for (int i = 0; rezult == null; i++)
                {
                    try
                    {
                        rezult = Post(uri, "{\"Command\":\"GetLineLength\",\"NumDevice\":2,\"IdCommand\":\"5\"}");
                    }
                    catch (WebException) when (i < 100)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
                Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
                Assert.Equal(40, rezult.LineLength);
                Assert.Equal("5", rezult.IdCommand);
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }
            finally
            {
                if (!service.HasExited)
                {
                    service.Kill();
                }
                File.Delete(lockFile);
            }
        }

        static Unit.CommandResult Post(string uri, string json)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return JsonConvert.DeserializeObject<Unit.CommandResult>(client.UploadString(uri, json));
            }
        }

        [Fact]
        public void ServerStartsOnceSettingsAreReadable()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Global).Assembly.Location), "Settings.json");
            string text = File.ReadAllText(Path.Combine(fixture.Folder, "Settings.json"));
            File.WriteAllText(path, "{");
            try
            {
                Assert.ThrowsAny<JsonException>(() => Global.StartServer(false));
            }
            finally
            {
                File.WriteAllText(path, text);
            }
            Global.StartServer(false);
            try
            {
                Unit.CommandResult rezult = Post("http://localhost:" + fixture.ServerPort + "/Execute", "{\"Command\":\"GetLineLength\",\"NumDevice\":2,\"IdCommand\":\"6\"}");
                Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
                Assert.Equal(40, rezult.LineLength);
            }
            finally
            {
                Global.StopServer(false);
            }
        }

        [Fact]
        public void ExecutePicksUnitAndReportsErrors()
        {
            Global.UnitManager.Units.Clear();
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(fixture.Folder, "Settings.json")));
            Global.UnitManager.Units[2] = Global.CreateUnit(settings["Devices"][1].ToObject<Global.DeviceSettings>());

            Unit.CommandResult first = MenegerServer.Execute(new Unit.DataCommand { Command = "GetLineLength", NumDevice = 0, IdCommand = "a" });
            Assert.Equal(Unit.ExecuteStatus.Ok, first.Status);
            Assert.Equal("a", first.IdCommand);

            Unit.CommandResult noDevice = MenegerServer.Execute(new Unit.DataCommand { Command = "GetLineLength", NumDevice = 7 });
            Assert.Equal(Unit.ExecuteStatus.Error, noDevice.Status);
            Assert.Contains("7", noDevice.Error);

            Unit.CommandResult noCommand = MenegerServer.Execute(new Unit.DataCommand { Command = "Unknown", NumDevice = 2 });
            Assert.Equal(Unit.ExecuteStatus.Error, noCommand.Status);
            Assert.Contains("Unknown", noCommand.Error);

            Unit.CommandResult notSuported = MenegerServer.Execute(new Unit.DataCommand { Command = "OfdReport", NumDevice = 2 });
            Assert.Equal(Unit.ExecuteStatus.Error, notSuported.Status);
            Assert.Equal(Global.NameErrorType.notSuport, notSuported.Error);
            Global.UnitManager.Units.Clear();
        }

        [Fact]
        public void EthOverUsbWritesPortOfNamePort()
        {
            Global.UnitManager.Units.Clear();
            Unit atol = new Atol(new Global.DeviceSettings(), 1);
            atol.UnitParamets["NamePort"] = "port:/5555";
            Global.UnitManager.Units[1] = atol;
            EthOverUsb.CalcCom();
            EthOverUsb.SaveSetting();
            Global.UnitManager.Units.Clear();
            string conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EOU", "devices.conf");
            Assert.Contains("<port>5555</port>", File.ReadAllText(conf));
        }

        [Fact]
        public void DoubleValueConvertsBoxedNumberOfObjectValue()
        {
            ObjectValue boxed = new ObjectValue();
            boxed.SetValue(7);
            Assert.Equal(7.0, ((DoubleValue)new DoubleValue().AssignFrom(boxed)).GetValue());
        }

        [Fact]
        public void BooleanValueConvertsPointerValues()
        {
            IntPtrValue pointer = new IntPtrValue();
            pointer.SetIntPtr(new IntPtr(1));
            UIntPtrValue unsigned = new UIntPtrValue();
            unsigned.AssignObject(UIntPtr.Zero);
            Assert.True(((BooleanValue)new BooleanValue().AssignFrom(pointer)).GetBool());
            Assert.False(((BooleanValue)new BooleanValue().AssignFrom(unsigned)).GetBool());
        }

        [Fact]
        public void ParametersLoadFromEachDriversForm()
        {
            Global.DeviceSettings settings = new Global.DeviceSettings();
            Unit atol = new Atol(settings, 1);
            Unit servisPlus = new ServisPlus(settings, 2);
            Unit kkt = new KktDriver(settings, 3);
            atol.LoadParamets();
            servisPlus.LoadParamets();
            kkt.LoadParamets();
            Assert.Equal("5555", (string)atol.UnitParamets["TCPPort"]);
            Assert.Equal("57600", (string)servisPlus.UnitParamets["ComSpeed"]);
            Assert.Equal("30000000", (string)kkt.UnitParamets["PasswordAdmin"]);
            Assert.Equal("30303030", (string)kkt.UnitParamets["CodeProtokolOFD"]);
        }
    }
}
