using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// Настройки и запуск сервера
    /// </summary>
    public static class Global
    {
        public const string Verson = "2.0.23.33";
        public const string Description = "Сервер ККМ";
        public const string NameService = "KkmServer";
        public static SettingsServer Settings = new SettingsServer();
        public static UnitManager UnitManager = new UnitManager();
        public static string UriProgram = string.Empty;
        static HttpListener Listener;
        static bool IsStarted;

        /// <summary>
        /// Запуск сервера: устройства из Settings.json и HTTP на UriProgram
        /// </summary>
        public static void StartServer(bool IsService)
        {
            lock (UnitManager)
            {
                if (IsStarted)
                {
                    return;
                }
                string Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Settings = JsonConvert.DeserializeObject<SettingsServer>(File.ReadAllText(Path.Combine(Folder, "Settings.json")));
                UriProgram = "http://localhost:" + Settings.ServerPort + "/";
                foreach (DeviceSettings SettDr in Settings.Devices)
                {
                    Unit Unit = CreateUnit(SettDr);
                    if (Unit != null)
                    {
                        UnitManager.Units[SettDr.NumDevice] = Unit;
                    }
                }
                IsStarted = true;
                try
                {
                    Listener = new HttpListener();
                    Listener.Prefixes.Add(UriProgram);
                    Listener.Start();
                    new Thread(Listen) { IsBackground = true }.Start();
                }
                catch (Exception ex)
                {
                    WriteError("HTTP " + UriProgram + ": " + GetErrorMessagee(ex));
                }
                if (IsService)
                {
                    EthOverUsb.CalcCom();
                    EthOverUsb.SaveSetting();
                    EthOverUsb.RunStop();
                }
            }
        }

        /// <summary>
        /// Создает устройство по протоколу, загружает параметры и инициализирует его
        /// </summary>
        public static Unit CreateUnit(DeviceSettings SettDr)
        {
            Unit Unit;
            switch (SettDr.TypeDevice.Protocol)
            {
                case "Atol":
                    Unit = new Atol(SettDr, SettDr.NumDevice);
                    break;
                case "ServisPlus":
                    Unit = new ServisPlus(SettDr, SettDr.NumDevice);
                    break;
                case "KktDriver":
                    Unit = new KktDriver(SettDr, SettDr.NumDevice);
                    break;
                default:
                    WriteError("Неизвестный протокол устройства: " + SettDr.TypeDevice.Protocol);
                    return null;
            }
            Unit.LoadParamets();
            foreach (KeyValuePair<string, string> Par in SettDr.Paramets)
            {
                Unit.UnitParamets[Par.Key] = Par.Value;
            }
            Unit.WriteParametsToUnits();
            try
            {
                Unit.InitDevice();
            }
            catch (Exception ex)
            {
                Unit.Error = GetErrorMessagee(ex);
            }
            return Unit;
        }

        /// <summary>
        /// Остановка сервера: HTTP и порты устройств
        /// </summary>
        public static void StopServer(bool IsService)
        {
            lock (UnitManager)
            {
                if (!IsStarted)
                {
                    return;
                }
                IsStarted = false;
                try
                {
                    Listener.Close();
                }
                catch (Exception)
                {
                }
                foreach (Unit Unit in UnitManager.Units.Values)
                {
                    lock (Unit)
                    {
                        (Unit as SerialSocketPort)?.PortClose();
                    }
                }
                UnitManager.Units.Clear();
            }
        }

        static void Listen()
        {
            HttpListener Server = Listener;
            while (Server.IsListening)
            {
                HttpListenerContext Context;
                try
                {
                    Context = Server.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Answer(Context)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// POST &lt;UriProgram&gt;Execute: JSON команды → JSON результата
        /// </summary>
        static void Answer(HttpListenerContext Context)
        {
            try
            {
                if (Context.Request.HttpMethod == "POST" && Context.Request.Url.AbsolutePath == "/Execute")
                {
                    string Text;
                    using (StreamReader Reader = new StreamReader(Context.Request.InputStream, Encoding.UTF8))
                    {
                        Text = Reader.ReadToEnd();
                    }
                    Unit.CommandResult Rezult = MenegerServer.Execute(JsonConvert.DeserializeObject<Unit.DataCommand>(Text));
                    byte[] Data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Rezult));
                    Context.Response.ContentType = "application/json; charset=utf-8";
                    Context.Response.OutputStream.Write(Data, 0, Data.Length);
                }
                else
                {
                    Context.Response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                WriteError(GetErrorMessagee(ex));
                Context.Response.StatusCode = 400;
            }
            Context.Response.Close();
        }

        public static string GetErrorMessagee(Exception ex)
        {
            return ex.InnerException == null ? ex.Message : ex.Message + " " + GetErrorMessagee(ex.InnerException);
        }

        public static int IntParse(string Value)
        {
            int Rez;
            int.TryParse(Value, out Rez);
            return Rez;
        }

        public static void WriteError(string Text)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + " " + Text);
        }

        /// <summary>
        /// Запуск внешней программы
        /// </summary>
        public static void ExecuteWinCommand(string Arguments, bool WaitForExit, string FileName, bool ShowWindow)
        {
            try
            {
                ProcessStartInfo Info = new ProcessStartInfo(FileName, Arguments);
                Info.UseShellExecute = false;
                Info.CreateNoWindow = !ShowWindow;
                using Process Proc = Process.Start(Info);
                if (WaitForExit)
                {
                    Proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                WriteError(FileName + " " + Arguments + ": " + GetErrorMessagee(ex));
            }
        }

        public static class NameErrorType
        {
            public const string notSuport = "Функция не поддерживается";
        }

        /// <summary>
        /// Settings.json
        /// </summary>
        public class SettingsServer
        {
            public string LoginAdmin = string.Empty;
            public string PassAdmin = string.Empty;
            public bool SetNotActiveOnError;
            public int ServerPort = 5893;
            public List<DeviceSettings> Devices = new List<DeviceSettings>();
        }

        public class DeviceSettings
        {
            public int NumDevice;
            public TypeDevice TypeDevice = new TypeDevice();
            public Dictionary<string, string> Paramets = new Dictionary<string, string>();
        }
    }

    public class TypeDevice
    {
        public enType Type;
        /// <summary>
        /// Драйвер: Atol, ServisPlus, KktDriver
        /// </summary>
        public string Protocol = string.Empty;

        public enum enType
        {
            ФискальныйРегистратор = 0
        }
    }
}
