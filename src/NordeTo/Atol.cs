using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.IO.Ports;
using System.IO;

namespace NordeTo
{
    /// <summary>
    /// Драйвер для всех касс на протоколе Атола
    /// </summary>
    public partial class Atol : SerialSocketPort
    {
        #region "Параметры"
        #region "Служебные протокольные процедуры"

        /// <summary>
        /// Код STX - начало пакета.
        /// </summary>
        public const byte Upr_STX = 0xFE;
        /// <summary>
        /// Код ESC (Стаффинг) один из управляющих байтов. Если бает в строке его 
        /// надо дублировать.
        /// </summary>
        public const byte Upr_ESC = 0xFD;
        /// <summary>
        /// Код TSTX - при появлении на последней позиции строке, если начинит длинной описывается как 0xFFFF
        /// </summary>
        public const byte Upr_TSTX = 0xEE;
        /// <summary>
        /// Код TESC - при появлении на последней позиции строке, если начинит длинной описывается как 0xFFFF
        /// </summary>
        public const byte Upr_TESC = 0xED;

        /// <summary>
        /// Ошибка возвращаемая фискальником при переполнении какого либо буфера.
        /// </summary>
        public const byte E_Overflow = 0xB1;
        /// <summary>
        ///Ошибка возвращаемая фискальником когда объект который памогается создать уже создан
        /// </summary>
        public const byte E_AlreadyExists = 0xB2;
        /// <summary>
        /// Ошибка возвращаемая фискальником когда объект не найден
        /// </summary>
        public const byte E_NotFound = 0xB3;
        /// <summary>
        /// Ошибка возвращаемая фискальником когда предпринимается попытка записать в таблицу не корректное значение
        /// </summary>
        public const byte E_IllegalValue = 0xB4;

        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда доставлена до фискальника и выполняетсяъ.
        /// </summary>
        public const byte St_Pending = 0xA1;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда уже выполняетсяъ.
        /// </summary>
        public const byte St_InProgress = 0xA2;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда выполнена ровно.
        /// </summary>
        public const byte St_Result = 0xA3;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда выполнена с ошибками указанными в значении статуса.
        /// </summary>
        public const byte St_Error = 0xA4;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда по просьбе драйвера остановлена.
        /// </summary>
        public const byte St_Stopped = 0xA5;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда выполнена ровно.
        /// </summary>
        public const byte St_AsyncResult = 0xA6;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда выполнена с ошибками указанными в значении статуса.
        /// </summary>
        public const byte St_AsyncError = 0xA7;
        /// <summary>
        /// Возвращаемое значение при выполнении не тормозящей команды что команда по просьбе драйвера ожидает ответа.
        /// </summary>
        public const byte St_Waiting = 0xA8;

        public const byte Cb_Add = 0xC1;
        public const byte Cb_Ack = 0xC2;
        public const byte Cb_Req = 0xC3;
        /// <summary>
        /// Sent in the InitDevice probe, where an answer is taken as proof of protocol version 3.
        /// </summary>
        public const byte Cb_Abort = 0xC4;
        public const byte Cb_AckAdd = 0xC5;
        #endregion        

        #region "Типы фискальных устройств"
        private byte TransmitSequence = 0;
        private byte TaskId = 0;
        private bool HasFn = false;
        private bool IsFullOfdStatusRead = false;
        private int CommandTimeout = 0;
        private int LastStringLength = 0;
        private bool IsCheckOpen = false;
        private DateTime LastCommandTime;
        /// <summary>
        /// Код модели ККТ (ответ команды A5h), см. константы Dvc_
        /// </summary>
        public byte IdModel;
        /// <summary>
        /// Триум-Ф АТ 
        /// </summary>
        public const byte Dvc_Триум_Ф = 13;
        /// <summary>
        /// ФЕЛИКС-Ф АТ 
        /// </summary>
        public const byte Dvc_ФЕЛИКС_Р_Ф = 14;
        /// <summary>
        /// ФЕЛИКС 02К АТ 
        /// </summary>
        public const byte Dvc_ФЕЛИКС_02К = 15;
        /// <summary>
        /// Меркурий 140Ф АТ 
        /// </summary>
        public const byte Dvc_Меркурий_140Ф_АТОЛ = 16;
        /// <summary>
        /// ТОРНАДО АТ 
        /// </summary>
        public const byte Dvc_ТОРНАДО = 20;
        /// <summary>
        /// Меркурий MS АТ 
        /// </summary>
        public const byte Dvc_Меркурий_MS_K = 23;
        /// <summary>
        /// ФЕЛИКС-Р К АТ 
        /// </summary>
        public const byte Dvc_ФЕЛИКС_Р_К = 24;
        /// <summary>
        /// ФЕЛИКС 3СК АТ 
        /// </summary>
        public const byte Dvc_ФЕЛИКС_3СК = 27;
        /// <summary>
        /// FPrint 02K АТ 
        /// </summary>
        public const byte Dvc_FPrint_02K = 30;
        /// <summary>
        /// FPrint 03K АТ 
        /// </summary>
        public const byte Dvc_FPrint_03K = 31;
        /// <summary>
        /// FPrint 88K АТ 
        /// </summary>
        public const byte Dvc_FPrint_88K = 32;
        /// <summary>
        /// BIXOLON-01 АТ 
        /// </summary>
        public const byte Dvc_BIXOLON_01 = 33;
        /// <summary>
        /// FPrint 5200K АТ 
        /// </summary>
        public const byte Dvc_FPrint_5200K = 35;
        /// <summary>
        /// PayVKP-80K АТ 
        /// </summary>
        public const byte Dvc_PayVKP_80K = 41;
        /// <summary>
        /// PayPPU-700K АТ 
        /// </summary>
        public const byte Dvc_PayPPU_700K = 45;
        /// <summary>
        /// PayCTS-2000K АТ 
        /// </summary>
        public const byte Dvc_PayCTS_2000K = 46;
        /// <summary>
        /// FPrint-55K АТ 
        /// </summary>
        public const byte Dvc_FPrint_55K = 47;
        /// <summary>
        /// FPrint-11ПТК АТ 
        /// </summary>
        public const byte Dvc_FPrint_11ПТК = 51;
        /// <summary>
        /// FPrint-22K АТ 
        /// </summary>
        public const byte Dvc_FPrint_22K = 52;
        /// <summary>
        /// FPrint-77ПТК АТ 
        /// </summary>
        public const byte Dvc_FPrint_77ПТК = 53;
        #endregion
        #endregion

        #region "Класс Олицетворяющий драйвер для атола"

        /// <summary>
        /// Коструктор драйвера
        /// </summary>
        /// <param name="SettDr">Настройки устройства</param>
        /// <param name="NumUnit">Номер драйвера</param>
        public Atol(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit) 
        {
            
            // Marks the device as a KKT before any parameters are loaded.
            this.Kkm.IsKKT = true;
        } //Конструктор
        #region "Параметры устройства"
        /// <summary>
        /// Пароль доступра к ККМ по умолчанию
        /// </summary>
        public string AccessPassword = "30";
        /// <summary>
        /// Пароль оператора по умолчанию
        /// </summary>
        public string OperatorPasswor = "1";
        /// <summary>
        /// Протокол взаимодействия с фискальником.
        /// </summary>
        public enProtocol Protocol = enProtocol.Auto;
        /// <summary>
        /// Максимальное число символов на строку при печати (фиксированное)
        /// </summary>
        public int MaxPrintingWidth;
        #endregion

        #region "Перегрузка методов параметров драйвера"
        /// <summary>
        /// Загрузка делегатов парметров XML в драйвер
        /// </summary>
        public override void LoadParamets()
        {
            UnitVersion = Global.Verson;        
            UnitName = SettDr.TypeDevice.Protocol;
            UnitDescription = "Фискальный регистратор АТОЛ";
            UnitEquipmentType = "Фискальный регистратор";
            UnitInterfaceRevision = 1006;
            UnitIntegrationLibrary = false;
            UnitMainDriverInstalled = true;
            UnitDownloadURL ="";
            //Загружаем структуры
            string param =
                @"<Parameters>
                    <Parameter SystemName=""ComPortType"" UserName=""Тип подключения"" DataTypeName=""String"" Default=""0"">
                      <ChoiceList>
                        <Item Value=""0"">COM</Item>
                        <Item Value=""1"">TCP/IP</Item>
                        <Item Value=""2"">USB</Item>
                      </ChoiceList>
                    </Parameter>
                    <Parameter SystemName=""ComPort"" UserName=""Название COM порта"" DataTypeName=""String"" Default="""">
                      <ChoiceList>#ComPortList#</ChoiceList>
                    </Parameter>
                    <Parameter SystemName=""BaudRate"" UserName=""Скорость COM порта"" DataTypeName=""String"" Default=""115200"" />
                    <Parameter SystemName=""TCPIP"" UserName=""IP-адрес"" DataTypeName=""String"" Default=""192.168.0.10"" />
                    <Parameter SystemName=""TCPPort"" UserName=""TCP-порт"" DataTypeName=""String"" Default=""5555"" />
                    <Parameter SystemName=""AccessPassword"" UserName=""Пароль доступра к ККМ: по умолчанию: 30"" DataTypeName=""String"" Default=""30"" />
                    <Parameter SystemName=""OperatorPasswor"" UserName=""Пароль оператора по умолчанию: 1"" DataTypeName=""String"" Default=""1"" />
                  </Parameters>";

            //Список COM портов
            string[] portNames = SerialPort.GetPortNames();
            string portList = string.Empty;
            foreach (string portName in portNames)
            {
                // Each port name becomes both the value and the text of an item. With no ports,
                // the ChoiceList is left empty.
                portList = portList + "<Item Value=\"" + portName + "\">" + portName + "</Item>";
            }
            param = param.Replace("#ComPortList#", portList);

            LoadParametsFromXML(param);

            // An empty string is passed because this driver defines no additional actions.
            LoadAdditionalActionsFromXML(string.Empty);
        }

        /// <summary>
        /// Записывает пременные из UnitParamets в драйвер
        /// </summary>
        public override void WriteParametsToUnits()
        {
            //Записываем переданные параметры в переменные
            foreach (KeyValuePair<string, dynamic> par in UnitParamets)
            {
                switch (par.Key)
                {
                    case "ComPortType":
                        // Value "2" (USB) maps to Serial, the same as COM. Any unknown value also
                        // falls back to Serial.
                        if (par.Value == "1")
                            state.kind = PortState.PortKind.Socket;
                        else if (par.Value == "2")
                            state.kind = PortState.PortKind.Serial;
                        else
                            state.kind = PortState.PortKind.Serial;
                        break;
                    case "TCPIP":
                        state.ipAddress = ((string)par.Value).Trim(); 
                        break;
                    case "TCPPort":
                        state.port = ((string)par.Value).Trim();
                        break;
                    case "ComPort":
                        state.portName = ((string)par.Value).Trim();
                        break;
                    case "BaudRate":
                        // int.Parse throws FormatException on a non-numeric baud rate and
                        // OverflowException on one beyond the int range.
                        state.baudRate = int.Parse(((string)par.Value).Trim());
                        break;
                    case "AccessPassword":
                        AccessPassword = ((string)par.Value).Trim(); 
                        break;
                    case "OperatorPasswor":
                        OperatorPasswor = ((string)par.Value).Trim(); 
                        break;
                }
            }

        }
        #endregion
       

        /// <summary>
        /// Таблица кодов отделов / групп ККМ
        /// </summary>
        public SortedList<int, byte> Nalogs = new SortedList<int, byte>();
        /// <summary>
        /// Кодировка DOS (866)
        /// </summary>

        private System.Text.Encoding DeviceEncoding = System.Text.Encoding.GetEncoding(866);

        #region "Параметры ККМ"
        /// <summary>
        /// Инициализация фискального устройства, вызывается для проверки оборудования.
        /// </summary>
        /// <param name="FullInit">Полная инициализация без извещения о конце документа</param>
        /// <param name="Program">Режим программирования налоговых ставок</param>
        /// <returns>Результат выполнения</returns>
        public override bool InitDevice(bool FullInit = false, bool Program = false)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(null, null, OpenPort)) return false;

            //протокол не определен: версия 3 отвечает на очистку очереди, иначе версия 2
            if (Protocol == enProtocol.Null || Protocol == enProtocol.Auto)
            {
                Protocol = enProtocol.Version3;
                // Protocol is set to Version3 before the probe so that RunCommand frames this
                // queue-abort as a version 3 packet. Any error within the 300 ms timeout is taken
                // to mean the device speaks version 2. The error is then cleared so that detection
                // failure alone never fails initialization.
                RunCommand(0x00, null, true, Cb_Abort, 300);
                if (Error != string.Empty)
                {
                    Protocol = enProtocol.Version2;
                    Error = string.Empty;
                }
            }

            //тип устройства: код ошибки, версия протокола, тип, модель, режим (2), версия (5), название
            byte[] array = RunCommand(0xA5, new MemoryStream());
            if (IsCommandBad(null, array, OpenPort, false, "Не удалось получить тип устройства", true)) return false;
            // Offsets follow the layout above. Error, protocol, type and model take one byte each,
            // mode takes 2 and version 5, so 1+1+1+1+2+5 = 11 and the name starts at index 11. The
            // model code is at index 3. A shorter reply leaves IdModel and NameDevice unchanged.
            if (array.Length >= 11)
            {
                IdModel = array[3];
                NameDevice = StringFromStream(array, 11, array.Length - 11).Trim();
            }

            //состояние ККТ: флаги (бит 1 - смена открыта) и заводской номер
            array = RunCommand(0x3F, new MemoryStream());
            if (IsCommandBad(null, null, OpenPort)) return false;
            if (array.Length >= 14)
            {
                // Four bytes from offset 10 give the factory number, padded by D8 to eight digits,
                // so 1234 becomes "00001234".
                Kkm.NumberKkm = IntFromStream(array, 10, 4).ToString("D8");
                // SessionOpen is 2 when bit 1 of the flags byte at index 9 is set and 1 otherwise.
                // Both are left unchanged when the reply is shorter than 14 bytes.
                SessionOpen = (array[9] & 0x02) != 0 ? 2 : 1;
            }

            //ККТ с фискальным накопителем отвечает на запрос статуса ФН
            array = RunCommand(0xA4, new MemoryStream(new byte[] { 0x30 }));
            // HasFn is true only when the FN status request (A4h with 30h) succeeds. A failure is
            // expected on devices without an FN, so Error is cleared on the next line and the
            // failure never aborts initialization.
            HasFn = !IsCommandBad(null, array);
            Error = string.Empty;

            //ширина печатной области: в символах и в точках (регистр 24)
            array = GetValueInRegistr(24, 0, 0, typeof(byte[]));
            // A failed register 24 read is ignored. With fewer than 5 bytes, MaxPrintingWidth and
            // Kkm.PrintingWidth keep their previous values, which is 0 on the first run.
            Error = string.Empty;
            if (array.Length >= 5)
            {
                // The width in characters is the single byte at offset 2 of the register reply.
                MaxPrintingWidth = (int)IntFromStream(array, 2, 1);
                Kkm.PrintingWidth = MaxPrintingWidth;
            }

            IsInit = true;
            IsInitDate = DateTime.Now;
            // The full OFD status is read and IsFullInitDate is stamped only on a full
            // initialization.
            if (FullInit)
            {
                ReadStatusOFD(true);
                IsFullInitDate = DateTime.Now;
            }
            // PortClose runs only when this call's PortOpen returned true.
            if (OpenPort) PortClose();
            return true;
        }

        /// <summary>
        /// Регистрация чека (один на задание)
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>

        public override void RegisterCheck(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                // The result of InitDevice is ignored. The next check sees its failure only
                // through the Error it leaves behind.
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            // The cashier name is written as tag 1021, up to 64 characters, printed unless
            // NotPrint is set. Error is cleared afterwards, so a failed write never blocks the
            // operation.
            if (HasFn && (DataCommand.CashierName != null) && (DataCommand.CashierName != string.Empty))
            {
                WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64);
                Error = string.Empty;
            }

            //входим в режим регистрации
            EnterMode(1);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            //открываем чек: флаги (бит 1 - не печатать), тип: 1 - приход, 2 - возврат прихода, 4 - расход, 5 - возврат расхода
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // The value 2 sets bit 1, so the check is registered without printing when NotPrint is
            // true.
            bw.Write((byte)(DataCommand.NotPrint ? 2 : 0));
            // TypeCheck 1 maps to 2, 10 to 4 and 11 to 5. Every other value, including 0, opens an
            // ordinary income check (1).
            bw.Write((byte)(DataCommand.TypeCheck == 1 ? 2 : DataCommand.TypeCheck == 10 ? 4 : DataCommand.TypeCheck == 11 ? 5 : 1));
            byte[] array = RunCommand(0x92, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort, true, "Не удалось открыть чек")) return;
            //при ошибке открытый чек аннулируется
            IsCheckOpen = true;

            foreach (Unit.DataCommand.CheckString Str in DataCommand.CheckStrings)
            {
                array = null;
                if (Str.Register != null)
                {
                    //налог: 1 - 20%, 2 - 10%, 3 - 0%, 4 - без НДС, 5 - 20/120, 6 - 10/110
                    byte Tax = 4;
                    switch (Str.Register.Tax)
                    {
                        case 20: Tax = 1; break;
                        case 10: Tax = 2; break;
                        case 0: Tax = 3; break;
                        case 120: Tax = 5; break;
                        case 110: Tax = 6; break;
                    }
                    //регистрация позиции: флаги, наименование (64), цена (6), количество (5), скидка (тип, знак, размер (6)), налог, секция, штрихкод (16), резерв
                    ms = new MemoryStream();
                    bw = new BinaryWriter(ms);
                    bw.Write((byte)0);
                    StringToStream(bw, Str.Register.Name, 64, 0);
                    // Price is sent in hundredths and rounded with Math.Round's default mode,
                    // which rounds halves to even. So 99.99 becomes 9999 and 0.125 × 100 = 12.5
                    // becomes 12. The (int) cast on a decimal throws OverflowException beyond the
                    // int range.
                    IntToStream(bw, (int)Math.Round(Str.Register.Price * 100), 6);
                    // Quantity is sent in thousandths, so 1.5 becomes 1500 and 0.0004 rounds to 0.
                    IntToStream(bw, (int)Math.Round(Str.Register.Quantity * 1000), 5);
                    bw.Write((byte)1);
                    bw.Write((byte)1);
                    // The discount size is written as 0, so no discount is applied to the
                    // position.
                    IntToStream(bw, 0, 6);
                    bw.Write(Tax);
                    bw.Write((byte)Str.Register.Department);
                    // 17 zero bytes fill the 16-byte barcode and the trailing reserve byte.
                    bw.Write(new byte[17]);
                    array = RunCommand(0xE6, ms);
                }
                else if (Str.PrintText != null)
                {
                    //печать строки
                    ms = new MemoryStream();
                    bw = new BinaryWriter(ms);
                    StringToStream(bw, Str.PrintText.Text);
                    array = RunCommand(0x4C, ms);
                }
                else if (Str.BarCode != null && !PrintBarCode(Str.BarCode) && Error == string.Empty)
                {
                    Error = "Не удалось напечатать штрихкод";
                }
                else if (Str.PrintImage != null && !PrintImage(Str.PrintImage) && Error == string.Empty)
                {
                    Error = "Не удалось напечатать картинку";
                }
                // A line with no Register, PrintText, BarCode or PrintImage sends nothing and
                // passes this check, because array is null and Error is empty.
                if (IsCommandBad(RezultCommand, array, OpenPort, true, "Не удалось зарегистрировать строку чека")) return;
            }

            //оплата: 1 - наличными, 2 - электронными
            decimal[] Payment = new decimal[] { 0, DataCommand.Cash, DataCommand.ElectronicPayment };
            for (byte TypePayment = 1; TypePayment <= 2; TypePayment++)
            {
                // Zero amounts are skipped. When both are zero, the check is closed without any
                // payment command.
                if (Payment[TypePayment] == 0) continue;
                ms = new MemoryStream();
                bw = new BinaryWriter(ms);
                bw.Write((byte)0);
                bw.Write(TypePayment);
                // Amounts are sent in hundredths in 5 bytes, so 150.50 becomes 15050.
                IntToStream(bw, (int)Math.Round(Payment[TypePayment] * 100), 5);
                array = RunCommand(0x99, ms);
                if (IsCommandBad(RezultCommand, array, OpenPort, true, "Не удалось оплатить чек")) return;
            }

            //закрываем чек
            ms = new MemoryStream();
            bw = new BinaryWriter(ms);
            bw.Write((byte)0);
            bw.Write((byte)1);
            // Closes with payment type 1 and a zero amount, so the close itself adds no payment.
            IntToStream(bw, 0, 5);
            array = RunCommand(0x4A, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort, true, "Не удалось закрыть чек")) return;
            // Cleared only when the close command succeeds.
            IsCheckOpen = false;

            GetCheckAndSession(RezultCommand);

            if (OpenPort) PortClose();
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// Открыть смену
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void OpenShift(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;


            if (HasFn && (DataCommand.CashierName != null) && (DataCommand.CashierName != string.Empty))
            {
                WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64);
                Error = string.Empty;
            }


            //выходим из режима регистрации
            EnterMode(1);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            byte[] array;
            byte[] buf;
            
            //Устанавливаем дату
            DateTime now = DateTime.Now;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            IntToStream(bw, (byte) now.Day, 1);
            IntToStream(bw, (byte) now.Month, 1);
            // The year is sent as two digits, so 2025 is sent as 25.
            IntToStream(bw, (byte) (now.Year - 2000), 1);
            array = RunCommand(0x64,ms);
            // A failed date set is retried once. Position is reset to 0 so that the same three
            // bytes are available to send again. The outcome of the retry is discarded, so a date
            // that cannot be set never stops the shift from opening.
            if (IsCommandBad(null, array))
            {
                Error = string.Empty;
                ms.Position = 0;
                array = RunCommand(0x64,ms);
                Error = string.Empty;
            }

            //Устанавливаем время
            ms=new MemoryStream();
            bw = new BinaryWriter(ms);
            IntToStream(bw, (byte)now.Hour, 1);
            IntToStream(bw, (byte)now.Minute, 1);
            IntToStream(bw, (byte)now.Second, 1);
            array = RunCommand(0x4B, ms);
            // A failed time set is ignored as well. The shift opening below starts with a clean
            // Error.
            if (IsCommandBad(null, array))
            {
                Error = string.Empty;
            }

            Error = string.Empty;
            ms = new MemoryStream();
            bw = new BinaryWriter(ms);
            bw.Write((byte)0);
            // 154 is 9Ah. It is sent with a single zero flags byte, and only its result decides
            // the outcome of OpenShift.
            buf = RunCommand(154, ms);
            if (IsCommandBad(RezultCommand, buf, OpenPort)) { return; }

            GetCheckAndSession(RezultCommand);

            if(OpenPort)PortClose();
            RezultCommand.Status = Unit.ExecuteStatus.Ok;     
        }

        /// <summary>
        /// Закрыть смену
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void ZReport(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand, bool ClearText = false)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            EnterMode(3);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            // Unlike RegisterCheck and OpenShift, the cashier is written here after mode 3 has
            // been entered.
            if (HasFn && (DataCommand.CashierName != null) && (DataCommand.CashierName != string.Empty))
            {
                WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64);
                Error = string.Empty;
            }

            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // 90 is 5Ah, sent with no payload.
            byte[] array = RunCommand(90, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            // Polls up to 20 times at 500 ms, about 10 s in all, while the mode stays 3.2. The
            // loop breaks as soon as the mode or submode changes. If it is still 3.2 after the
            // last poll, the method carries on and reports Ok anyway.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(500);
                char[] mode = GetMode();
                if ((mode[0] != '3') || (mode[1] != '2'))
                    break; 
            }  


            GetCheckAndSession(RezultCommand);

            if (OpenPort)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }

        /// <summary>
        /// Х - отчет
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void XReport(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 
            EnterMode(2);

            
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((byte)1);
            // 103 is 67h, sent here with report type 1. OfdReport sends the same command with type
            // 9.
            byte[] array = RunCommand(103, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            // Same wait as in ZReport, but for mode 2.2. It gives up after 20 × 500 ms = 10 s
            // without raising an error.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(500);
                char[] mode = GetMode();
                if ((mode[0] != '2')||(mode[1] != '2'))
                    break; 
            }


            if (OpenPort)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }

        /// <summary>
        /// Отправка сообщения в ОФД
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void OfdReport(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            byte[] array = null;
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            // Without an FN the method returns with Error set to notSuport, and Status is never
            // set to Ok.
            if (!HasFn)
            {
                Error = Global.NameErrorType.notSuport;
                if (OpenPort) PortClose();
                return;
            }

            EnterMode(0);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            Error = string.Empty;
            // The reply and any error from 82h are discarded. A failure here does not stop the
            // report that follows. Both calls in this method allow 20 000 ms instead of the
            // default timeout.
            array = RunCommand(0x82, new MemoryStream(new byte[3] { 0x01, 0x06, 0x00 }), true, 0, 20000);

            Error = string.Empty;
            EnterMode(2);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;
                        
            array = RunCommand(0x67, new MemoryStream(new byte[1] { 0x09 }), true, 0, 20000);
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            // Waits for mode 2.2 to end, for at most 10 s. The device is then put back into mode 0
            // whatever state the poll ended in.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(500);
                char[] mode = GetMode();
                if ((mode[0] != '2') || (mode[1] != '2'))
                    break;
            }

            // The device is returned to mode 0 after the report. A failure here is reported even
            // though the report itself was already sent.
            EnterMode(0); 
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;



            if (OpenPort)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;  
        }

        /// <summary>
        /// Открыть денежный ящик
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void OpenCashDrawer(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            byte[] array = RunCommand(0x80, new MemoryStream());
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            if (OpenPort)
            {
                PortClose();
            }
            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }

        /// <summary>
        /// Внесение
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void DepositingCash(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;


            EnterMode(1);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 
          

            decimal price = DataCommand.Amount;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((byte)0);
            // (int) truncates toward zero, unlike the rounding used for check amounts, so 10.009
            // becomes 1000. Values outside the int range throw OverflowException.
            IntToStream(bw, (int)(price * 100), 5);
            byte[] array = RunCommand(0x49, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            if (OpenPort)
            {
                PortClose();
            }

            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }

        /// <summary>
        /// Выемка
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void PaymentCash(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) return;

            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            EnterMode(1);
            if (IsCommandBad(RezultCommand, null, OpenPort)) return; 

            decimal price = DataCommand.Amount;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((byte)0);
            // Same conversion as in DepositingCash: hundredths, truncated, in 5 bytes.
            IntToStream(bw, (int)(price * 100), 5);
            byte[] array = RunCommand(0x4F, ms);
            if (IsCommandBad(RezultCommand, array, OpenPort)) { return; }

            if (OpenPort)
            {
                PortClose();
            }

            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }

        /// <summary>
        /// Получить длину строки для печати
        /// </summary>
        /// <param name="DataCommand">Данные для фискализации</param>
        /// <param name="RezultCommand">Ответ на выполнение команды</param>
        public override void GetLineLength(Unit.DataCommand DataCommand, Unit.CommandResult RezultCommand)
        {
            Error = string.Empty;
            // No port is opened here. InitDevice opens and closes one itself, and once IsInit is
            // set this method touches no port at all.
            if (!IsInit)
            {
                InitDevice();
            }
            if (IsCommandBad(RezultCommand, null)) return;

            // This is the width read from register 24 during InitDevice, or 0 if that read never
            // returned enough bytes.
            RezultCommand.LineLength = Kkm.PrintingWidth;
            RezultCommand.Status = Unit.ExecuteStatus.Ok;    
        }
        #endregion
        #endregion
    }

}
