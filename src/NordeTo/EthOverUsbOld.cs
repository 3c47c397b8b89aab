/*
 * Manages a Windows service named "EthUsb" through EthUsb.exe, which sits beside the running
 * assembly, based on the COM ports of configured fiscal-register units. RunStop has CalcCom
 * collect the distinct port suffixes, then calls Run if any exist or Stop otherwise. State passes
 * through static fields: GetStatus sets mStatus, and CalcCom fills Units and message, which Run
 * writes to ListCom.txt.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Reflection;

namespace NordeTo
{
    public static class EthOverUsbOld
    {
        /// <summary>
        /// Holds "Run", "Stop" or "StandBy"; "StandBy" means reading the service status threw, for
        /// example because the service is not installed.
        /// </summary>
        private static string mStatus = string.Empty;
        private static int mCountCom = 0;
        private static System.Text.StringBuilder message = new System.Text.StringBuilder();
        private static List<string> Units = new List<string>();

        static public void RunStop()
        {
            CalcCom();

            if (mCountCom > 0)
                Run();
            else
                Stop();
        }

        static public void Run()
        {
            // Stopping and uninstalling first means that a service that was removed leaves mStatus
            // at "StandBy", which selects the install branch below.
            Stop();

            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.WriteAllText(Path.Combine(path, "ListCom.txt"), message.ToString());

            string pathExe = Path.Combine(path, "EthUsb.exe");

            if (mStatus == "StandBy")
                Global.ExecuteWinCommand("-install -run", true, pathExe, false);
            // This runs without arguments in every case, after the optional install.
            Global.ExecuteWinCommand("", true, pathExe, false);

            GetStatus();
        }

        static public void Stop()
        {
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pathExe = Path.Combine(path, "EthUsb.exe");
            GetStatus();
            if (mStatus == "Run")
            {
                Global.ExecuteWinCommand("-stop", true, pathExe, false);
                // The status is re-read so the uninstall below runs only if the stop actually
                // succeeded.
                GetStatus();
            }
            if (mStatus == "Stop")
                Global.ExecuteWinCommand("-uninstall", true, pathExe, false);
            GetStatus();
        }

        static public void GetStatus()
        {
            try
            {
                using ServiceController serviceController = new ServiceController("EthUsb");
                // Any state other than Running, such as StartPending or Paused, counts as "Stop".
                if (serviceController.Status == ServiceControllerStatus.Running)
                    mStatus = "Run";
                else
                    mStatus = "Stop";
            }
            catch
            {
                mStatus = "StandBy";
            }
        }

        static public void CalcCom()
        {
            mCountCom = 0;
            message.Clear();
            Units.Clear();
            foreach (KeyValuePair<int, Unit> un in Global.UnitManager.Units)
            {
                // For example, "com3" is upper-cased to "COM3", starts at index 0 and is longer
                // than 3 characters, so "3" is stored; a bare "COM" is rejected.
                if (un.Value.SettDr.TypeDevice.Type == TypeDevice.enType.ФискальныйРегистратор
                    && un.Value.UnitParamets.ContainsKey("ИдентификацияComPorts") && un.Value.UnitParamets["ИдентификацияComPorts"] != string.Empty
                    && un.Value.UnitParamets["ИдентификацияComPorts"].ToUpper().IndexOf("COM") == 0
                    && un.Value.UnitParamets["ИдентификацияComPorts"].Length > 3)
                    if(!Units.Contains(un.Value.UnitParamets["ИдентификацияComPorts"].Substring(3)))
                        Units.Add(un.Value.UnitParamets["ИдентификацияComPorts"].Substring(3));
            }

            mCountCom = Units.Count;

            // With no ports, message stays empty.
            if (mCountCom != 0)
            {
                message.AppendLine("КОМ порты ККМ, используемые в \"ForEvoJet\" :");
                foreach (string S in Units)
                {
                    message.AppendLine("    - " + S);
                }
            }
        }
    }
}
