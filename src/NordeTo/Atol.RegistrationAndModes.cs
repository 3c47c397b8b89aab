/*
 * Registers the fiscal device with the fiscal data operator (OFD), reads device state into a
 * CommandResult, probes a connection, and reads or switches device modes. Each public operation
 * calls PortOpen, sends commands through RunCommand, and checks each step with IsCommandBad
 * against the shared Error field. Its flag decides at each exit whether PortClose runs. EnterMode
 * is the hub: KkmRegOfd and GetDataKKT use it to reach mode 4 or 6 for table and property writes
 * and to return to mode 0, and EnterMode in turn polls GetMode to decode the current mode and
 * sub-mode. Error is cleared after many steps whose failure is tolerated, so only the checked
 * steps can stop an operation.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace NordeTo
{
    /// <summary>
    /// драйвер АТОЛ
    /// </summary>
    public partial class Atol : SerialSocketPort
    {
        /// <summary>
        /// 23.10.2018 дополнительная процедура начальной регистрации ККТ регистрация ОФД
        /// </summary>
        public override void KkmRegOfd(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // Without fiscal storage the call stops with a message in Error before any device
            // command is sent; RezultCommand.Status is not touched on this path.
            if (!HasFn)
            {
                Error = "Фискализация фискальника только через Платформу В8";
                return;
            }
            Error = string.Empty;
            // The flag returned here goes into every IsCommandBad call and is tested before each
            // PortClose, so the port is closed on exit only when this flag is true.
            var vPortWasOpen = this.PortOpen();
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            InitDevice();
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            // States 2 and 3 block registration; GetDataKKT derives them as 2 when the shift
            // register's state byte is nonzero and 3 when that shift's end time has already
            // passed.
            if (SessionOpen == 2 || SessionOpen == 3)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                Error = "Операция невозможна, открыт чек или слишком длинная смена";
                if (vPortWasOpen)
                {
                    PortClose();
                }
                return;
            }            
            byte[] vBytes;
            // One DateTime snapshot feeds both the date and the time commands, so the two halves
            // cannot straddle a midnight between them.
            var vDt = DateTime.Now;
            var vStream = new MemoryStream();
            var vWriter = new BinaryWriter(vStream);
            //установка даты
            IntToStream(vWriter, (byte)vDt.Day, 1);
            IntToStream(vWriter, (byte)vDt.Month, 1);
            // Day and month are sent as single bytes, then the year as an offset from 2000, so
            // 2024 is sent as 24.
            IntToStream(vWriter, (byte)(vDt.Year - 2000), 1);
            vBytes = RunCommand(0x64, vStream, true);
            // A rejected date is resent once with the same payload. The retry's result is not
            // checked and Error is cleared either way, so a date failure never stops registration.
            if (this.IsCommandBad(null, vBytes, false, false))
            {
                Error = string.Empty;
                //второй раз на случай тор=1
                vStream.Position = 0;
                vBytes = RunCommand(0x64, vStream, true);
                Error = string.Empty;
            }
            //установка времени
            vStream = new MemoryStream();
            // A fresh stream keeps the date bytes out of the time command; hour, minute and second
            // follow as single bytes.
            vWriter = new BinaryWriter(vStream);
            IntToStream(vWriter, (byte)vDt.Hour, 1);
            IntToStream(vWriter, (byte)vDt.Minute, 1);
            IntToStream(vWriter, (byte)vDt.Second, 1);
            vBytes = RunCommand(0x4B, vStream, true);
            IsCommandBad(null, vBytes, false, false);
            // Clearing Error discards whatever the time command reported, so a time failure is
            // ignored too.
            Error = string.Empty;
            // The cashier name is written only when it is neither null nor empty, with length 64,
            // and its failure is ignored by clearing Error.
            if (DataCommand.CashierName != null && DataCommand.CashierName != string.Empty)
            {
                WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64);
                Error = string.Empty;
            }
            //устанавливаем режим 
            EnterMode(4);
            // Mode 4 must be active for the table writes below; if it cannot be entered the method
            // ends through IsCommandBad.
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            //установка параметров соединения с сервером ОФД
            if (DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly" || DataCommand.RegKkmOfd.Command == "RegIp")
            {
                // Empty values skip the write and keep what the device already holds. The server
                // URL goes to table 19, row 1, field 1, padded with NUL characters to exactly 64,
                // so a longer earlier value is fully overwritten.
                if (DataCommand.RegKkmOfd.UrlServerOfd != string.Empty)
                {
                    SetValueInTable(19, 1, 1, DataCommand.RegKkmOfd.UrlServerOfd.PadRight(64, '\0'), 64);
                    if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать URL сервера ОФД"))
                    {
                        return;
                    }
                }
                if (DataCommand.RegKkmOfd.PortServerOfd != string.Empty)
                {
                    // The port text is parsed twice and written as two bytes, high byte first:
                    // 7777 (0x1E61) becomes 0x1E, 0x61. Text that is not an integer makes
                    // int.Parse throw out of this method.
                    SetValueInTable(19, 1, 2, new byte[] { (byte)(int.Parse(DataCommand.RegKkmOfd.PortServerOfd) >> 8), (byte)(int.Parse(DataCommand.RegKkmOfd.PortServerOfd) & 0xff) }, 0);
                    if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать порт сервера ОФД"))
                    {
                        return;
                    }
                }
                if (DataCommand.RegKkmOfd.UrlOfd != string.Empty)
                {
                    // Field 6 of the same row takes the URL that the failure message calls the tax
                    // service page, padded to 64 in the same way.
                    SetValueInTable(19, 1, 6, DataCommand.RegKkmOfd.UrlOfd.PadRight(64, '\0'), 64);
                    if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать URL страницы ФНС"))
                    {
                        return;
                    }
                }
            }
            //устанавливаем режим 
            EnterMode(6);
            // Registration properties are written in mode 6. When the device is in another mode,
            // EnterMode first tries to bring it back to mode 0, then enters 6.
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            // Only the full registration writes the organization INN, space-padded to 12, and the
            // registration number, padded to 20. The four flags after them are sent as 0 or 1
            // bytes, and their failures are ignored by clearing Error.
            if (DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly")
            {
                WriteProp(false, 1018, DataCommand.RegKkmOfd.InnOrganization.PadRight(12, ' '), 12);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать ИНН Организации"))
                {
                    return;
                }
                WriteProp(false, 1037, DataCommand.RegKkmOfd.RegNumber.PadRight(20, ' '), 20);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать РНМ"))
                {
                    return;
                }
                WriteProp(false, 1109, DataCommand.RegKkmOfd.ServiceMode ? (byte)1 : (byte)0);
                Error = string.Empty;
                WriteProp(false, 1110, DataCommand.RegKkmOfd.BSOMode ? (byte)1 : (byte)0);
                Error = string.Empty;
                WriteProp(false, 1001, DataCommand.RegKkmOfd.AutomaticMode ? (byte)1 : (byte)0);
                Error = string.Empty;
                WriteProp(false, 1108, DataCommand.RegKkmOfd.InternetMode ? (byte)1 : (byte)0);
                Error = string.Empty;
            }
            // The OFD INN accompanies the server settings above, so it is written for exactly the
            // same two commands, space-padded to 12.
            if (DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly" || DataCommand.RegKkmOfd.Command == "RegIp")
            {
                WriteProp(false, 1017, DataCommand.RegKkmOfd.InnOfd.PadRight(12, ' '), 12);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать ИНН ОФД"))
                {
                    return;
                }
            }
            if (DataCommand.RegKkmOfd.Command == "RegKktAndFn" || DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly")
            {
                // Name and settlement address are written with length 0 and are skipped when
                // empty.
                if (DataCommand.RegKkmOfd.NameOrganization != string.Empty)
                {
                    WriteProp(false, 1048, DataCommand.RegKkmOfd.NameOrganization, 0);
                    if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать Наименование организации"))
                    {
                        return;
                    }
                }
                if (DataCommand.RegKkmOfd.AddressSettle != string.Empty)
                {
                    WriteProp(false, 1009, DataCommand.RegKkmOfd.AddressSettle, 0);
                    if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать Адрес расчетов"))
                    {
                        return;
                    }
                }
                // The comma-separated tax system numbers become a bit mask: "0,2" gives
                // (1<<0)+(1<<2) = 5. int.Parse accepts spaces around each number, but an empty
                // TaxVariant yields one empty item and throws.
                byte vTax = 0;
                foreach (var vTaxNumber in DataCommand.RegKkmOfd.TaxVariant.Split(','))
                {
                    vTax += (byte)(1 << int.Parse(vTaxNumber));
                }
                WriteProp(false, 1062, vTax);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать Применяемые системы налогооблажения"))
                {
                    return;
                }
            }
            // Offline and encryption flags are written only for RegNone and the full registration,
            // each as a 0 or 1 byte, and each failure ends the call.
            if (DataCommand.RegKkmOfd.Command == "RegNone" || DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly")
            {
                WriteProp(false, 1002, DataCommand.RegKkmOfd.OfflineMode ? (byte)1 : (byte)0);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать Признак режима ОФЛАЙН"))
                {
                    return;
                }
                WriteProp(false, 1056, DataCommand.RegKkmOfd.EncryptionMode ? (byte)1 : (byte)0);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать Признак режима шифрования"))
                {
                    return;
                }
            }
            //запуск регистрации
            byte vMode = 0x00;
            // Every registration kind except RegClose writes its kind code 0 to 4 before command
            // 0xA6 runs; RegClose uses 0xA7 and writes no kind. An unrecognised Command leaves
            // vMode at 0x00, and that is the command sent.
            switch (DataCommand.RegKkmOfd.Command)
            {
                case "RegOfdAndFnOnly":
                    {
                        vMode = 0xA6;
                        WriteProp(false, 1101, (byte)0);
                    }
                    break;
                case "RegOnlyFn":
                    {
                        vMode = 0xA6;
                        WriteProp(false, 1101, (byte)1);
                    }
                    break;
                case "RegIp":
                    {
                        vMode = 0xA6;
                        WriteProp(false, 1101, (byte)2);
                    }
                    break;
                case "RegKktAndFn":
                    {
                        vMode = 0xA6;
                        WriteProp(false, 1101, (byte)3);
                    }
                    break;
                case "RegNone":
                    {
                        vMode = 0xA6;
                        WriteProp(false, 1101, (byte)4);
                    }
                    break;
                case "RegClose":
                    {
                        vMode = 0xA7;
                    }
                    break;
                default:
                    break;
            }
            // Only the last property write in the switch is checked here.
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать тип регистрации"))
            {
                return;
            }
            IsFullOfdStatusRead = false;
            // The registration command gets an empty payload; everything it needs was written into
            // tables and properties above.
            vBytes = RunCommand(vMode, new MemoryStream(), true);
            // On failure the device is still returned to mode 0 and reinitialised, and the method
            // returns without printing or reading the registration report.
            if (this.IsCommandBad(RezultCommand, vBytes, vPortWasOpen, false, "Не удалось выполнить регистрацию , повторите её "))
            {
                EnterMode(0);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
                {
                    return;
                }
                InitDevice();
                return;
            }
            //печать чека
            if (!DataCommand.NotPrint)
            {
                // The report is printed only when NotPrint is false. Its outcome goes into
                // RezultCommand but does not stop the method, and Status is still set to Ok at the
                // end.
                vBytes = RunCommand(0xA8, new MemoryStream(), true);
                IsCommandBad(RezultCommand, vBytes, false, false);
            }

            // After registration the device goes back to mode 0, then InitDevice and ReadStatusOFD
            // reload device and OFD state.
            EnterMode(0);
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            InitDevice();
            ReadStatusOFD();
            //устанавливаем первичный налог
            if (DataCommand.RegKkmOfd.Command == "RegKktAndFn" || DataCommand.RegKkmOfd.Command == "RegOfdAndFnOnly")
            {
                // The first listed tax system becomes the default in table 2, row 1, field 110, as
                // one bit: "2,0" writes 1<<2 = 4. Split always returns at least one item, so the
                // Length test always passes.
                string[] vTax = DataCommand.RegKkmOfd.TaxVariant.Split(',');
                var vIndNalogField = 0;
                if (vTax.Length != 0)
                {
                    vIndNalogField = 1 << int.Parse(vTax[0]);
                }
                SetValueInTable(2, 1, 110, (byte)vIndNalogField);
                if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false, "Не удалось записать первичную систему налогооблажения"))
                {
                    return;
                }
            }
            // Any exception while reading or decoding the report, such as bytes that form an
            // impossible date, replaces the text with a fixed message; the call still ends Ok.
            try
            {
                //читаем TLV регистрации
                byte[] vTlv = null;
                //10.06.2019 обработки и пауза на случай занетого порта
                for (int vRep = 0; vRep < 50; vRep++)
                {
                    // Register 52 is polled up to 50 times with 100 ms pauses, about five seconds,
                    // until it returns at least 17 bytes. The decoding below reads as far as index
                    // 16.
                    vTlv = GetValueInRegistr(52, 0, 0, typeof(byte[]));
                    Error = string.Empty;
                    if (vTlv.Length >= 17)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                //читаем фн
                long vFn = IntFromStream(vTlv, 1, 6);
                //читаем дату и время окончания
                DateTime vFiscalWork = new DateTime(2000 + (int)IntFromStream(vTlv, 9, 1),
                    (int)IntFromStream(vTlv, 8, 1),
                    (int)IntFromStream(vTlv, 7, 1),
                    (int)IntFromStream(vTlv, 10, 1),
                    (int)IntFromStream(vTlv, 11, 1), 0);
                //читаем номер документа
                long vFd = IntFromStream(vTlv, 12, 5);
                Error = string.Empty;
                // Bytes 1–6 hold the storage number and bytes 7–11 hold day, month, year from
                // 2000, hour and minute. Bytes 12–16 hold the document number. Both numbers are
                // zero-padded to 16 digits in the text.
                RezultCommand.URL = "ДАТА ОКОНЧАНИЯ " + vFiscalWork.ToString("yyyy.MM.dd HH:mm") + " ФН= " + vFn.ToString("D16") + " НОМЕР= " + vFd.ToString("D16");
            }
            catch (Exception)
            {
                RezultCommand.URL = "СВЯЗЬ НЕ НАЙДЕНА, ЗАПИСАН СТАРТОВЫЙ ЧЕК";
            }
            if (vPortWasOpen)
            {
                PortClose();
            }
            // Ok is set on this path even when printing or the report read failed.
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// получить состояние ккм
        /// </summary>
        public override void GetDataKKT(DataCommand DataCommand, CommandResult RezultCommand)
        {
            // Fills RezultCommand with shift state, the OFD error document, the paper flag, three
            // texts from table 12, the base data, check and session counters, and the cash
            // balance.
            Error = string.Empty;
            var vPortWasOpen = this.PortOpen();
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            // InitDevice and ReadStatusOFD run only while their flags show they have not run, so
            // repeated calls reuse the cached state.
            if (!IsInit)
            {
                InitDevice(false);
            }
            if (this.IsCommandBad(RezultCommand, null, vPortWasOpen, false))
            {
                return;
            }
            if (!IsInitOfd)
            {
                ReadStatusOFD();
            }
            //чтение в блоке тлв
            byte[] vAnswer = GetValueInRegistr(18, 0, 0, typeof(byte[]));
            SessionOpen = vAnswer[2] == 0 ? 1 : 2;
            //дата и время смены
            DateTime vShiftEnd = new DateTime(
                2000 + (int)IntFromStream(vAnswer, 5, 1),
                (int)IntFromStream(vAnswer, 4, 1),
                (int)IntFromStream(vAnswer, 3, 1),
                (int)IntFromStream(vAnswer, 6, 1),
                (int)IntFromStream(vAnswer, 7, 1),
                (int)IntFromStream(vAnswer, 8, 1)
                );
            // A nonzero state whose end time is already past becomes 3; for example, an end time
            // of yesterday 10:00 read today turns 2 into 3. Bytes that form no valid date make the
            // DateTime constructor throw.
            if (SessionOpen != 1 && vShiftEnd < DateTime.Now)
            {
                SessionOpen = 3;
            }
            //ошибка в ОФД
            if (HasFn)
            {
                // The error-document fields are reset first, so a failed query leaves 0 and the
                // default date rather than values from an earlier call.
                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime();
                // In the reply to 0xA4 with 0x20, bytes 4–5 are a little-endian number (0x34, 0x12
                // gives 0x1234 = 4660). Bytes 10–14 are year from 2000, month, day, hour and
                // minute.
                vAnswer = this.RunCommand(0xA4, new MemoryStream(new byte[] { 0x20 }), true);
                if (!this.IsCommandBad(null, vAnswer, false, false))
                {
                    Kkm.OFD_NumErrorDoc = (vAnswer[5] << 8) + vAnswer[4];
                    // A date that cannot be built from those bytes is swallowed, leaving the
                    // default date set above.
                    try
                    {
                        Kkm.OFD_DateErrorDoc = new DateTime(2000 + vAnswer[10], vAnswer[11], vAnswer[12], vAnswer[13], vAnswer[14], 0);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // A failed query only clears Error, so the rest of the state is still read.
                    Error = string.Empty;
                }
            }
            Kkm.PaperOver = false;
            // PaperOver stays false unless the reply to 0x3F is longer than 14 bytes; then it is
            // true when bit 0x08 of byte 9 is clear.
            vAnswer = this.RunCommand(0x3F, new MemoryStream(), true);
            if (vAnswer.Length > 14)
            {
                Kkm.PaperOver = (vAnswer[9] & 0x08) == 0;
            }
            // If mode 4 cannot be entered, Error is copied into LastError and the method returns
            // without setting Status.
            if (!EnterMode(4))
            {
                LastError = Error;
                if (vPortWasOpen)
                {
                    PortClose();
                }
                return;
            }
            // Rows 1 to 3 of table 12, field 1, are read as strings and trimmed of padding.
            Kkm.LessType1 = GetValueInTable(12, 1, 1, typeof(string));
            Kkm.LessType2 = GetValueInTable(12, 2, 1, typeof(string));
            Kkm.LessType3 = GetValueInTable(12, 3, 1, typeof(string));
            Kkm.LessType1 = Kkm.LessType1.Trim();
            Kkm.LessType2 = Kkm.LessType2.Trim();
            Kkm.LessType3 = Kkm.LessType3.Trim();   
            // Mode 0 is restored before the remaining reads, and a failure to do so is ignored by
            // clearing Error.
            EnterMode(0);
            Error = string.Empty;
            base.GetDataKKT(DataCommand, RezultCommand);
            GetCheckAndSession(RezultCommand);
            // This is assigned after base.GetDataKKT and GetCheckAndSession, so this value
            // replaces any shift state they set.
            RezultCommand.Info.SessionState = SessionOpen;           
            //сумма в кассе
            vAnswer = this.RunCommand(0x4D, new MemoryStream(), true);
            if (!this.IsCommandBad(null, vAnswer, false, false))
            {
                // Bytes 1–7 of the reply to 0x4D hold the cash amount in hundredths: 123456
                // becomes 1234.56.
                long vVal = IntFromStream(vAnswer, 1, 7);
                RezultCommand.Info.BalanceCash = (decimal)vVal / 100;
            }
            //если порт был закрыт закрываем
            Error = string.Empty;
            if (vPortWasOpen)
            {
                PortClose();
            }
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// проверить на работоспособность соединение с KKT
        /// </summary>
        public static bool TestCommunication(string IP, string Port, string Com)
        {
            // A separate instance with an empty access password and operator password "1" is used.
            // A non-empty IP selects a socket with IP and Port; otherwise the serial port Com is
            // used.
            var vKkm = new Atol(null, 0);
            vKkm.AccessPassword = string.Empty;
            vKkm.OperatorPasswor = "1";

            if (IP != string.Empty)
            {
                vKkm.state.kind = PortState.PortKind.Socket;
                vKkm.state.ipAddress = IP;
                vKkm.state.port = Port;
            }
            else
            {
                vKkm.state.kind = PortState.PortKind.Serial;
                vKkm.state.portName = Com;
            }
            bool vRez = false;
            var vWasOpen = vKkm.PortOpen();
            // An error from opening the port returns false at once.
            if (vKkm.Error != string.Empty)
            {
                return false;
            }
            // Command 0x00 with a 300 timeout and Cb_Abort probes the current protocol. If it
            // fails, the same port is tried again with Version2 and command 0xA5, and success of
            // either gives true.
            vKkm.RunCommand(0x00, null, true, Cb_Abort, 300);
            if (!vKkm.IsCommandBad(null, null, false, false, null, false))
            {
                vRez = true; //прошла команда новой версии
            }
            else
            {
                //возможно старая прошивка проверяем предыдущей версией
                vKkm.Protocol = enProtocol.Version2;
                vKkm.Error = string.Empty;
                var vRez2 = vKkm.RunCommand(0xA5, new MemoryStream(), true, 0, 300);
                if (!vKkm.IsCommandBad(null, vRez2, false, false, null, true))
                {
                    vRez = true;
                }
            }
            // The port is closed only when PortOpen's flag is true.
            if (vWasOpen)
            {
                vKkm.PortClose();
            }
            return vRez;
        }

        /// <summary>
        /// получить режим
        /// </summary>
        public char[] GetMode()
        {
            // The default result '9','0' comes back when the port cannot be opened or the reply is
            // under 3 bytes; EnterMode reads it as mode 9, sub-mode 0, and waits.
            char[] vRez = new char[2] { (char)0x39, (char)0x30 };
            Error = string.Empty;
            var vPortWasOpen = this.PortOpen();
            if (Error != string.Empty)
            {
                return vRez;
            }
            var vBytes = RunCommand(0x45, new MemoryStream(), true);
            if (vPortWasOpen)
            {
                PortClose();
            }
            if (vBytes == null || vBytes.Length < 3)
            {
                Error = "ККТ вернул пустой режим или слишком короткий";
                return vRez;
            }
            Error = string.Empty;
            // The value of byte 1 is written in decimal and padded to two digits. The last digit
            // becomes vRez[0], the mode, and the first becomes vRez[1], the sub-mode. A value of 4
            // gives {'4','0'}, and 21 gives {'1','2'}.
            string vStr = IntFromStream(vBytes, 1, 1).ToString();
            if (vStr.Length == 1)
            {
                vStr = "0" + vStr;
            }
            vRez[0] = vStr[1];
            // A single digit 0 to 9 renders the same in hex, so this yields the same digit as
            // vStr[0].
            vRez[1] = int.Parse(vStr[0].ToString()).ToString("X")[0];
            return vRez;
        }

        /// <summary>
        /// войти в режим
        /// </summary>
        public bool EnterMode(int pMode)
        {
            // Returns true once the device reports pMode with sub-mode 0. It first reacts to the
            // current mode, then leaves it through command 0x48 (with rollback 0x59 when
            // rejected), and finally enters pMode through 0x56 unless pMode is 0.
            var vPortWasOpen = this.PortOpen();
            if (Error != string.Empty)
            {
                return false;
            }
            byte[] vBytes;
            //если режим не совпадает в настройке то пробуем войти
            int vTry = 2;
            //повторить
            while (true)
            {
                // vLenRep limits the one-second waits for modes flagged F to 15 per outer round,
                // about 15 seconds.
                int vLenRep = 0x0F;
                // Both flags are reset each outer round, so the rollback and the date and time
                // write each happen at most once per round.
                bool vNeedRevert = false, vNeedECMD = false;
                while (true)
                {
                    bool vNeedC = false;
                    string vMsg = string.Empty;
                    bool vNeedF = false, vNeedD = false, vNeedZ = false;
                    //получить текущий режим
                    var vMd = GetMode();
                    //если все совпадает то выходим
                    if (pMode == int.Parse(vMd[0].ToString()) && vMd[1] == '0')
                    {
                        if (vPortWasOpen)
                        {
                            PortClose();
                        }
                        return true;
                    }
                    var vModeR = vMd[0].ToString() + "-" + vMd[1].ToString();
                    // The "mode-submode" key picks a reaction. F waits and polls again; C sends
                    // rollback 0x59 once; D writes date and time once. A message key fails with
                    // that text in Error, while Z and any unlisted key go straight to leaving the
                    // mode.
                    switch (vModeR)
                    {
                        case "0-0":
                            vNeedC = true;
                            break;
                        case "2-0":
                            vNeedF = true;
                            vNeedC = true;
                            break;
                        case "2-1":
                            vNeedF = true;
                            vNeedC = true;
                            break;
                        case "3-0":
                            vNeedF = true;
                            break;
                        case "8-1":
                            vNeedF = true;
                            break;
                        case "9-0":
                            vNeedF = true;
                            break;
                        case "5-1":
                            vMsg = "Блокировка по неправильному паролю налогового инспектора";
                            break;
                        case "8-0":
                            vMsg = "Разрешение изменения положения десятичной точки";
                            break;
                        case "4-2":
                            vNeedD = true;
                            break;
                        case "A-1":
                            vNeedD = true;
                            break;
                        case "9-1":
                            vMsg = "Ввод даты";
                            break;
                        case "9-2":
                            vMsg = "Ввод номера Z-отчета (для дневных отчетов)";
                            break;
                        case "A-2":
                            vMsg = "Печать полного фис отчета";
                            break;
                        case "C-1":
                            vMsg = "Печать фискальных отчетов";
                            break;
                        case "C-0":
                            vNeedD = true;
                            break;
                        case "C-2":
                            vMsg = "Печать контрольной ленты";
                            break;
                        case "E-3":
                            vMsg = "Прерванная фискальная запись";
                            break;
                        case "B-0":
                            vNeedZ = true;
                            break;
                        default:
                            vNeedZ = true;
                            break;
                    }
                    //выходы 
                    if (vNeedF && vLenRep > 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                        vLenRep--;
                        continue;
                    }
                    else if (vNeedC && !vNeedRevert)
                    {
                        //откат
                        RunCommand(0x59, new MemoryStream(), true);
                        Error = string.Empty;
                        vNeedRevert = true;
                        continue;
                    }
                    else if (vNeedC && vNeedRevert)
                    {
                        break;
                    }
                    else if (vNeedD && !vNeedECMD)
                    {
                        // This is the same date-then-time sequence as in KkmRegOfd, with the
                        // one-time date retry and all failures ignored.
                        var vDt = DateTime.Now;
                        var vStream = new MemoryStream();
                        var vWriter = new BinaryWriter(vStream);
                        IntToStream(vWriter, (byte)vDt.Day, 1);
                        IntToStream(vWriter, (byte)vDt.Month, 1);
                        IntToStream(vWriter, (byte)(vDt.Year - 2000), 1);
                        vBytes = RunCommand(0x64, vStream, true);
                        if (this.IsCommandBad(null, vBytes, false, false))
                        {
                            Error = string.Empty;
                            //второй раз на случай тор=1
                            vStream.Position = 0;
                            vBytes = RunCommand(0x64, vStream, true);
                            Error = string.Empty;
                        }
                        //установка времени
                        vStream = new MemoryStream();
                        vWriter = new BinaryWriter(vStream);
                        IntToStream(vWriter, (byte)vDt.Hour, 1);
                        IntToStream(vWriter, (byte)vDt.Minute, 1);
                        IntToStream(vWriter, (byte)vDt.Second, 1);
                        vBytes = RunCommand(0x4B, vStream, true);
                        this.IsCommandBad(null, vBytes, false, false);
                        Error = string.Empty;
                        vNeedECMD = true;
                    }
                    else if (vNeedD && vNeedECMD)
                    {
                        // A D key seen again after the date and time write stops polling and goes
                        // on to leave the mode.
                        break;
                    }
                    else if (!vNeedZ && !vNeedF)
                    {
                        // For message keys, such as "5-1", the text becomes Error and the call
                        // returns false.
                        if (vMsg != string.Empty)
                        {
                            Error = vMsg;
                            return false;
                        }
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                // A reply with 0x89 in byte 1 triggers rollback 0x59 and one more 0x48, and errors
                // from both are cleared.
                vBytes = this.RunCommand(0x48, new MemoryStream(), true);
                if (vBytes != null && vBytes.Length >= 2 && vBytes[1] == 0x89)
                {
                    RunCommand(0x59, new MemoryStream(), true);
                    Error = string.Empty;
                    vBytes = this.RunCommand(0x48, new MemoryStream(), true);
                    Error = string.Empty;
                }
                // Reading "0-0" at this point ends the outer loop without any further 0x48
                // command.
                var vMdNow = GetMode();
                if (vMdNow[0] == '0' && vMdNow[1] == '0')
                {
                    break;
                }
                // Otherwise 0x48 is sent again and byte 1 of its reply is judged. An error ends
                // the call; a nonzero code gets a rollback and another 0x48, whose own error also
                // ends the call.
                vBytes = this.RunCommand(0x48, new MemoryStream(), true);
                if (Error != string.Empty)
                {
                    if (vPortWasOpen)
                    {
                        PortClose();
                    }
                    return false;
                }
                else if (vBytes[1] != 0x00)
                {
                    RunCommand(0x59, new MemoryStream(), true);
                    Error = string.Empty;
                    //повторный запрос режима чтобы узнать режим ккм
                    vBytes = this.RunCommand(0x48, new MemoryStream(), true);
                    if (Error != string.Empty)
                    {
                        if (vPortWasOpen)
                        {
                            PortClose();
                        }
                        return false;
                    }
                }
                // A zero code ends the outer loop. A nonzero code uses up one retry, and once vTry
                // is 0 the code becomes the error text through CreateTextError.
                if (vBytes[1] == 0x00)
                {
                    break;
                }
                else if (vTry > 0)
                {
                    vTry--;
                }
                else
                {
                    if (vPortWasOpen)
                    {
                        PortClose();
                    }
                    CreateTextError(vBytes[1], "Невозможно изменить режим ");
                    return false;
                }

                // A 200 ms pause separates the outer rounds.
                System.Threading.Thread.Sleep(200);
            }
            //вперед в нужный режим
            if (pMode != 0)
            {
                // Mode 0 needs no entry command. Any other mode is entered by 0x56 with the mode
                // as one byte followed by the operator password parsed as a 4-byte integer, so
                // mode 4 starts the payload with byte 4.
                var vStream = new MemoryStream();
                var vWriter = new BinaryWriter(vStream);
                IntToStream(vWriter, pMode, 1);
                IntToStream(vWriter, Global.IntParse(OperatorPasswor), 4);
                vBytes = this.RunCommand(0x56, vStream, true);
                if (Error != string.Empty)
                {
                    if (vPortWasOpen)
                    {
                        PortClose();
                    }
                    return false;
                }
                else if (vBytes[1] != 0x00)
                {
                    if (vPortWasOpen)
                    {
                        PortClose();
                    }
                    CreateTextError(vBytes[1], "Невозможно установить режим ");
                    return false;
                }
            }
            if (vPortWasOpen)
            {
                PortClose();
            }
            return true;
        }
    }
}
