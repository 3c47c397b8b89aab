using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class CommandHost
{
    private sealed partial class SingletonHolder
    {
        public void StartServer()
        {
            NordeTo.Global.StartServer(false);
        }
    }

    private sealed partial class RunState
    {
        /// <summary>
        /// Пишет накопленные ответы, пока хост активен.
        /// </summary>
        public void Watch()
        {
            while (IsActive)
            {
                lock (Responses)
                {
                    foreach (object response in Responses)
                    {
                        WriteObject(response);
                    }
                    Responses.Clear();
                }
                Thread.Sleep(100);
            }
        }
    }

    private sealed partial class CommandState
    {
        /// <summary>
        /// GetServerData отвечает данными сервера, остальные команды выполняются на устройстве.
        /// </summary>
        public void Execute()
        {
            // дождаться запуска сервера
            NordeTo.Global.StartServer(false);
            JObject json = JObject.Parse(Command);
            if ((string)json[StringTable.Get(-955250745)] == StringTable.Get(-955250703))
            {
                HandleJson(Command);
                return;
            }
            NordeTo.Unit.CommandResult result = NordeTo.MenegerServer.Execute(json.ToObject<NordeTo.Unit.DataCommand>());
            lock (Responses)
            {
                WriteResult(result);
            }
        }
    }
}
