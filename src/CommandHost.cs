using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Обмен сообщениями с расширением браузера через стандартные потоки ввода-вывода.
/// </summary>
internal sealed partial class CommandHost
{

    #region Fields

    private static StreamWriter writer;
    public static List<object> Responses;
    private static HostMode mode = HostMode.None;
    private static string sessionId = Guid.NewGuid().ToString();
    private static string lastMessage = string.Empty;
    private static int activeCount = 0;

    #endregion

    #region Constructors

    public CommandHost()
    {

    }

    #endregion

    #region Methods

    public static void Main(string[] args)
    {
        RunState state = new RunState();
        Responses = new List<object>();
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string message;
        string manifest;
        if (args.Length == 0)
        {
            manifest = Path.Combine(folder, StringTable.Get(-955251414));
            try
            {
                Registry.SetValue(StringTable.Get(-955251502), string.Empty, manifest);
            }
            catch
            {
            }
            manifest = Path.Combine(folder, StringTable.Get(-955251579));
            try
            {
                Registry.SetValue(StringTable.Get(-955251550), string.Empty, manifest);
            }
            catch
            {
            }
            ServiceBase.Run(new ServiceHost());
        }
        if (args.Length != 0 && args[0].IndexOf(StringTable.Get(-955251693)) != -1)
        {
            mode = HostMode.NativeMessaging;
        }
        if (args.Length != 0 && args[0].IndexOf(StringTable.Get(-955251579)) != -1)
        {
            mode = HostMode.NativeMessaging;
        }
        if (args.Length != 0 && args[0].ToLower() == StringTable.Get(-955251654))
        {
            mode = HostMode.NativeMessaging;
        }
        if (mode != HostMode.None)
        {
            if (activeCount == 0)
            {
                new Task(SingletonHolder.Handler ?? (SingletonHolder.Handler = new Action(SingletonHolder.Instance.StartServer))).Start();
            }
            activeCount++;
        }
        state.IsActive = true;
        if (mode != HostMode.None)
        {
            new Task(new Action(state.Watch)).Start();
        }
        message = null;
        string reply;
        do
        {
            if (mode == HostMode.NativeMessaging)
            {
                message = ReadMessage();
            }
            if (message == null)
            {
                break;
            }
            reply = Dispatch(message);
        } while (reply != StringTable.Get(-955251664) && reply != string.Empty);
        state.IsActive = false;
        if (mode != HostMode.None)
        {
            activeCount--;
            if (activeCount == 0)
            {
                NordeTo.Global.StopServer(true);
            }
        }
    }

    public static string Dispatch(string command)
    {
        CommandState state = new CommandState();
        state.Command = command;
        string text = state.Command;
        if (text == StringTable.Get(-955251665))
        {
            return StringTable.Get(-955250726);
        }
        if (text == StringTable.Get(-955251664))
        {
            return StringTable.Get(-955251664);
        }
        if (text == string.Empty)
        {
            return StringTable.Get(-955251664);
        }
        new Task(new Action(state.Execute)).Start();
        return StringTable.Get(-955250731);
    }

    public static void HandleJson(string text)
    {
        JContainer json = (JContainer)JsonConvert.DeserializeObject(text);
        if ((string)json[StringTable.Get(-955250745)] == StringTable.Get(-955250703))
        {
            lock (Responses)
            {
                Responses.Add(new
                {
                    Command = StringTable.Get(-955250703),
                    NordeTo.Global.UriProgram,
                    NordeTo.Global.Settings.LoginAdmin,
                    NordeTo.Global.Settings.PassAdmin,
                    NordeTo.Global.Verson,
                    IdCommand = json[StringTable.Get(-955250792)],
                    Units = NordeTo.MenegerServer.List(new NordeTo.UnitManager.ExecuteData(), new NordeTo.Unit.DataCommand(), string.Empty)
                });
            }
        }
    }

    public static string ReadMessage()
    {
        Stream input = Console.OpenStandardInput();
        BinaryReader reader = new BinaryReader(input);
        byte[] lengthBytes = new byte[4];
        reader.ReadBytes(4).CopyTo(lengthBytes, 0);
        byte[] buffer = reader.ReadBytes(BitConverter.ToInt32(lengthBytes, 0));
        return Encoding.UTF8.GetString(buffer);
    }

    public static void WriteBytes(byte[] data)
    {
        Stream output = Console.OpenStandardOutput();
        output.WriteByte((byte)(data.Length & 255));
        output.WriteByte((byte)((data.Length >> 8) & 255));
        output.WriteByte((byte)((data.Length >> 16) & 255));
        output.WriteByte((byte)((data.Length >> 24) & 255));
        output.Write(data, 0, data.Length);
        output.Flush();
    }

    public static void WriteResult(NordeTo.Unit.CommandResult result)
    {
        string json = JsonConvert.SerializeObject(result);
        WriteBytes(Encoding.UTF8.GetBytes(json));
    }

    public static void WriteObject(object value)
    {
        string json = JsonConvert.SerializeObject(value);
        WriteBytes(Encoding.UTF8.GetBytes(json));
    }

    #endregion

    #region Nested types

    private enum HostMode
    {
        None,
        NativeMessaging
    }

    [Serializable]
    private sealed partial class SingletonHolder
    {
        public static Action Handler;
        public static readonly SingletonHolder Instance = new SingletonHolder();

        public SingletonHolder()
        {
        }
    }

    private sealed partial class RunState
    {
        public bool IsActive;

        public RunState()
        {
        }
    }

    private sealed partial class CommandState
    {
        public string Command;

        public CommandState()
        {
        }
    }

    #endregion
}
