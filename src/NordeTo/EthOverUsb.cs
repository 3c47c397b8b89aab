/*
 * Starts, stops and queries a Windows service named "FTUsbSrv" from an "eou" folder beside the
 * running assembly, and keeps a list of device ports for it. Run and Stop work through
 * ServiceController and call installUtil to install or uninstall the service when needed, and both
 * refresh the shared Status string through GetStatus. CalcCom gathers distinct port numbers from
 * fiscal-register units into the shared devices array. SaveSetting writes that array as XML under
 * the common application data folder, and LoadSetting reads it back. GetXML and SetXML do the XML
 * conversion with a given root element name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.Drawing.Imaging;
using Spire.Barcode;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;
using System.Web;
using System.ServiceProcess;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;

namespace NordeTo
{
    public static class EthOverUsb
    {
        /// <summary>
        /// One port entry: id is its 1-based position in the list and port is the parsed port
        /// number.
        /// </summary>
        public class device
        {
            public int id;
            public int port;
        }

       /// <summary>
       /// Holds "Running", "Stopped" or "Disabled" once GetStatus has run, and is empty before
       /// that; Run and Stop branch on it.
       /// </summary>
       static string Status = string.Empty;
       static int PortCount = 0;
       static System.Text.StringBuilder Output = new System.Text.StringBuilder();
       static List<string> Ports = new List<string>();
       /// <summary>
       /// Stays null until CalcCom or LoadSetting fills it; SaveSetting serializes whatever it
       /// holds.
       /// </summary>
       static device[] devices = null;

        /// <summary>
        /// Returns at once; the background task starts the service, keeps it up for five seconds,
        /// then stops it.
        /// </summary>
        public static void RunStop()
        {
            Task TaskRunner = new Task(() =>
           {
               Run();
               System.Threading.Thread.Sleep(5000);
               Stop();
           });
            TaskRunner.Start();
        }

        public static void Run ()
        {
            // Stop also refreshes Status, so a service that cannot be queried shows as "Disabled"
            // and gets installed below.
            Stop();
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "eou");
            if(Status == "Disabled")
            {
                // Runs installUtil on the eou folder, then waits a second before trying to start
                // the service.
                Global.ExecuteWinCommand($"%windir%\\Microsoft.NET\\Framework\\v4.0.30319\\installUtil.exe \"{path}\"",true,path,false);
                System.Threading.Thread.Sleep(1000);
            }
            try
            {
                using ServiceController sc = new ServiceController("FTUsbSrv");
                sc.Start();
            }catch
            {
                // Starting failed, so ExecuteWinCommand is called with an empty command in the eou
                // folder.
                Global.ExecuteWinCommand(string.Empty, true, path, false);
            }
            
            GetStatus();
            
        }

        public static void Stop()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "eou");
            GetStatus();
            // Only a running service is stopped; otherwise only the status is refreshed.
            if (Status == "Running")
            {
                try
                {
                    using ServiceController sc = new ServiceController("FTUsbSrv");
                    sc.Stop();
                }
                catch
                {
                    // If stopping throws, the service is uninstalled with installutil /u.
                    Global.ExecuteWinCommand($"%windir%\\Microsoft.NET\\Framework\\v4.0.30319\\installutil.exe /u \"{path}\"", true, path, false);
                }
                System.Threading.Thread.Sleep(1000);
                GetStatus();
            }
            GetStatus();
            
        }

        /// <summary>
        /// Every state other than Running, including pending states, counts as "Stopped"; any
        /// exception while querying counts as "Disabled".
        /// </summary>
        public static void GetStatus()
        {
            try
            {
                using ServiceController sc = new ServiceController("FTUsbSrv");
                if(sc.Status == ServiceControllerStatus.Running)
                {
                 Status = "Running";
                }
                else
                {
                 Status = "Stopped";
                }


            }catch
            {
                Status = "Disabled";
            }
        }
        public static void CalcCom()
        {
            PortCount = 0;
            Output.Clear();
            Ports.Clear();
            foreach (KeyValuePair<int, Unit> unit in Global.UnitManager.Units)
            {
                // NamePort "port:/4444" passes and yields "4444"; a bare "port:/" fails the length
                // check, and a port already listed is skipped.
                if (unit.Value.SettDr.TypeDevice.Type == TypeDevice.enType.ФискальныйРегистратор && unit.Value.UnitParamets.ContainsKey("NamePort") && (dynamic)unit.Value.UnitParamets["NamePort"] != string.Empty
                    && ((dynamic)unit.Value.UnitParamets["NamePort"]).ToString().IndexOf("port:/") == 0
                    && ((dynamic)unit.Value.UnitParamets["NamePort"]).Length > 6
                    && Ports.Contains(((dynamic)unit.Value.UnitParamets["NamePort"]).Substring(6)) == false)
                {
                    Ports.Add(((dynamic)unit.Value.UnitParamets["NamePort"]).Substring(6));
                }

            }
            PortCount = Ports.Count;
            // Ports "4444" and "5555" become {id 1, port 4444} and {id 2, port 5555}.
            devices = new device[PortCount];
            int index = 0;
            foreach(string el  in Ports)
            {
                // The text after "port:/" must be an integer, or int.Parse throws.
                devices[index] = new device() {  id=index+1 , port =int.Parse(el)   };
                index++;
            }
            
        }

        public static void LoadSetting()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = Path.Combine(path, "EOU");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string conf = Path.Combine(path, "devices.conf");
            // With no file, devices keeps its current value.
            if (File.Exists(conf))
            {
                string setting = File.ReadAllText(conf);
                // Removes a byte order mark, which would otherwise stop the XML from being parsed.
                setting = setting.Replace("\uFEFF", "");
                try
                {
                    devices = (device[])SetXML(setting, typeof(device[]), "ArrayDevice");
                }
                catch
                {
                    // Unreadable XML leaves an empty array, not null.
                    devices = new device[0];
                }
            }
        }
        public static void SaveSetting()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = Path.Combine(path, "EOU");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string conf = Path.Combine(path, "devices.conf");
            string data = GetXML(devices, typeof(device[]), "ArrayDevice");
            System.IO.File.WriteAllText(conf, data);
        }

        public static string GetXML(object Data, Type TypeData, string RootAttribute)
        {

            XmlSerializer serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            System.IO.MemoryStream m = new System.IO.MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(m, Encoding.GetEncoding("utf-8"));
            serializer.Serialize(writer, Data);
            writer.Flush();
            byte[] bytestr = m.ToArray();
            string xmlizedString = System.Text.Encoding.UTF8.GetString(bytestr);
            writer.Close();

            // Removes the XML declaration, so the text begins at the root element, e.g.
            // <ArrayDevice>.
            return xmlizedString.Replace(@"<?xml version=""1.0"" encoding=""utf-16""?>", "").Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
        }

        public static object SetXML(string Data, Type TypeData, string RootAttribute)
        {
            XmlSerializer serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            System.IO.MemoryStream m = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(Data));
            // The root name must match the one GetXML used, or deserialization throws.
            return serializer.Deserialize(m);
        }

    }


}
