/*
 * Drives a fiscal cash register over a serial port or a TCP socket using a framed text protocol,
 * on top of the SerialSocketPort base. LoadParamets and WriteParametsToUnits set up the connection
 * and the protocol prefix. InitDevice then reads status, INN, serial number and the tax table into
 * Kkm and Nalogs. Each operation (check, reports, drawer, cash in and out) opens the port,
 * initialises the device if needed, sends commands through RunCommand and checks each reply with
 * IsCommandBad. RunCommand hands its 0x1C-separated parameters to SendFrame, which wraps them in a
 * checksummed frame; GetFrame reads the reply frame back. The shared Error field carries failures
 * between these calls, so most steps clear it first and inspect it after each call.
 */
#region using
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Collections;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;

#endregion
#pragma warning disable 0168
#pragma warning restore 0168

namespace NordeTo
{
    public partial class ServisPlus : SerialSocketPort
    {
        /// <summary>
        /// Set to 1 and 0 respectively, together with NameDevice, only on the full-initialisation
        /// path of InitDevice.
        /// </summary>
        public Byte ModelDevice;
        public Byte TypeDevice;
        bool IsAllPort = false;
        /// <summary>
        /// Filled with the trimmed FiscalNumberReg setting by WriteParametsToUnits.
        /// </summary>
        String FiscalNumberReg = String.Empty;//Регистрационный номер, выдаваемый ОФД
        /// <summary>
        /// Only its first four characters go into each outgoing frame header (see SendFrame);
        /// WriteParametsToUnits replaces it with the trimmed VersionProtokol setting.
        /// </summary>
        string VersionProtokol = "9999078900000056";
        /// <summary>
        /// Sequence byte written into each request by SendFrame: it starts at 32, runs up to 199
        /// and then wraps to 40, so the values 32 to 39 appear only before the first wrap.
        /// </summary>
        Byte order_next = 32;
        /// <summary>
        /// Code page 866 is used both to encode outgoing parameters and to decode reply bytes, so
        /// each Cyrillic character travels as a single byte in both directions.
        /// </summary>
        System.Text.Encoding enc = System.Text.Encoding.GetEncoding(866);
        /// <summary>
        /// Maps a tax rate, truncated to an integer, to the register's tax slot index 0 to 4;
        /// filled by InitDevice and looked up in _RegisterCheck. A second zero rate is stored under
        /// key -1.
        /// </summary>
        public SortedList<Int32, Byte> Nalogs = new SortedList<int, byte>();
        String NameDevice1 = String.Empty;
        public ServisPlus(Global.DeviceSettings SettDr, Int32 NumUnit) : base(SettDr, NumUnit)
        {
        }
        /// <summary>
        /// Publishes the driver's description and its settings form as XML; the values of the port
        /// combobox are built at call time from the serial ports present on the machine.
        /// </summary>
        public override void LoadParamets()
        {
            UnitVersion = Global.Verson;
            UnitName = SettDr.TypeDevice.Protocol;
            UnitDescription = Global.Description;
            UnitEquipmentType = "КПК";
            UnitInterfaceRevision = 1006;                       //Версия интерфейса
            UnitIntegrationLibrary = false;                     //Наличие в составе интеграционной библиотеки модуля работы с оборудованием
            UnitMainDriverInstalled = true;                     //Наличие драйвера устройства
            UnitDownloadURL = "www.driver-download.example";    //Страница загрузки драйвера

            //Статические настройки драйвера
            String ResXML = "<Sets>" +
                "<Param Name='TypeConnect' Type='Combobox' Caption='Тип подключения' Values='T;C' DefValue='C' Combobox='Сеть;COM-порт' Changed='False'/>" +
                "<Param Name='IP' Type='String' Caption='IP-адрес' DefValue='' Changed='False'/>" +
                "<Param Name='PortIP' Type='String' Caption='Порт IP' DefValue='' Changed='False'/>" +
                "<Param Name='Port' Type='Combobox' Caption='Порт' Values='#PortList#' DefValue='' Changed='False'/>" +
                "<Param Name='ComSpeed' Type='String' Caption='Скорость порта' DefValue='57600' Changed='False'/>" +
                "<Param Name='FiscalNumberReg' Type='String' Caption='Регистрационный номер' DefValue='' Changed='False'/>" +
                "<Param Name='VersionProtokol' Type='String' Caption='Версия протокола' DefValue='9999078900000056' Changed='False'/>" +
                "</Sets>";

            String resports = "";
            String[] CommPorts = System.IO.Ports.SerialPort.GetPortNames();
            foreach (String item in CommPorts)
            {
                // Example: ports COM1 and COM3 produce ";COM1#32;COM1;COM3#32;COM3", which then
                // replaces the #PortList# placeholder; with no ports the placeholder becomes an
                // empty string.
                resports = resports + ";" + item + "#32;" + item;
            }

            ResXML = ResXML.Replace("#PortList#", resports);

            LoadParametsFromXML(ResXML);

            //Статические дополнительных прав драйвера
            LoadAdditionalActionsFromXML("");

        }
        /// <summary>
        /// Copies each loaded setting into the connection state or a field; keys not listed in the
        /// switch are ignored, and the casts assume every listed value is a string.
        /// </summary>
        public override void WriteParametsToUnits()
        {
            //Записываем считанные параметры в локальные переменные
            foreach (KeyValuePair<String, Object> par in UnitParamets)
            {
                switch (par.Key)
                {
                    // Any value other than T or C sets the kind to None, which makes PortOpen and
                    // PortClose fail with "Устройство не подключено".
                    case "TypeConnect":
                        if ((String)par.Value == "T")
                        {
                            state.kind = PortState.PortKind.Socket;
                        }
                        else if ((String)par.Value == "C")
                        {
                            state.kind = PortState.PortKind.Serial;
                        }
                        else
                        {
                            state.kind = PortState.PortKind.None;
                        }
                        break;
                    case "IP":
                        state.ipAddress = ((String)par.Value).Trim();
                        break;
                    case "PortIP":
                        state.port = ((String)par.Value).Trim();
                        break;
                    case "Port":
                        state.portName = ((String)par.Value).Trim();
                        break;
                    case "ComSpeed":
                        // int.Parse throws on an empty or non-numeric speed, so a blank ComSpeed
                        // ends this method with an exception.
                        state.baudRate = int.Parse(((String)par.Value).Trim());
                        break;
                    case "FiscalNumberReg":
                        FiscalNumberReg = ((String)par.Value).Trim();
                        break;
                    case "VersionProtokol":
                        VersionProtokol = ((String)par.Value).Trim();
                        break;
                }
            }
        }

        /// <summary>
        /// Runs the base initialisation, then queries the device: a status check with a clock
        /// reset, the INN and, on a full or first initialisation, the serial number and the tax
        /// table. It returns false on the first failed step, with Error set and in some branches
        /// LastError as well. IsInit becomes true only when the whole sequence succeeds.
        /// </summary>
        public override Boolean InitDevice(bool FullInit = false, Boolean Program = false)
        {
            base.InitDevice(FullInit, Program);

            Boolean portOpen;
            String[] Buffer;
            Error = string.Empty;

            portOpen = PortOpen();

            // PortOpen reports failure through Error, so Error rather than its return value is
            // checked here.
            if (Error != string.Empty)
            {
                LastError = Error;
                return false;
            }

            // The status query doubles as a liveness check: if it fails, a device that was marked
            // initialised is marked uninitialised, and the time of that is stored in IsInitDate.
            Buffer = RunCommand(0xA0, new String[] { }, 500);//запрос статуса устройства
            if (IsCommandBad(null, Buffer, portOpen, false, "Ошибка обмена с устройством."))
            {
                if (IsInit)
                {
                    IsInitDate = DateTime.Now;
                    IsInit = false;
                }

                Error = ("Устройство не отвечает " + Error + " !!!Необходимо перезагрузить тридiву и запустить кассу еще раз!!!");
                return false;
            }

            // Buffer[4] is the second non-empty data field of the status reply, read as hex. When
            // its lowest bit is set, the register's date and time are set from the PC clock.
            // Example: field "03" gives 3 & 1 = 1, so the clock is set; "02" skips it.
            if (((Convert.ToInt32(Buffer[4], 16)) & 0x01) == 0x01)
            {
                String[] Msg = new String[2];                                       //Массив передаваемой информации
                DateTime date2 = DateTime.Now;                                  //Текущая дата
                // Date and time go as two separate six-digit parameters: day, month and two-digit
                // year, then hours, minutes and seconds.
                Msg[0] = date2.ToString("ddMMyy");                                //формируем строку даты 
                Msg[1] = date2.ToString("HHmmss");                                //формируем строку времени

                Buffer = RunCommand(0x00, Msg, 500);                    //Устанавливаем дату и время
                if (IsCommandBad(null, Buffer, true, false, "Ошибка сброса даты"))
                {
                    return false;
                }
            }

            // INN query with the single parameter "0"; a reply status other than "00" fails
            // initialisation just as a lost reply does.
            Buffer = RunCommand(0xA5, new String[] { "0" }, 500);    //запрос INN
            if (IsCommandBad(null, Buffer, portOpen, false, "Ошибка обмена с устройством."))
            {
                Error = ("Устройство не отвечает " + Error + " !!!Необходимо перезагрузить тридiву и запустить кассу еще раз!!!");
                LastError = Error;
                return false;
            }
            else
                if (Buffer.Length == 4)
            {
                // A reply with exactly four elements (three header parts plus one data field)
                // carries the INN; any other count stores "0" instead of failing.
                Kkm.INN = Buffer[3];
            }
            else
            {
                Kkm.INN = "0";
            }

            // When the device is already initialised and no full init was requested, the serial
            // number and tax table are not read again; the port is closed here only if PortOpen
            // returned true.
            if (!FullInit && IsInit)
            {
                if (portOpen)
                {
                    PortClose();
                }
                return true;
            }
            ModelDevice = 1;
            TypeDevice = 0;
            NameDevice = "СервисПлюc";

            //---------------------------------------------------------------------------
            Buffer = RunCommand(0xA6, new String[] { }, 500);    //Зав. № ККМ
            if (IsCommandBad(null, Buffer, portOpen, false, "Ошибка получения заводского номера ККМ."))
            {
                LastError = Error;
                return false;
            }

            // Same rule as for the INN: exactly four elements means the number is present,
            // otherwise "0" is stored.
            if (Buffer.Length == 4)
            {
                Kkm.NumberKkm = Buffer[3];
            }
            else
            {
                Kkm.NumberKkm = "0";
            }

            //---------------------------------------------------------------------------
            //Налоги
            Nalogs.Clear();
            // Polls tax slots 0 to 4; i.ToString("X2") sends the slot as "00" to "04".
            for (Byte i = 0; i < 5; i++)                                            //Цикл опроса налоговых ставок
            {
                Buffer = RunCommand(0xA1, new String[] { ";;6Ad8", i.ToString("X2") }, 500);
                int bb = 0;
                if (IsCommandBad(null, Buffer, portOpen, false, "Ошибка получения налоговых ставок."))
                {
                    return false;
                }
                else
                {
                    // The rate field is parsed with the invariant culture and truncated, so
                    // "20.00" becomes 20 and "10.50" becomes 10; a non-numeric field throws.
                    bb = (Int32)Decimal.Parse(Buffer[3], System.Globalization.CultureInfo.InvariantCulture);
                    // Only the first zero rate keeps key 0. The next zero is stored under -1, and
                    // later zeros or repeated non-zero rates are dropped, so the lowest slot wins.
                    // Example: rates 20, 10, 0, 0, 0 give {20→0, 10→1, 0→2, -1→3}.
                    if (bb == 0 && Nalogs.ContainsKey(0) == true) bb = -1;

                    if (!Nalogs.ContainsKey(bb))
                    {
                        Nalogs.Add(bb, i);
                    }
                }
            }
            //---------------------------------------------------------------------------

            Kkm.PrintingWidth = 40;

            // IsInit and the full-init time are set only after every query above has succeeded.
            IsInit = true;
            IsFullInitDate = DateTime.Now;

            if (portOpen)
            {
                PortClose();
            }
            return true;
        }

        /// <summary>
        /// Runs the check on a worker thread so that it is bounded by DataCommand.Timeout
        /// milliseconds. On timeout the worker is aborted and then joined, so its error handling
        /// has finished with the port before Error is overwritten with the timeout text.
        /// </summary>
        public override void RegisterCheck(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Thread t = new Thread(() => _RegisterCheck(DataCommand, RezultCommand));
            t.Start();
            if (!t.Join(DataCommand.Timeout))
            {
                t.Abort();                                                  //чек не уложился в Timeout: прерываем поток чека (он отменяет чек) и ждем, пока он освободит порт
                t.Join();
                Error = "Чек не зарегистрирован за " + DataCommand.Timeout + " мс";
            }
        }

        /// <summary>
        /// Opens the port and makes sure the device is initialised. It then opens a fiscal
        /// document, registers each line, records cash and electronic payments and closes the
        /// document. Once the document is open, every failure goes to IsCommandBad with ClearCheck
        /// true, which sends command 0x23 before the port is closed and the result is marked Error.
        /// </summary>
        void _RegisterCheck(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            Boolean portOpen = PortOpen();                                  //открываем порт

            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            // InitDevice can fail with only Error set, so the next line checks Error again instead
            // of the return value.
            if (!IsInit) InitDevice();

            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            String[] Buffer;
            String TypeDoc;                                                 //Тип документа
            // Unsupported check types are rejected before anything is sent to the device, so
            // ClearCheck is false and no 0x23 follows.
            switch (DataCommand.TypeCheck)
            {
                case 0: TypeDoc = "2"; break;                               //Продажа
                case 1: TypeDoc = "3"; break;                               //Возврат продажи
                case 10: TypeDoc = "6"; break;                              //Покупка
                case 11: TypeDoc = "7"; break;                              //Возврат покупки
                default:
                    Error = "Тип чека " + DataCommand.TypeCheck + " не поддерживается";
                    IsCommandBad(RezultCommand, null, portOpen, false, String.Empty);
                    return;
            }

            try
            {
                Buffer = RunCommand(0x20, new String[] { TypeDoc, "", "", "" }, 5000);            //Открыть чек
                if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка открытия документа")) return;
                //----------------------------
                foreach (DataCommand.CheckString Str in DataCommand.CheckStrings)
                {
                    if (Str.Register != null)
                    {
                        Byte NumNalog;
                        // Tax rates are looked up modulo 100, so 120 maps to 20, 110 to 10 and 20
                        // stays 20. A rate with no matching slot aborts the check, and the message
                        // shows the original value.
                        if (!Nalogs.TryGetValue(Str.Register.Tax % 100, out NumNalog))             //110 и 120 - расчетные 10 и 20
                        {
                            Error = "В ККМ нет налоговой ставки " + Str.Register.Tax;
                            IsCommandBad(RezultCommand, null, portOpen, true, String.Empty);
                            return;
                        }
                        // Parameters in order: name, an empty field, quantity with three decimals,
                        // price with two, tax slot index, another empty field and department.
                        // Replacing the comma keeps a dot separator under cultures such as ru-RU,
                        // e.g. quantity 1.5 is sent as "1.500" and price 99.9 as "99.90".
                        Buffer = RunCommand(0x21, new String[] { Str.Register.Name, "", Str.Register.Quantity.ToString("0.000").Replace(',', '.'), Str.Register.Price.ToString("0.00").Replace(',', '.'), NumNalog.ToString(), "", Str.Register.Department.ToString() }, 5000); //Регистрация позиции
                        if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка регистрации позиции")) return;
                    }
                    else if (Str.PrintText != null)
                    {
                        // Free text is sent with a fixed second parameter of "0".
                        Buffer = RunCommand(0x25, new String[] { Str.PrintText.Text, "0" }, 5000);    //Печать текста
                        if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка печати текста")) return;
                    }
                    else if (Str.BarCode != null)
                    {
                        // PrintBarCode gets false for OpenSerial, so it never closes the port
                        // itself; closing, the 0x23 command and the result fields come from the
                        // IsCommandBad call below. Barcode types it does not handle return true
                        // and print nothing.
                        if (!PrintBarCode(Str.BarCode, false))
                        {
                            IsCommandBad(RezultCommand, null, portOpen, true, String.Empty);
                            return;
                        }
                    }
                }
                //----------------------------
                if (DataCommand.Cash != 0)
                {
                    // Payment type "0" carries the cash amount and "1" below the electronic
                    // amount; a zero amount sends no payment command for that type.
                    Buffer = RunCommand(0x36, new String[] { "0", DataCommand.Cash.ToString("0.00").Replace(',', '.') }, 5000);  //Оплата наличными
                    if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка регистрации индив. суммы и типа оплаты")) return;
                }
                if (DataCommand.ElectronicPayment != 0)
                {
                    Buffer = RunCommand(0x36, new String[] { "1", DataCommand.ElectronicPayment.ToString("0.00").Replace(',', '.') }, 5000);  //Оплата электронно
                    if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка регистрации индив. суммы и типа оплаты")) return;
                }
                //----------------------------
                Buffer = RunCommand(0x22, new String[] { "" }, 5000);                                        //Закрыть чек
                if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка закрытия чека")) return;
                // The document number is the first data field of the close reply; if the reply has
                // no data fields, CheckNumber is left unchanged.
                if (Buffer.Length > 3) RezultCommand.CheckNumber = Global.IntParse(Buffer[3]);             //Номер документа
            }
            catch (Exception ex)                                            //исключение в потоке чека некому перехватить
            {
                // The exception text becomes Error, so that IsCommandBad sees a failure and sends
                // command 0x23 before the thread ends.
                Error = Global.GetErrorMessagee(ex);
                IsCommandBad(RezultCommand, null, portOpen, true, "Ошибка регистрации чека: ");
                return;
            }
            //---------------------------------------------
            if (portOpen) PortClose();
            // Ok is set only after every step has passed and the port has been released.
            RezultCommand.Status = ExecuteStatus.Ok;
        }


        /// <summary>
        /// Sends no device command of its own: opening a shift here amounts to a successful port
        /// open and initialisation.
        /// </summary>
        public override void OpenShift(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            bool portOpen = PortOpen();                                     //открываем порт


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;


            if (!IsInit) InitDevice();


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            if (portOpen)
            {
                PortClose();
            }
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Z-report via command 0x61 with one empty parameter, which on the wire is a single 0x1C
        /// separator. No document is open, so a failure does not send 0x23.
        /// </summary>
        public override void ZReport(DataCommand DataCommand, CommandResult RezultCommand, Boolean ClearText = false)
        {
            Error = String.Empty;
            Boolean portOpen = PortOpen();  //открываем порт

            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            if (!IsInit) InitDevice();

            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            //----------------------------
            String[] Buffer = RunCommand(0x61, new String[] { "" }, 5000);                 //Запускаем печать отчета
            if (IsCommandBad(RezultCommand, Buffer, portOpen, false, "Не напечатан Z-отчет - зафиксируйте статус и напечатайте отчет повторно"))
            {
               
                return;
            }
            if (portOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }


        /// <summary>
        /// X-report via command 0x60, with the same shape and error handling as ZReport.
        /// </summary>
        public override void XReport(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            Boolean portOpen = PortOpen();                                  //открываем порт

 
            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;


            if (!IsInit) InitDevice();


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;



            //----------------------------
            String[] Buffer = RunCommand(0x60, new String[] { "" }, 5000);                 //Запускаем печать отчета
            if (IsCommandBad(RezultCommand, Buffer, portOpen, false, "Не напечатан X-отчет" ))
            {               
                return;
            }

            if (portOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }



        /// <summary>
        /// Opens the drawer with command 0x80 and no parameters; only the reply status decides
        /// success.
        /// </summary>
        public override void OpenCashDrawer(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            Boolean portOpen = PortOpen();                                  //открываем порт


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;


            if (!IsInit) InitDevice();


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;



            //----------------------------
            MemoryStream Msg = new MemoryStream();                          //Массив байт кот. помещается в кадр
            BinaryWriter BinWriterMsg = new BinaryWriter(Msg);


            BinWriterMsg.Write((byte)(0));                                  //Параметр 1

            String[] Buffer = RunCommand(0x80, new String[] { }, 5000);    //Открыть денежный ящик
            if (IsCommandBad(RezultCommand, Buffer, portOpen, false, "Ошибка открытия денежного ящика.")) return;
            //----------------------------
            if (portOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }



        /// <summary>
        /// Cash deposit: opens a document of the fixed type given as the first 0x20 parameter,
        /// records Amount in one 0x36 call and closes the document. The first payment parameter is
        /// Amount in the current culture plus ";", and the second is Amount as "0.00" with a dot.
        /// For example, 150.5 in a dot-decimal culture gives "150.5;" and "150.50".
        /// </summary>
        public override void DepositingCash(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            Boolean portOpen = PortOpen();                                  //открываем порт

            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            if (!IsInit) InitDevice();


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;


            String[] Buffer;

            Decimal Summa = DataCommand.Amount;                               //Сумма 


            // From here on, failures pass ClearCheck true, so the open document is followed by
            // command 0x23.
            Buffer = RunCommand(0x20, new String[] { ";;6?5<", "", "", "" }, 5000);            //Открыть чек внесения наличных в кассу
            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка открытия документа")) return;
            //----------------------------
            Buffer = RunCommand(0x36, new String[] { (Summa.ToString()) + ";", (Summa.ToString("0.00").Replace(',', '.')) }, 5000); //Оплата
            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка регистрации индив. суммы и типа оплаты")) return;
            //----------------------------
            Buffer = RunCommand(0x22, new String[] { "" }, 5000);                                        //Закрыть чек

            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка закрытия чека")) return;
            //---------------------------------------------
            if (portOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }
        /// <summary>
        /// Оплата наличными
        /// </summary>
        public override void PaymentCash(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // Same sequence as DepositingCash; only the document type string sent with 0x20
            // differs.
            Error = String.Empty;
            Boolean portOpen = PortOpen();                                  //открываем порт

            
            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;

            
            if (!IsInit) InitDevice();


            if (IsCommandBad(RezultCommand, null, portOpen, false, String.Empty)) return;


            String[] Buffer;

            Decimal Summa = DataCommand.Amount;                               //Сумма 


            Buffer = RunCommand(0x20, new String[] { ";;6C5i", "", "", "" }, 5000);            //Открыть чек оплаты наличными
            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка открытия документа")) return;
            //----------------------------
            Buffer = RunCommand(0x36, new String[] { (Summa.ToString()) + ";", (Summa.ToString("0.00").Replace(',', '.')) }, 5000);    //Оплата
            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка регистрации индив. суммы и типа оплаты")) return;
            //----------------------------
            Buffer = RunCommand(0x22, new String[] { "" }, 5000);                                                //Закрыть чек
            if (IsCommandBad(RezultCommand, Buffer, portOpen, true, "Ошибка закрытия чека")) return;
            //---------------------------------------------
            if (portOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Returns the width stored by a full InitDevice (40). InitDevice opens and closes the port
        /// itself, and its result is not checked here, so after a failed init this returns whatever
        /// PrintingWidth already holds.
        /// </summary>
        public override void GetLineLength(DataCommand DataCommand, CommandResult RezultCommand)
        {
            Error = String.Empty;
            if (!IsInit) InitDevice();

            RezultCommand.LineLength = Kkm.PrintingWidth;
            RezultCommand.Status = ExecuteStatus.Ok;

        }
        /// <summary>
        /// Static probe for a raw Socket or SerialPort: writes the fixed 11-byte request, waits 100
        /// ms and expects exactly the fixed 5-byte reply. Any other object type, a short read, a
        /// mismatch or any exception yields false.
        /// </summary>
        public static bool TestCommunication(object Socket)
        {
            Byte[] PING = new Byte[] { 0x02, 0x50, 0x4f, 0x4e, 0x45, 0x20, 0x41, 0x30, 0x03, 0x34, 0x36 };
            Byte[] SendPING = new Byte[] { 0x02, 0x20, 0x41, 0x30, 0x30 };
            if (Socket is Socket)
            {
                try
                {
                    byte[] Recive = new byte[5];
                    ((Socket)Socket).Send(PING, 0, 11, 0);
                    Thread.Sleep(100);
                    // Receive may return fewer than 5 bytes if the reply arrives in pieces; that
                    // case counts as failure.
                    if (((Socket)Socket).Receive(Recive, 5, 0) == 5)
                    {
                        if (ByteArrayComparer.AreEqual(Recive, SendPING))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            else if (Socket is SerialPort)
            {
                // Both buffers are emptied before writing and again in finally, so stale or late
                // bytes do not spill into the next exchange on this port.
                try
                {
                    ((SerialPort)Socket).DiscardInBuffer();
                    ((SerialPort)Socket).DiscardOutBuffer();
                    ((SerialPort)Socket).Write(PING, 0, 11);
                    Thread.Sleep(100);

                    Byte[] Recive = new Byte[5];
                    // Compares the same five bytes as SendPING, written out element by element.
                    if (((SerialPort)Socket).Read(Recive, 0, 5) == 5 && Recive[0] == 2 && Recive[1] == 32 && Recive[2] == 65 && Recive[3] == 48 && Recive[4] == 48)
                    {
                        return true;
                    }
                }
                catch
                {
                }
                finally
                {
                    ((SerialPort)Socket).DiscardInBuffer();
                    ((SerialPort)Socket).DiscardOutBuffer();
                }
            }

            return false;
        }
        /// <summary>
        /// функция печати штрих кодов
        /// </summary>
        public bool PrintBarCode(DataCommand.PrintBarcode PrintBarCode, bool OpenSerial)
        {
            // Only EAN13, QR and CODE128 are printed; any other type returns true without sending
            // anything. A rejected command sets Error and, through IsCommandBad with ClearCheck
            // true, sends 0x23.
            if (PrintBarCode.BarcodeType == "EAN13" || PrintBarCode.BarcodeType == "QR" || PrintBarCode.BarcodeType == "CODE128")
            {
                String[] Msg;

                String BarcodeType = string.Empty;
                String param = "0";
                //----------------------------
                if (PrintBarCode.BarcodeType == "EAN13")
                {
                    BarcodeType = "C";
                    // The length check runs before anything is sent; it closes the port only when
                    // OpenSerial is true.
                    if (PrintBarCode.Barcode.Length != 13)
                    {
                        Error = ("Для типа CODE EAN13 длина штрихкода должна быть 13");
                        if (OpenSerial) PortClose();
                        return false;
                    }
                }
                else if (PrintBarCode.BarcodeType == "QR")
                {
                    BarcodeType = "A";
                }
                else if (PrintBarCode.BarcodeType == "CODE128")
                {
                    BarcodeType = "H";
                }

                // Parameter order: param ("0"), two fixed strings, the one-letter type code chosen
                // above, then the barcode data itself.
                Msg = new String[] { param, ";;6FQp", "6FQp", BarcodeType, PrintBarCode.Barcode };

                Msg = RunCommand(0x24, Msg, 5000);             //Печать штрихкода

                if (IsCommandBad(null, Msg, OpenSerial, true, "Ошибка.Печать штрихкода")) return false;

            }
            return true;
        }

        /// <summary>
        /// Sends one command and returns the reply split into strings. Elements 0 to 2 are the
        /// reply header (one byte, then two two-byte parts), and element 2 is the status that
        /// IsCommandBad compares with "00". Each further element is one non-empty, 0x1C-separated
        /// data field. On a send or receive failure it returns {"E","EE","EE"} with Error set.
        /// </summary>
        public String[] RunCommand(Byte Command, String[] Msg, Int32 TimeOut = 500)//функция посылания пакета данных на устройство
        {
            String[] AnswerBuff;                                            //Выходной массив (массив строк ответа ККМ)
            Byte[] MsgBuff;                                                 //буфер ответа ККМ

            MemoryStream MS_result = new MemoryStream();                    //Строка выходного массива
            BinaryWriter BW_result = new BinaryWriter(MS_result);
            //-------------------------------

            AnswerBuff = new String[] { "E", "EE", "EE" };                  //Кот. возвращается при неудачном выполнении команды
            //-------------------------------

            for (int j = 0; j < Msg.Length; j++)                                          //вписываем параметры
            {
                // Every parameter, including the last, is followed by a 0x1C separator, and an
                // empty string contributes only the separator. Example: {"0","1.00"} becomes
                // '0',0x1C,'1','.','0','0',0x1C.
                BW_result.Write(enc.GetBytes(Msg[j]));
                BW_result.Write((byte)(0x1c));
            }

            //-------------------------------
            Boolean portOpen = PortOpen();                                  //открываем порт
            // A failed open is signalled by Error rather than the return value; at each exit
            // below, the port is closed only when portOpen is true.
            if (Error != string.Empty)
            {
                return AnswerBuff;
            }
            //-------------------------------


            SetReadTimeout(TimeOut);
            try
            {
                SendFrame(Command, MS_result);                         //Отсылка запроса
            }
            catch (Exception)
            {
                Error = ("Ошибка отправки пакета в ККМ");
                if (portOpen) PortClose();
                return AnswerBuff;
            }


            if (Error != string.Empty)
            {
                if (portOpen) PortClose();

                return AnswerBuff;                                          //Ошибку посылки характеризуем ошибкой выполнения команды
            }
            //------------
            MsgBuff = GetFrame(TimeOut);                       //Считывание ответа ККМ

            // GetFrame returns whatever body it managed to read even on failure, so Error decides
            // whether the reply is parsed.
            if (Error != string.Empty)
            {
                if (portOpen)
                {
                    PortClose();
                }
                return AnswerBuff;
            }
            //------------
            if (portOpen)
            {
                PortClose();
            }
            //------------

            if (MsgBuff.Length >= 5)
            {
                // Only replies of at least five bytes fill the header. Shorter ones keep
                // "E","EE","EE", and IsCommandBad reports them as failures because "EE" is not
                // "00".
                AnswerBuff[0] = enc.GetString(MsgBuff, 0, 1);
                AnswerBuff[1] = enc.GetString(MsgBuff, 1, 2);
                AnswerBuff[2] = enc.GetString(MsgBuff, 3, 2);
            }
            Boolean flNovRaz = false;
            // The loop stops before the last byte, the ETX that GetFrame leaves at the end of the
            // body. Consecutive separators create no empty element, so later fields move to lower
            // indexes. Example: body 'X','0','1','0','0',0x1C,'1','2',0x1C,0x1C,'A',0x03 gives
            // {"X","01","00","12","A"}.
            for (int i = 5; i < MsgBuff.Length - 1; i++)
            {
                if (MsgBuff[i] != 0x1c)
                {
                    if (flNovRaz == false)
                    {
                        Array.Resize<String>(ref AnswerBuff, AnswerBuff.Length + 1);                                                              //если поле добавляем параметр
                        AnswerBuff[AnswerBuff.Length - 1] = string.Empty;
                        flNovRaz = true;
                    }
                    AnswerBuff[AnswerBuff.Length - 1] = AnswerBuff[AnswerBuff.Length - 1] + enc.GetString(MsgBuff, i, 1);
                }
                else
                {
                    flNovRaz = false;
                }

            }
            //-------------------------------
            return AnswerBuff;
        }
        /// <summary>
        /// Builds and writes one request frame: STX, the first four characters of VersionProtokol,
        /// the sequence byte, the command as two uppercase hex characters, the parameter bytes and
        /// ETX. A two-character hex XOR checksum of everything after STX, up to and including ETX,
        /// follows. Returns false with Error set if building or writing throws.
        /// </summary>
        public bool SendFrame(Byte Command, MemoryStream Msg)//функция создания пакета данных для посылки
        {
            MemoryStream mss = new MemoryStream();
            BinaryWriter bwr = new BinaryWriter(mss);
            //-------------
            Error = string.Empty;
            try
            {
                bwr.Write((byte)(0x02));
                // Appending 0x1C before Substring lets a three-character version pass with the
                // separator as its fourth byte. A shorter one throws and is reported as an invalid
                // frame. The default value contributes "9999".
                bwr.Write(enc.GetBytes((VersionProtokol + "\x1c").Substring(0, 4)));
                // The value is written before the increment; once 199 has been sent the counter
                // reaches 200 and is reset to 40.
                bwr.Write(order_next++);
                if (order_next == 200) order_next = 40;
                // Example: command 0xA0 is sent as the characters "A0", and 0x05 as "05".
                bwr.Write(enc.GetBytes(String.Format("{0:X2}", Command)));
                bwr.Write(Msg.ToArray());
                bwr.Write((byte)(0x03));
                //------Контрольная сумма ------
                Byte[] buffer = mss.ToArray();
                Int32 Bcc = 0;
                // Starting at index 1 leaves STX out of the checksum while ETX is included;
                // GetFrame checks replies over the same span.
                for (int i = 1; i < buffer.Length; i++)
                {
                    Bcc = Bcc ^ buffer[i];
                }
                bwr.Write(enc.GetBytes(String.Format("{0:X2}", Bcc)));
                //--------------------------
                WriteBytes(mss.ToArray(), 0, (int)mss.Length);
            }
            catch
            {
                Error = ("Ошибка.Фрейм некорректен");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads one reply frame: STX within TimeOut, then body bytes up to and including ETX, then
        /// two hex checksum characters. It returns the body without STX but with ETX. On a read
        /// failure it returns the bytes gathered so far with Error set; on a checksum mismatch it
        /// sets Error but still returns the full body.
        /// </summary>
        public Byte[] GetFrame(Int32 TimeOut)//функция получения пакета данных
        {
            MemoryStream RecBuff = new MemoryStream();
            Error = String.Empty;
            Byte control2 = 0;
            Byte control1 = 0;
            MemoryStream MEMBodycon = new MemoryStream();
            BinaryWriter BWcon = new BinaryWriter(MEMBodycon);
            BinaryWriter BW = new BinaryWriter(RecBuff);

            SetReadTimeout(TimeOut);                                       //тайм аут чтения порта
            try
            {
                control1 = ReadByteWithTimeout(false);                     //Байт STX
                BW.Write(control1);
            }
            catch (Exception)
            {
                Error = ("Сбой при чтении байта");
                return MEMBodycon.ToArray();
            }
            // Any first byte other than STX ends the read with an empty result and Error set.
            if (control1 != 0x02)
            {
                Error = ("Нет STX");
                return MEMBodycon.ToArray();
            }
            do
            {
                // After STX the per-byte timeout drops to 500 ms whatever TimeOut was, so a long
                // command gets its long wait only for the first byte.
                SetReadTimeout(500);
                try
                {
                    control1 = ReadByteWithTimeout(false);
                    BW.Write(control1);
                }
                catch (Exception)
                {
                    Error = ("Сбой при чтении байта");
                    return MEMBodycon.ToArray();
                }
                BWcon.Write(control1);
            }
            while (control1 != 0x03);
            try
            {
                control1 = ReadByteWithTimeout(false);                     //Первый байт контрольной суммы
                BW.Write(control1);
                //--------
                control2 = ReadByteWithTimeout(false);                     //Второй байт контрольной суммы
                BW.Write(control2);
                //--------
            }
            catch (Exception)
            {
                Error = ("Сбой при чтении байта");
                return MEMBodycon.ToArray();
            }
            Int32 control;                                                 //Из пришедшего в 16 виде кода делаем 10, не 16-ричный код - фрейм некорректен
            // The two characters are joined and parsed as hex, e.g. '3','F' gives 63. Non-hex
            // characters give -1, which never equals an XOR of bytes (0 to 255), so such a frame
            // is always rejected.
            if (!Int32.TryParse(((char)control1).ToString() + ((char)control2).ToString(), System.Globalization.NumberStyles.AllowHexSpecifier, null, out control)) control = -1;
            byte[] frame1 = MEMBodycon.ToArray();
            Int32 Bcc = 0;
            for (Int32 i = 0; i < frame1.Length; i++)
            {
                Bcc ^= frame1[i];
            }
            if (Bcc != control) Error = ("Ошибка.Фрейм некорректен");

            return MEMBodycon.ToArray();
        }
        /// <summary>
        /// Refuses to open when no connection kind is configured, setting Error and returning
        /// false; otherwise the base class opens the port.
        /// </summary>
        public override bool PortOpen()
        {
            if (state.kind == PortState.PortKind.None)
            {
                Error = ("Устройство не подключено");
                return false;
            }
            return base.PortOpen();
        }
        public override bool PortClose()
        {
            if (state.kind == PortState.PortKind.None)
            {
                Error = ("Устройство не подключено");
                return false;
            }

            // IsAllPort is cleared only while the state reports a live connection, before the base
            // closes it.
            if (state.Connected) IsAllPort = false;

            return base.PortClose();

        }
        /// <summary>
        /// Central failure check used after each step: returns true when Error is already set, or
        /// when Buffer[2], the reply status, is not "00". On failure it sends command 0x23 if
        /// ClearCheck is true and closes the port if OpenSerial is true. It then fills
        /// RezultCommand's status and message, prefixed with ErrorText. A null Buffer with no Error
        /// counts as success.
        /// </summary>
        public Boolean IsCommandBad(CommandResult RezultCommand, String[] Buffer, Boolean OpenSerial, Boolean ClearCheck, String ErrorText)
        {
            String pr;
            if (Error != String.Empty)
            {
                if (ClearCheck)
                {
                    // Error is cleared around the 0x23 call because RunCommand treats a non-empty
                    // Error after PortOpen as a failed open and returns early. The original
                    // message is restored afterwards, so the outcome of 0x23 does not replace it.
                    pr = Error;
                    Error = String.Empty;
                    RunCommand(0x23, new String[] { }, 5000);
                    Error = pr;
                }

                if (OpenSerial) PortClose();
                if (RezultCommand != null)
                {
                    RezultCommand.Status = ExecuteStatus.Error;
                    Error = ErrorText + Error;
                    RezultCommand.Error = Error;
                }
                return true;
            }

            if (Buffer == null) return false;
            if (Buffer != null)
            {
                // Replies with fewer than three elements are not treated as failures here; results
                // from RunCommand always have at least three.
                if (Buffer.Length >= 3)
                {
                    if (Buffer[2] != "00")
                    {
                        // CreateTextError rewrites Error from the status string and ErrorText,
                        // replacing any previous text.
                        CreateTextError(Buffer[2], ErrorText);
                        if (ClearCheck)
                        {
                            pr = Error;
                            Error = String.Empty;
                            RunCommand(0x23, new String[] { }, 5000);
                            Error = pr;
                        }

                        if (OpenSerial) PortClose();
                        if (RezultCommand != null)
                        {
                            RezultCommand.Status = ExecuteStatus.Error;
                            Error = ErrorText + Error;
                            RezultCommand.Error = Error;
                        }
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Turns a reply status string into a readable message in Error, prefixed with TextError
        /// and including the raw status. A status with no matching case gets "неизвестная ошибка".
        /// Always returns true.
        /// </summary>
        public bool CreateTextError(String ErrorByte, String TextError)
        {
            string TextError1 = "неизвестная ошибка";
            switch (ErrorByte)
            {
                case ""://000
                    TextError1 = "Ошибок нет";
                    break;
                case "("://001
                    TextError1 = "Неисправен накопитель ФП 1, ФП 2 или часы";
                    break;
                case ")"://002                 
                    TextError1 = "Отсутствует ФП 1";
                    break;
                case "*"://003
                    TextError1 = "Отсутствует ФП 2";
                    break;
                case "+"://004
                    TextError1 = "Некорректные параметры в команде обращения к ФП";
                    break;
                case ","://005
                    TextError1 = "Нет запрошенных данных";
                    break;
                case "-"://006
                    TextError1 = "ФП в режиме вывода данных";
                    break;
                case "."://007
                    TextError1 = "Некорректные параметры в команде для данной реализации ФП";
                    break;
                case "/"://008
                    TextError1 = "Команда не поддерживается в данной реализации ФП";
                    break;
                case "0"://009
                    TextError1 = "Некорректная длина команды";
                    break;
                case "1"://010
                    TextError1 = "Формат данных не BCD";
                    break;
                case "2"://011
                    TextError1 = "Неисправна ячейка памяти ФП при записи итога";
                    break;
                case "3"://012
                    TextError1 = "Переполнение необнуляемой суммы";
                    break;
                case "4"://013
                    TextError1 = "Переполнение суммы итогов смен";
                    break;
                case "5"://014
                    TextError1 = "Смена уже открыта";
                    break;
                case "6"://015
                    TextError1 = "Смена еще не открыта";
                    break;
                case "7"://016
                    TextError1 = "Переполнение ФН";
                    break;
                case "8"://017
                    TextError1 = "Нет записи активизации ФН";
                    break;
                case "9"://018
                    TextError1 = "Не хватает памяти ФП для ФН";
                    break;
                case ":"://019
                    TextError1 = "Нужно прервать печать";
                    break;
                case "?"://020
                    TextError1 = "Заводской номер уже задан";
                    break;
                case "@"://021
                    TextError1 = "В заводском номере недопустимый символ";
                    break;
                case "A"://022
                    TextError1 = "Идет печать отчета";
                    break;
                case "B"://023
                    TextError1 = "Буфер принтера переполнен";
                    break;
                case "C"://024
                    TextError1 = "Ошибка отрезчика ";
                    break;
                case "D"://025
                    TextError1 = "Перегрев головки";
                    break;
                case "E"://026
                    TextError1 = "В ККМ не введена дата, отчет не гашен";
                    break;
                case "F"://027
                    TextError1 = "Сдвинутый регистратор во время печати";
                    break;
                case "(G"://028
                    TextError1 = "Некорректные значения в таблице настроек ККМ";
                    break;
            }

            // Example: status "5" with TextError "Ошибка" gives "Ошибка Байт статуса ошибки - 5.
            // Смена уже открыта.".
            Error = TextError +" Байт статуса ошибки - "+ ErrorByte + ". "+TextError1 +".";
            return true;
        }

    }
}
