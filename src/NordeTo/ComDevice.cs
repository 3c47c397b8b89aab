using System;
using System.Text;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Security;
using System.Drawing.Printing;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace NordeTo
{
#pragma warning disable IDE1006
    public static class ComDevice
    {
        public const bool test = false;
        public static string Logs = "";

        static int IdCom = 0;
        public static int CountComDevice { get { return IdCom; } }

        public static int NewComDevice()
        {
            return (int)ResourceProvider.CreateSession().wo(ResourceProvider.OpenResource(), "TOKZ32)I6M", (object[])null);
        }

        private static string Request()
        {
            return (string)ResourceProvider.CreateSession().wo(ResourceProvider.OpenResource(), "$&12j2)I6M", (object[])null);
        }


        public static DateTime DataLicense = new DateTime();
        public static string CheckKey = "";

        public static void GetTest(String EmailTest = "")
        {
            object[] args = new object[] { EmailTest };
            ResourceProvider.CreateSession().bye(ResourceProvider.OpenResource(), "", args);
        }

        public static string GetComSettings(bool Verifi = true, int CountLic = 0, string KeySubLicensing = "")
        {
            object[] args = new object[] { Verifi, CountLic, KeySubLicensing };
            return (string)ResourceProvider.CreateSession().wo(ResourceProvider.OpenResource(), "", args);
        }

        private static int Request(int id, string spisok)
        {
            object[] args = new object[] { id, spisok };
            return (int)ResourceProvider.CreateSession().wo(ResourceProvider.OpenResource(), "", args);
        }

        private static void Request(int id)
        {
            object[] args = new object[] { id };
            ResourceProvider.CreateSession().bye(ResourceProvider.OpenResource(), "", args);
        }


        public static bool PostCheck(object Data, Unit Unit)
        {
            object[] args = new object[] { Data, Unit };
            return (bool)ResourceProvider.CreateSession().wo(ResourceProvider.OpenResource(), "", args);
        }

        public static void CheckData(object Data)
        {
            object[] args = new object[] { Data };
            ResourceProvider.CreateSession().bye(ResourceProvider.OpenResource(), "", args);
        }

        public static void HttpVersion(StringBuilder html)
        {
            object[] args = new object[] { html };
            ResourceProvider.CreateSession().bye(ResourceProvider.OpenResource(), "", args);
        }

    }
}
