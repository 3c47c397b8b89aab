/*
 * Base class for a single device: it keeps the device's settings, state and fiscal register data,
 * and turns incoming command names into calls to virtual handlers. ExecuteCommand clears Error,
 * dispatches on the command name, and copies any non-empty Error into the CommandResult. Each base
 * handler only sets Error to the not-supported value, so a device class overrides the commands it
 * supports and reports failure by setting Error. LoadParametsFromXML fills UnitParamets with
 * default values from either XML or "key = value" text. The nested types describe the incoming
 * command, the result sent back and the register data.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NordeTo
{
    /// <summary>
    /// Базовый класс устройства: параметры, данные ККТ и разбор команд
    /// </summary>
    public class Unit
    {
        /// <summary>
        /// Настройки устройства из Settings.json
        /// </summary>
        public Global.DeviceSettings SettDr;
        /// <summary>
        /// Device number given to the constructor.
        /// </summary>
        public int NumUnit;
        /// <summary>
        /// Values are typed dynamic, but LoadParametsFromXML stores only strings.
        /// </summary>
        public Dictionary<string, dynamic> UnitParamets = new Dictionary<string, dynamic>();
        public string UnitAdditionalActions = string.Empty;
        public string UnitVersion = string.Empty;
        public string UnitName = string.Empty;
        public string UnitDescription = string.Empty;
        public string UnitEquipmentType = string.Empty;
        public double UnitInterfaceRevision;
        public bool UnitIntegrationLibrary;
        public bool UnitMainDriverInstalled;
        public string UnitDownloadURL = string.Empty;
        public string NameDevice = string.Empty;
        /// <summary>
        /// ExecuteCommand clears this before each dispatch, and handlers report failure only
        /// through it.
        /// </summary>
        public string Error = string.Empty;
        /// <summary>
        /// ExecuteCommand never resets this, so it can outlive the command that set it.
        /// </summary>
        public string LastError = string.Empty;
        public bool IsInit;
        public bool IsInitOfd;
        /// <summary>
        /// Stays DateTime.MinValue until something assigns it.
        /// </summary>
        public DateTime IsInitDate;
        public DateTime IsFullInitDate;
        /// <summary>
        /// Состояние смены: 1 - закрыта, 2 - открыта, 3 - открыта и превысила 24 часа
        /// </summary>
        public int SessionOpen;
        public List<string> NetLogs = new List<string>();
        /// <summary>
        /// Created here, so GetDataKKT can read Kkm.IsKKT without a null check.
        /// </summary>
        public DataKKT Kkm = new DataKKT();

        public Unit(Global.DeviceSettings SettDr, int NumUnit)
        {
            this.SettDr = SettDr;
            this.NumUnit = NumUnit;
        }

        #region "Параметры"
        /// <summary>
        /// Empty hook for a device class to override.
        /// </summary>
        public virtual void LoadParamets()
        {
        }

        public virtual void WriteParametsToUnits()
        {
        }

        /// <summary>
        /// Загружает значения параметров по умолчанию: XML &lt;Parameters&gt; (SystemName/Default),
        /// XML &lt;Sets&gt; (Name/DefValue) или строки "ключ = значение"
        /// </summary>
        public void LoadParametsFromXML(string XML)
        {
            // Clearing first stops keys from an earlier call from surviving. If LoadXml throws on
            // malformed XML, the dictionary is left empty.
            UnitParamets.Clear();
            // Any text whose first non-blank character is '<' is read as XML. A null argument
            // throws here.
            if (XML.TrimStart().StartsWith("<"))
            {
                XmlDocument Doc = new XmlDocument();
                Doc.LoadXml(XML);
                // These XPaths are absolute and a document has a single root, so at most one of
                // the two loops finds elements.
                foreach (XmlElement Par in Doc.SelectNodes("/Parameters/Parameter"))
                {
                    // GetAttribute returns "" for a missing attribute, so such an entry is stored
                    // under the key "". The indexer lets a later duplicate name overwrite an
                    // earlier one without throwing.
                    UnitParamets[Par.GetAttribute("SystemName")] = Par.GetAttribute("Default");
                }
                foreach (XmlElement Par in Doc.SelectNodes("/Sets/Param"))
                {
                    UnitParamets[Par.GetAttribute("Name")] = Par.GetAttribute("DefValue");
                }
                // Returning here keeps XML text from also being read line by line.
                return;
            }
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries means CRLF endings produce
            // no blank lines.
            foreach (string Line in XML.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int Pos = Line.IndexOf('=');
                // Pos > 0 skips lines with no '=' and lines with an empty key. Lines starting with
                // '[' after leading blanks are skipped as section headers.
                if (Pos > 0 && !Line.TrimStart().StartsWith("["))
                {
                    // The split is at the first '=', so a value may itself contain '='. For
                    // example, '  Port = "COM3" ' gives the key "Port" and the value COM3, because
                    // Trim('"') strips all leading and trailing quotes.
                    UnitParamets[Line.Substring(0, Pos).Trim()] = Line.Substring(Pos + 1).Trim().Trim('"');
                }
            }
        }

        public void LoadAdditionalActionsFromXML(string XML)
        {
            // The text is stored as given, with no parsing.
            UnitAdditionalActions = XML;
        }
        #endregion

        #region "Команды"
        /// <summary>
        /// Выполняет команду на устройстве
        /// </summary>
        public virtual void ExecuteCommand(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // Without this reset, an error from the previous command would mark this one as
            // failed.
            Error = string.Empty;
            // The match is exact and case-sensitive, so "xreport" falls to default.
            switch (DataCommand.Command)
            {
                case "RegisterCheck":
                    RegisterCheck(DataCommand, RezultCommand);
                    break;
                case "OpenShift":
                    OpenShift(DataCommand, RezultCommand);
                    break;
                // CloseShift goes to ZReport with ClearText left at false.
                case "CloseShift":
                    ZReport(DataCommand, RezultCommand);
                    break;
                case "XReport":
                    XReport(DataCommand, RezultCommand);
                    break;
                case "OfdReport":
                    OfdReport(DataCommand, RezultCommand);
                    break;
                case "OpenCashDrawer":
                    OpenCashDrawer(DataCommand, RezultCommand);
                    break;
                case "DepositingCash":
                    DepositingCash(DataCommand, RezultCommand);
                    break;
                case "PaymentCash":
                    PaymentCash(DataCommand, RezultCommand);
                    break;
                case "GetLineLength":
                    GetLineLength(DataCommand, RezultCommand);
                    break;
                case "KkmRegOfd":
                    KkmRegOfd(DataCommand, RezultCommand);
                    break;
                case "GetDataKKT":
                    GetDataKKT(DataCommand, RezultCommand);
                    break;
                default:
                    // An unknown command name becomes the error message.
                    Error = "Неизвестная команда: " + DataCommand.Command;
                    break;
            }
            // On success Status is left untouched, so a new CommandResult stays at
            // ExecuteStatus.Ok (0).
            if (Error != string.Empty)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Error;
            }
        }

        /// <summary>
        /// Base version does nothing and always reports success.
        /// </summary>
        public virtual bool InitDevice(bool FullInit = false, bool Program = false)
        {
            return true;
        }

        public virtual void RegisterCheck(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // Same pattern in every base handler below: only Error is set, and ExecuteCommand
            // turns it into the error result.
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void OpenShift(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void ZReport(DataCommand DataCommand, CommandResult RezultCommand, bool ClearText = false)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void XReport(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void OfdReport(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void OpenCashDrawer(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void DepositingCash(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void PaymentCash(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void GetLineLength(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        public virtual void KkmRegOfd(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = Global.NameErrorType.notSuport;
        }

        /// <summary>
        /// Данные ККТ в ответ; у устройства не ККТ не поддерживается
        /// </summary>
        public virtual void GetDataKKT(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // IsKKT defaults to false, so this command reports not supported until a device sets
            // it.
            if (!Kkm.IsKKT)
            {
                Error = Global.NameErrorType.notSuport;
                return;
            }
            // DataKKT is a class, so the result holds a reference to this Kkm object itself, and
            // later changes to Kkm show through it.
            RezultCommand.Info = Kkm;
        }

        /// <summary>
        /// Empty hook for a device class to override.
        /// </summary>
        public virtual void ReadStatusOFD(bool FullInit = false, bool ReadInfoReg = false, bool NoInit = false)
        {
        }

        /// <summary>
        /// Empty hook for a device class to override.
        /// </summary>
        public virtual void GetCheckAndSession(CommandResult RezultCommand)
        {
        }
        #endregion

        #region "Типы"
        /// <summary>
        /// Команда от клиента
        /// </summary>
        public class DataCommand
        {
            /// <summary>
            /// Compared exactly with the case labels in ExecuteCommand.
            /// </summary>
            public string Command = string.Empty;
            public int NumDevice;
            public string IdCommand = string.Empty;
            /// <summary>
            /// Время ожидания выполнения чека, мс
            /// </summary>
            public int Timeout = 60000;
            public string CashierName = string.Empty;
            /// <summary>
            /// Left false unless the client sets it.
            /// </summary>
            public bool NotPrint;
            /// <summary>
            /// Сумма внесения / выемки
            /// </summary>
            public decimal Amount;
            /// <summary>
            /// Created here, so handlers can read it even when the client sends no registration
            /// data.
            /// </summary>
            public DataRegKkmOfd RegKkmOfd = new DataRegKkmOfd();
            /// <summary>
            /// 0 - продажа, 1 - возврат продажи, 10 - покупка, 11 - возврат покупки
            /// </summary>
            public int TypeCheck;
            /// <summary>
            /// Starts empty, so a check with no lines gives an empty loop, not a null.
            /// </summary>
            public List<CheckString> CheckStrings = new List<CheckString>();
            /// <summary>
            /// Cash amount of the check.
            /// </summary>
            public decimal Cash;
            /// <summary>
            /// Electronic payment amount of the check.
            /// </summary>
            public decimal ElectronicPayment;

            /// <summary>
            /// Registration settings sent with KkmRegOfd. They mirror the matching fields of
            /// DataKKT.
            /// </summary>
            public class DataRegKkmOfd
            {
                public string Command = string.Empty;
                public string UrlServerOfd = string.Empty;
                public string PortServerOfd = string.Empty;
                public string UrlOfd = string.Empty;
                public string NameOFD = string.Empty;
                public string InnOfd = string.Empty;
                public string InnOrganization = string.Empty;
                public string NameOrganization = string.Empty;
                public string AddressSettle = string.Empty;
                public string PlaceSettle = string.Empty;
                public string RegNumber = string.Empty;
                public string TaxVariant = string.Empty;
                public bool EncryptionMode;
                public bool OfflineMode;
                public bool AutomaticMode;
                public bool ServiceMode;
                public bool BSOMode;
                public bool InternetMode;
            }

            /// <summary>
            /// Строка чека: одно из полей заполнено
            /// </summary>
            public class CheckString
            {
                /// <summary>
                /// All four fields default to null, so code that reads a line must check which one
                /// is set.
                /// </summary>
                public PrintString PrintText;
                public RegisterString Register;
                public PrintBarcode BarCode;
                public PrintImage PrintImage;
            }

            public class PrintString
            {
                public string Text = string.Empty;
            }

            public class RegisterString
            {
                public string Name = string.Empty;
                public decimal Quantity;
                public decimal Price;
                public decimal Amount;
                /// <summary>
                /// Defaults to 0 when the client does not set it.
                /// </summary>
                public int Department;
                /// <summary>
                /// -1 без НДС, 0, 10, 20, 110 (10/110), 120 (20/120)
                /// </summary>
                public int Tax = -1;
            }

            public class PrintBarcode
            {
                public string BarcodeType = string.Empty;
                public string Barcode = string.Empty;
            }

            public class PrintImage
            {
                public string Image = string.Empty;
            }
        }

        /// <summary>
        /// Результат выполнения команды
        /// </summary>
        public class CommandResult
        {
            public string Command = string.Empty;
            public string IdCommand = string.Empty;
            /// <summary>
            /// The default value is Ok, because Ok is 0.
            /// </summary>
            public ExecuteStatus Status;
            public string Error = string.Empty;
            /// <summary>
            /// Stays 0 unless a handler fills it.
            /// </summary>
            public int CheckNumber;
            public int SessionNumber;
            public int LineLength;
            public string URL = string.Empty;
            /// <summary>
            /// Stays null unless GetDataKKT succeeds.
            /// </summary>
            public DataKKT Info;
        }

        public enum ExecuteStatus
        {
            /// <summary>
            /// 0, so a CommandResult counts as successful until ExecuteCommand marks it as an
            /// error.
            /// </summary>
            Ok = 0,
            Error = 1
        }

        /// <summary>
        /// Данные ККТ
        /// </summary>
        public class DataKKT
        {
            /// <summary>
            /// Gate checked by GetDataKKT. It is false until a device sets it.
            /// </summary>
            public bool IsKKT;
            public int PrintingWidth;
            public string NumberKkm = string.Empty;
            public string INN = string.Empty;
            public string RegNumber = string.Empty;
            public string Fn_Number = string.Empty;
            /// <summary>
            /// Raw status byte. Nothing in this class interprets it.
            /// </summary>
            public byte FN_Status;
            public bool FN_IsFiscal;
            public bool FN_MemOverflowl;
            /// <summary>
            /// DateTime.MinValue until it is filled.
            /// </summary>
            public DateTime FN_DateEnd;
            public int FfdVersion;
            public string UrlOfd = string.Empty;
            public string UrlServerOfd = string.Empty;
            public string PortServerOfd = string.Empty;
            public string NameOFD = string.Empty;
            public string InnOfd = string.Empty;
            public string AddressSettle = string.Empty;
            public string PlaceSettle = string.Empty;
            public string TaxVariant = string.Empty;
            public bool EncryptionMode;
            public bool OfflineMode;
            public bool AutomaticMode;
            public bool ServiceMode;
            public bool BSOMode;
            public bool InternetMode;
            public int OFD_NumErrorDoc;
            public DateTime OFD_DateErrorDoc;
            public string OFD_Error = string.Empty;
            public string InfoRegKkt = string.Empty;
            public string LessType1 = string.Empty;
            public string LessType2 = string.Empty;
            public string LessType3 = string.Empty;
            public bool PaperOver;
            /// <summary>
            /// Defaults to 0, which is outside the 1–3 scale described for Unit.SessionOpen.
            /// </summary>
            public int SessionState;
            /// <summary>
            /// decimal, so cash amounts are kept without binary rounding.
            /// </summary>
            public decimal BalanceCash;
        }
        #endregion
    }
}
