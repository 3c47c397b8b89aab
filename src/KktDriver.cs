/*
 * Drives a receipt-printing register over either a serial line or a socket by building binary
 * command frames, exchanging them one at a time and turning high-level operations into command
 * sequences: receipts, shift opening, reports, cash in and out, and registration data. Every
 * operation goes through ExchangeFrame, which opens the port, calls SendFrame and ReadResponse,
 * closes the port and repeats while the device answers with status 80. CheckResponseError then
 * judges the result. The mutable Error string is the shared error channel: exchanges clear it,
 * failures set it, and callers test it after every step. InitDevice must run before any table
 * write, because it fills TableRows and cashierIndex, which WriteTableField and the cashier-name
 * writes depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// Uses the port state inherited from SerialSocketPort. state.kind decides whether frames get
/// serial framing (start byte, LRC and ACK handshakes) or are written bare to a socket.
/// </summary>
internal sealed class KktDriver : SerialSocketPort
{
    /// <summary>
    /// Set from byte 2 of the status response in InitDevice and used as the table 2 row when
    /// writing the cashier name. It stays 0 until InitDevice has read a status.
    /// </summary>
    private int cashierIndex;

    /// <summary>
    /// A decimal digit string. SendFrame parses it with int.Parse and sends it as four
    /// little-endian bytes, so a non-numeric value makes every command fail with "Password must be
    /// integer". WriteParametsToUnits overwrites it from the Protokol parameter.
    /// </summary>
    public string OperatorPassword = "11111111";

    /// <summary>
    /// Used for date and time frames, registration commands, the font query and every table 100
    /// write. WriteParametsToUnits overwrites it from the CodeProtokolOFD parameter.
    /// </summary>
    public string AdminPassword = "30303030";

    /// <summary>
    /// Code page 1251 encodes and decodes every string sent to or read from the device, one byte
    /// per character. On .NET Core and later this code page exists only after
    /// CodePagesEncodingProvider has been registered.
    /// </summary>
    private System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(1251);

    public SortedList<int, byte> PendingBytes = new SortedList<int, byte>();

    /// <summary>
    /// Maps a table number to its row in table 1 and is rebuilt by InitDevice. WriteTableField
    /// indexes it directly, so writing to a table that is not in the map throws
    /// KeyNotFoundException.
    /// </summary>
    public Dictionary<int, int> TableRows = new Dictionary<int, int>();

    /// <summary>
    /// CheckConnection constructs a temporary instance with null settings and index 0.
    /// </summary>
    public KktDriver(NordeTo.Global.DeviceSettings settings, int index) : base(settings, index)
    {
        // Sets the register flag on the shared Kkm descriptor before any operation runs.
        Kkm.IsKKT = true;
    }

    /// <summary>
    /// Builds a parameter text with built-in defaults plus one COM_PORTS line per serial port
    /// present and passes it to LoadParametsFromXML. With ports COM1 and COM3, two lines of the
    /// form COM_PORTS = { ["COM1"] = "COM1" } replace the placeholder.
    /// </summary>
    public override void LoadParamets()
    {
        UnitVersion = NordeTo.Global.Verson;
        NameDevice = "Сервер АТОЛ 2.0";
        UnitName = SettDr.TypeDevice.Protocol;
        UnitDescription = NordeTo.Global.Description;
        UnitEquipmentType = "Фискальный регистратор";
        UnitInterfaceRevision = 1006.0;
        UnitIntegrationLibrary = false;
        UnitMainDriverInstalled = true;
        UnitDownloadURL = "http://online.atol.ru";
        // WriteParametsToUnits reads the Protokol and CodeProtokolOFD keys back as the operator
        // and admin passwords. The other keys here feed port settings by the mapping in that
        // method.
        string text =
            "[ JSON ]\r\n\r\nProtokol = 11111111\r\nCodeProtokolOFD = 30303030\r\n<!--$COM_PORTS-->\r\nPasswordAdmin = \"30000000\"\r\nAutoSelfServiceKKTPasswordOnError=0\r\nLogError=0\r\nLogFile=\r\nLogReadWrite=0\r\nTimeAfterError=0\r\nTestModeByDefault=0";
        // The array can be empty, and its order is not guaranteed.
        string[] ports = SerialPort.GetPortNames();
        string comPorts = string.Empty;
        foreach (string portName in ports)
        {
            // Each port name is used as both the key and the shown value.
            comPorts = comPorts + "COM_PORTS = { [\"" + portName + "\"] = \"" + portName + "\" }\r\n";
        }
        // The placeholder is replaced together with its trailing CRLF, so when no ports exist the
        // text is left without an empty line.
        text = text.Replace("<!--$COM_PORTS-->\r\n", comPorts);
        LoadParametsFromXML(text);
        LoadAdditionalActionsFromXML(string.Empty);
    }

    /// <summary>
    /// Copies loaded parameter values into the port state and the two passwords. Keys not tested
    /// here are ignored. Each value is cast to string before Trim, so a non-string value throws,
    /// and a failure at one key leaves the keys after it unapplied.
    /// </summary>
    public override void WriteParametsToUnits()
    {
        foreach (KeyValuePair<string, dynamic> keyValuePair in UnitParamets)
        {
            string key = keyValuePair.Key;
            // The PasswordAdmin value chooses the port kind by comparison with two table strings.
            // Any other value gives None, which makes PortOpen and PortClose fail on every later
            // exchange.
            if (key == "PasswordAdmin")
            {
                if (keyValuePair.Value == StringTable.Get(-955244851))
                {
                    state.kind = SerialSocketPort.PortState.PortKind.Socket;
                    continue;
                }

                if (keyValuePair.Value == StringTable.Get(-955244859))
                {
                    state.kind = SerialSocketPort.PortState.PortKind.Serial;
                    continue;
                }
                // Reached only when neither comparison matched. The continue statements above skip
                // it in the other two cases.
                state.kind = SerialSocketPort.PortState.PortKind.None;
            }
            else if (key == "LogFile")
            {
                // The LogFile value becomes state.ipAddress, the host used for the socket link.
                state.ipAddress = ((string)keyValuePair.Value).Trim();
            }
            else if (key == "COM_PORTS")
            {
                // The COM_PORTS value becomes state.port. CheckConnection fills this same field
                // with the socket port.
                state.port = ((string)keyValuePair.Value).Trim();
            }
            else if (key == StringTable.Get(-955244789))
            {
                // The key compared here comes from the string table. Its value becomes
                // state.portName, the serial port name CheckConnection also fills.
                state.portName = ((string)keyValuePair.Value).Trim();
            }
            else if (key == "AutoSelfServiceKKTPasswordOnError")
            {
                // int.Parse throws FormatException on a non-numeric value. The default text
                // supplies "0", which gives a baud rate of 0.
                state.baudRate = int.Parse(((string)keyValuePair.Value).Trim());
            }
            else if (key == "Protokol")
            {
                OperatorPassword = ((string)keyValuePair.Value).Trim();
            }
            else if (key == "CodeProtokolOFD")
            {
                AdminPassword = ((string)keyValuePair.Value).Trim();
            }
        }
    }

    /// <summary>
    /// Brings the driver to a known state in a fixed order: device type, status, table 1 scan,
    /// serial number, print width, and optionally ReadStatusOFD. Only the first two exchanges can
    /// make it return false, and IsInit stays false in that case. Failures in the later steps are
    /// absorbed by clearing Error, so the caller still sees success.
    /// </summary>
    public override bool InitDevice(bool FullInit = false, bool Program = false)
    {
        Error = string.Empty;
        bool portOpen = false;
        // IsInit is cleared first so that an early return leaves the driver marked uninitialised,
        // and the next operation retries InitDevice.
        IsInit = false;
        // Тип устройства (FCh, без пароля): тип, подтип, версия и подверсия протокола, модель, язык, название модели
        byte[] array = ExchangeFrame(252u, null, new MemoryStream(), 40000);
        // The device-type frame is sent with a null password, so SendFrame sends no password bytes
        // and the length byte counts only the command byte.
        if (CheckResponseError(null, array, portOpen, false, "Ошибка получения типа устройства:\r\n\r\n"))
        {
            return false;
        }

        // Reads the model name from byte 8 to the end of the response and cuts it at the first
        // NUL.
        NameDevice = ReadString(array, 8, 0, true);
        // The operator-password exchange whose failure is reported as a status error.
        // RegisterCheck and the other operations repeat the same query.
        array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
        if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
        {
            return false;
        }

        // Порядковый номер оператора - его строка в таблице 2 (кассиры)
        cashierIndex = array[2];
        // The low nibble of byte 14 selects SessionOpen: 2 or 8 gives 2, 3 gives 3, and anything
        // else gives 1. For example, byte 14 = 0x23 gives nibble 3 and SessionOpen 3. KkmRegOfd
        // refuses to run when SessionOpen is 2 or 3.
        int num = array[14] & 15;
        SessionOpen = 1;
        if (num == 2 || num == 8)
        {
            SessionOpen = 2;
        }
        else if (num == 3)
        {
            SessionOpen = 3;
        }

        // Таблица 1 - структура таблиц: в поле 1 строки номер таблицы, в полях 5... типы ее полей
        TableRows.Clear();
        // Scans table 1 rows 1 to 255. Field 1 of each row names the table that the row describes.
        for (int i = 1; i < 256; i++)
        {
            byte table = ReadTableField(1, i, 1, typeof(byte), 0);
            // ReadTableField returns 0 both for an empty row and for a failed read, so either one
            // ends the scan and leaves later tables out of the map.
            if (table == 0)
            {
                break;
            }

            // If two rows name the same table, the later row wins.
            TableRows[table] = i;
        }

        // Drops any error left by the table scan. Without this, the caller's next
        // CheckResponseError with a null result would report the scan failure as an operation
        // failure.
        Error = string.Empty;
        // Заводской номер ККТ: таблица 18, поле 1
        Kkm.NumberKkm = ReadTableField(18, 1, 1, typeof(string), 0);
        // Параметры шрифта 1 (26h): ширина печати в точках (2 байта), ширина символа в точках
        array = ExchangeFrame(38u, AdminPassword, new MemoryStream(new byte[] { 1 }), 40000);
        // The width is computed only when the exchange succeeded and the character width in byte 4
        // is non-zero, which avoids a division by zero. Otherwise PrintingWidth keeps its earlier
        // value.
        if (!CheckResponseError(null, array, false, false, string.Empty) && array[4] != 0)
        {
            // Bytes 2 and 3 give the little-endian dot width, which is divided by the dot width of
            // one character. For example, 0x80 0x01 = 384 dots divided by 12 gives 32 characters
            // per line.
            Kkm.PrintingWidth = (int)ReadDecimal(array, 2, 2) / array[4];
        }

        Error = string.Empty;
        // IsInit is set before ReadStatusOFD, so a failure there does not undo initialisation.
        // ReadStatusOFD catches its own exceptions.
        IsInit = true;
        if (FullInit)
        {
            ReadStatusOFD(true, false, false);
        }

        if (portOpen)
        {
            PortClose();
        }

        return true;
    }

    /// <summary>
    /// Prints one receipt in this order: initialise if needed, leave any high-nibble mode, write
    /// the cashier name, open the receipt, handle each line, close with payments, then report Ok.
    /// After the receipt is open, every failure passes cancelCheck true, so CheckResponseError
    /// sends command 136 before the method returns with status Error.
    /// </summary>
    public override void RegisterCheck(NordeTo.Unit.DataCommand dataCommand,
                                       NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        // With a null result, CheckResponseError tests only Error. This line therefore stops the
        // operation only when InitDevice left an error, because Error was cleared above.
        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        // Repeats the status query while the low nibble of byte 14 is between 8 and 15, sending
        // command 136 each time. For example, byte 14 = 0x18 gives 8, so 136 is sent and status is
        // read again; 0x01 gives 1 and ends the loop. The loop has no retry limit, and the result
        // of 136 is not checked, because the next ExchangeFrame clears Error.
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        // An empty or null name skips the write. Passing length 0 makes WriteString send the name
        // at its own length with no padding.
        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            // Writes table 2, row cashierIndex, field 2. The return value is ignored and the
            // failure is caught through Error on the next line.
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // Тип чека ККТ: 0 - продажа, 1 - покупка, 2 - возврат продажи, 3 - возврат покупки
        byte typeCheck = 0;
        // Maps the incoming TypeCheck to the device receipt type: 1 gives 2, 10 gives 1, 11 gives
        // 3, and any other value keeps 0.
        switch (dataCommand.TypeCheck)
        {
            case 1:
                typeCheck = 2;
                break;
            case 10:
                typeCheck = 1;
                break;
            case 11:
                typeCheck = 3;
                break;
        }

        // Opens the receipt with the one-byte type. Failure here already passes cancelCheck true,
        // so 136 is sent.
        array = ExchangeFrame(141u, OperatorPassword, new MemoryStream(new byte[] { typeCheck }), 40000);
        if (CheckResponseError(resultExecute, array, portOpen, true, "Ошибка открытия чека:\r\n\r\n"))
        {
            return;
        }

        MemoryStream memoryStream;
        BinaryWriter bw;
        // Each line may carry an item, a text and a barcode, handled in that order. The first
        // failure returns with the receipt cancelled and status Error.
        foreach (NordeTo.Unit.DataCommand.CheckString checkString in dataCommand.CheckStrings)
        {
            if (checkString.Register != null)
            {
                // Налоговые группы: 1 - НДС 20%, 2 - НДС 10%, 3 - НДС 0%, 4 - без НДС
                byte tax = 4;
                // Maps the rate to a device tax group: 20 and 120 give 1, 10 and 110 give 2, 0
                // gives 3, and any other value keeps 4.
                switch (checkString.Register.Tax)
                {
                    case 20:
                    case 120:
                        tax = 1;
                        break;
                    case 10:
                    case 110:
                        tax = 2;
                        break;
                    case 0:
                        tax = 3;
                        break;
                }

                // Item frame: quantity in thousandths and price in hundredths, each as 5
                // little-endian bytes, then department (1 byte), tax group plus three zero bytes,
                // and the name padded with NUL to 40 bytes.
                memoryStream = new MemoryStream();
                bw = new BinaryWriter(memoryStream);
                // WriteDecimal truncates the scaled value toward zero. For example, quantity 1.5
                // becomes 1500, sent as DC 05 00 00 00, and price 99.99 becomes 9999, sent as 0F
                // 27 00 00 00.
                WriteDecimal(bw, checkString.Register.Quantity * 1000m, 5);
                WriteDecimal(bw, checkString.Register.Price * 100m, 5);
                bw.Write((byte)checkString.Register.Department);
                bw.Write(new byte[] { tax, 0, 0, 0 });
                WriteString(bw, checkString.Register.Name, 40, 0);
                // The command is 128 plus the receipt type, giving 128 to 131. BuildErrorMessage
                // adds extra detail text for error 51 on these same four commands.
                array = ExchangeFrame(128u + typeCheck, OperatorPassword, memoryStream, 40000);
                if (CheckResponseError(resultExecute, array, portOpen, true, "Ошибка регистрации позиции:\r\n\r\n"))
                {
                    return;
                }
            }

            // A text line is sent as byte 2 followed by the text cut or padded to 40 bytes, so
            // characters past 40 are dropped.
            if (checkString.PrintText != null)
            {
                memoryStream = new MemoryStream();
                bw = new BinaryWriter(memoryStream);
                // The leading byte 2 is a fixed part of this frame.
                bw.Write((byte)2);
                WriteString(bw, checkString.PrintText.Text, 40, 0);
                array = ExchangeFrame(23u, OperatorPassword, memoryStream, 40000);
                if (CheckResponseError(resultExecute, array, portOpen, true, "Ошибка печати строки:\r\n\r\n"))
                {
                    return;
                }
            }

            // SendBarcode returns false only when an EAN13 frame gets a device error. On that path
            // Error is already set, so the CheckResponseError call that follows reports it and
            // cancels the receipt.
            if (checkString.BarCode != null && !SendBarcode(checkString.BarCode))
            {
                CheckResponseError(resultExecute, null, portOpen, true, string.Empty);
                return;
            }
        }

        // Закрытие чека: наличные, оплата типа 2 (электронно), типов 3 и 4, скидка на чек, налоги, текст
        memoryStream = new MemoryStream();
        // Close frame of 66 data bytes: cash and electronic amounts in hundredths (5 bytes each),
        // two zero 5-byte amounts, 2 zero bytes, 4 zero bytes and 40 NUL bytes of text. For
        // example, cash 150.00 is sent as 15000 = 98 3A 00 00 00.
        bw = new BinaryWriter(memoryStream);
        WriteDecimal(bw, dataCommand.Cash * 100m, 5);
        WriteDecimal(bw, dataCommand.ElectronicPayment * 100m, 5);
        WriteDecimal(bw, 0m, 5);
        WriteDecimal(bw, 0m, 5);
        bw.Write((short)0);
        bw.Write(new byte[] { 0, 0, 0, 0 });
        WriteString(bw, string.Empty, 40, 0);
        // The close command. Any error cancels through cancelCheck before returning.
        array = ExchangeFrame(133u, OperatorPassword, memoryStream, 40000);
        if (CheckResponseError(resultExecute, array, portOpen, true, "Ошибка закрытия чека:\r\n\r\n"))
        {
            return;
        }

        // GetCheckAndSession sets CheckNumber to 65535 and SessionNumber to 0 without any device
        // exchange.
        GetCheckAndSession(resultExecute);
        if (portOpen)
        {
            PortClose();
        }

        // Ok is set only after every step has passed. Each earlier return leaves the status set to
        // Error by CheckResponseError.
        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Opens a shift: the same prelude as RegisterCheck, then sets the device date and time, sends
    /// command 224, reads the session number and reinitialises. Failures here pass cancelCheck
    /// false, because no receipt is open.
    /// </summary>
    public override void OpenShift(NordeTo.Unit.DataCommand dataCommand,
                                   NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // Now is captured once so that the date and time frames agree. The year is sent as one
        // byte, year minus 2000, so it fits only years 2000 to 2255.
        DateTime now = DateTime.Now;
        // Sends the date as day, month and two-digit year with the admin password.
        array = ExchangeFrame(34u, AdminPassword,
                         new MemoryStream(new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }),
                         40000);
        // The time frame and the second date frame are sent only when the first date frame was
        // accepted. Their failures are ignored.
        if (!CheckResponseError(null, array, false, false, StringTable.Get(-955148171)))
        {
            array = ExchangeFrame(33u, AdminPassword,
                             new MemoryStream(new byte[] { (byte)now.Hour, (byte)now.Minute, (byte)now.Second }),
                             40000);
            CheckResponseError(null, array, false, false, StringTable.Get(-955148171));
            array = ExchangeFrame(35u, AdminPassword,
                             new MemoryStream(new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }),
                             40000);
            CheckResponseError(null, array, false, false, StringTable.Get(-955148171));
        }

        // Clears any error from the date and time frames so that it cannot fail the shift command
        // check.
        Error = string.Empty;
        // The shift command takes no data and uses the operator password.
        array = ExchangeFrame(224u, OperatorPassword, new MemoryStream(), 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, StringTable.Get(-955242563)))
        {
            return;
        }

        // Bytes 6 and 7 of the response give the little-endian session number.
        resultExecute.SessionNumber = (int)ReadDecimal(array, 6, 2);
        GetCheckAndSession(resultExecute);
        // Reinitialises so that SessionOpen and the other cached values reflect the new shift.
        InitDevice(false, false);
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Same prelude as OpenShift, then command 65 with no data. A successful response is followed
    /// by GetCheckAndSession and a full reinitialisation, as in OpenShift.
    /// </summary>
    public override void ZReport(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute,
                                 bool cmdCloseComPort = false)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // Uses cancelCheck false, so a failure does not send 136.
        array = ExchangeFrame(65u, OperatorPassword, new MemoryStream(), 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, StringTable.Get(-955242563)))
        {
            return;
        }

        resultExecute.SessionNumber = (int)ReadDecimal(array, 6, 2);
        GetCheckAndSession(resultExecute);
        InitDevice(false, false);
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Unlike the other report methods, it has no status loop and sends no 136. It only writes the
    /// cashier name and sends command 64.
    /// </summary>
    public override void XReport(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // Status is Ok when the response has no error. No session or check data is filled in.
        byte[] array = ExchangeFrame(64u, OperatorPassword, new MemoryStream(), 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, "Ошибка снятия X-отчета:\r\n\r\n"))
        {
            return;
        }

        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Same prelude as RegisterCheck, then a single two-byte command.
    /// </summary>
    public override void OfdReport(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // 43536 is 0xAA10, so SendFrame sends it as the two bytes AA 10, and ExchangeFrame and
        // CheckResponseError read its status at index 2.
        array = ExchangeFrame(43536u, OperatorPassword, new MemoryStream(), 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, "Выполнение ОФД сверки:\r\n\r\n"))
        {
            return;
        }

        GetCheckAndSession(resultExecute);
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Performs no exchange and always reports the unsupported error with status Error.
    /// </summary>
    public override void OpenCashDrawer(NordeTo.Unit.DataCommand dataCommand,
                                        NordeTo.Unit.CommandResult resultExecute)
    {
        Error = NordeTo.Global.NameErrorType.notSuport;
        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Error;
    }

    /// <summary>
    /// Cash-in through command 199, with the same prelude as RegisterCheck.
    /// </summary>
    public override void DepositingCash(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        // Data is the amount in hundredths as 5 bytes, then byte 1 and byte 0. PaymentCash sends
        // the same frame with 0 as the first of those two bytes. For example, 500.00 becomes 50000
        // = 50 C3 00 00 00.
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(memoryStream);
        WriteDecimal(bw, dataCommand.Amount * 100m, 5);
        bw.Write((byte)1);
        bw.Write((byte)0);
        array = ExchangeFrame(199u, OperatorPassword, memoryStream, 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, StringTable.Get(-955242047)))
        {
            return;
        }

        GetCheckAndSession(resultExecute);
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Cash-out through the same command 199 frame as DepositingCash, differing only in the byte
    /// after the amount.
    /// </summary>
    public override void PaymentCash(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        byte[] array;
        for (;;)
        {
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            int num = array[14] & 15;
            if (num < 8 || num == 255)
            {
                break;
            }

            ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
        }

        if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
        {
            WriteTableField(2, cashierIndex, 2, dataCommand.CashierName, 0);
            if (CheckResponseError(resultExecute, null, portOpen, true, "Record cashier name error:\r\n\r\n"))
            {
                return;
            }
        }

        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(memoryStream);
        WriteDecimal(bw, dataCommand.Amount * 100m, 5);
        // This 0 is the only byte that differs from DepositingCash, which sends 1 here.
        bw.Write((byte)0);
        bw.Write((byte)0);
        array = ExchangeFrame(199u, OperatorPassword, memoryStream, 40000);
        if (CheckResponseError(resultExecute, array, portOpen, false, StringTable.Get(-955242047)))
        {
            return;
        }

        GetCheckAndSession(resultExecute);
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// No exchange happens when IsInit is already true. The width comes from the value InitDevice
    /// computed from the font query.
    /// </summary>
    public override void GetLineLength(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        // If InitDevice did not compute a width, the earlier value of PrintingWidth is returned.
        resultExecute.LineLength = Kkm.PrintingWidth;
        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Writes registration data into tables 8 and 100 and then sends one of four final commands
    /// chosen by RegKkmOfd.Command. Each field is written only when its input string is non-empty
    /// and the command is in that field's group. On success it builds resultExecute.URL from values
    /// read back from the device and refreshes all cached state.
    /// </summary>
    public override void KkmRegOfd(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        // Always performs a full initialisation, including ReadStatusOFD, so that SessionOpen is
        // current before the check below.
        InitDevice(true, false);
        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        // SessionOpen 2 or 3 comes from status nibbles 2, 8 or 3. In that case nothing is written,
        // and the method ends with status Error and its own message.
        if (SessionOpen == 2 || SessionOpen == 3)
        {
            resultExecute.Status = NordeTo.Unit.ExecuteStatus.Error;
            Error = "Фискальный режим.\r\n\r\nОперация невозможна";
            if (portOpen)
            {
                PortClose();
            }
        }
        else
        {
            // The name goes to table 100, row 1, field 8, which needs the admin password in
            // WriteTableField.
            if (dataCommand.CashierName != null && dataCommand.CashierName != string.Empty)
            {
                WriteTableField(100, 1, 8, dataCommand.CashierName, 0);
                if (CheckResponseError(resultExecute, null, portOpen, true, string.Empty))
                {
                    return;
                }
            }

            // Sets the date, time and date again, as in OpenShift, but sends all three frames
            // unconditionally and clears Error after each, so clock failures never stop
            // registration.
            DateTime now = DateTime.Now;
            byte[] array = ExchangeFrame(34u, AdminPassword,
                                    new MemoryStream(new byte[]
                                    {
                                        (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000)
                                    }), 40000);
            CheckResponseError(null, array, false, false, StringTable.Get(-955148171));
            this.Error = string.Empty;
            array = ExchangeFrame(33u, AdminPassword,
                             new MemoryStream(new byte[]
                                 { (byte)now.Hour, (byte)now.Minute, (byte)now.Second }), 40000);
            CheckResponseError(null, array, false, false, StringTable.Get(-955148171));
            this.Error = string.Empty;
            array = ExchangeFrame(35u, AdminPassword,
                             new MemoryStream(new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) }),
                             40000);
            CheckResponseError(null, array, false, false, StringTable.Get(-955148171));
            this.Error = string.Empty;
            // For RegOfd and RegOfdFn, the server address, URL and name are written into tables 8
            // and 100.
            if (dataCommand.RegKkmOfd.Command == "RegOfd" || dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                if (dataCommand.RegKkmOfd.UrlServerOfd != string.Empty)
                {
                    // Joined as host and port with a colon. For example, srv and 7779 become
                    // "srv:7779", which ReadStatusOFD splits back at the colon.
                    WriteTableField(8, 1, 1,
                             dataCommand.RegKkmOfd.UrlServerOfd + ":" + dataCommand.RegKkmOfd.PortServerOfd, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Ошибка записи адреса сервера ОФД:\r\n\r\n"))
                    {
                        return;
                    }
                }

                if (dataCommand.RegKkmOfd.UrlOfd != string.Empty)
                {
                    WriteTableField(8, 2, 1, dataCommand.RegKkmOfd.UrlOfd, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error writing URL OFD:\r\n\r\n"))
                    {
                        return;
                    }
                }

                if (dataCommand.RegKkmOfd.NameOFD != string.Empty)
                {
                    WriteTableField(100, 1, 13, dataCommand.RegKkmOfd.NameOFD, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error loading OFD name:\r\n\r\n"))
                    {
                        return;
                    }
                }
            }

            // Packs six flags into one byte: encryption 1, offline 2, automatic 4, service 8, BSO
            // 16, internet 32. For example, encryption plus internet gives 33. ReadStatusOFD
            // decodes field 5 with the same bits.
            int workModes = 0;
            workModes += (dataCommand.RegKkmOfd.EncryptionMode ? 1 : 0);
            workModes += (dataCommand.RegKkmOfd.OfflineMode ? 2 : 0);
            workModes += (dataCommand.RegKkmOfd.AutomaticMode ? 4 : 0);
            workModes += (dataCommand.RegKkmOfd.ServiceMode ? 8 : 0);
            workModes += (dataCommand.RegKkmOfd.BSOMode ? 16 : 0);
            workModes += (dataCommand.RegKkmOfd.InternetMode ? 32 : 0);
            // Only RegOfdFn writes the registration number and the organisation number and clears
            // field 14.
            if (dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                if (dataCommand.RegKkmOfd.RegNumber != string.Empty)
                {
                    WriteTableField(100, 1, 3, dataCommand.RegKkmOfd.RegNumber, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, StringTable.Get(-955241586)))
                    {
                        return;
                    }
                }

                if (dataCommand.RegKkmOfd.InnOrganization != string.Empty)
                {
                    WriteTableField(100, 1, 1, dataCommand.RegKkmOfd.InnOrganization, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error writing TIN:\r\n\r\n"))
                    {
                        return;
                    }
                }

                // Passing int 0 lets WriteTableField encode it with the byte width that table 1
                // gives for field 14.
                WriteTableField(100, 1, 14, 0, 0);
                if (CheckResponseError(resultExecute, null, portOpen,
                             false, "Ошибка очистки признака производства по подакцизным товарам:\r\n\r\n"))
                {
                    return;
                }
            }

            if (dataCommand.RegKkmOfd.Command == "RegOfd" || dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                if (dataCommand.RegKkmOfd.InnOfd != string.Empty)
                {
                    WriteTableField(100, 1, 9, dataCommand.RegKkmOfd.InnOfd, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, StringTable.Get(-955241586)))
                    {
                        return;
                    }
                }
            }

            // The first command name is compared against a table string. RegOfdFn also enters this
            // group.
            if (dataCommand.RegKkmOfd.Command == StringTable.Get(-955241643) || dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                if (dataCommand.RegKkmOfd.NameOrganization != string.Empty)
                {
                    WriteTableField(100, 1, 6, dataCommand.RegKkmOfd.NameOrganization, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error writing TIN:\r\n\r\n"))
                    {
                        return;
                    }
                }

                if (dataCommand.RegKkmOfd.AddressSettle != string.Empty)
                {
                    WriteTableField(100, 1, 7, dataCommand.RegKkmOfd.AddressSettle, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error writing settlement address:\r\n\r\n"))
                    {
                        return;
                    }
                }

                if (dataCommand.RegKkmOfd.PlaceSettle != string.Empty)
                {
                    WriteTableField(100, 1, 12, dataCommand.RegKkmOfd.PlaceSettle, 0);
                    if (CheckResponseError(resultExecute, null, portOpen, false, "Error during write settlement location:\r\n\r\n"))
                    {
                        return;
                    }
                }

                // TaxVariant holds comma-separated bit positions, and each position adds 1 shifted
                // left by that position. For example, "0,2" gives 1 + 4 = 5. An empty or blank
                // entry makes int.Parse throw. A repeated position adds twice, so "1,1" gives 4.
                string[] taxCodes = dataCommand.RegKkmOfd.TaxVariant.Split(new char[] { ',' });
                byte taxSystems = 0;
                foreach (string taxCode in taxCodes)
                {
                    taxSystems += (byte)(1 << int.Parse(taxCode));
                }

                // The byte is encoded by the field type read from table 1.
                WriteTableField(100, 1, 4, taxSystems, 0);
                if (CheckResponseError(resultExecute, null, portOpen, false, "Ошибка записи системы налогообложения:\r\n\r\n"))
                {
                    return;
                }
            }

            // The mode byte is written only for RegOfdGeneralData and RegOfdFn.
            if (dataCommand.RegKkmOfd.Command == "RegOfdGeneralData" || dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                WriteTableField(100, 1, 5, (byte)workModes, 0);
                if (CheckResponseError(resultExecute, null, portOpen, false, StringTable.Get(-955147699)))
                {
                    return;
                }
            }

            // Final command: RegOfdFn gives 0xAA00, RegOfdFnClear gives 0xAA20, RegOfdData gives
            // 0xAA01, and any other command gives 0xAA02. BuildErrorMessage adds extra text for
            // error 51 on 0xAA00 and 0xAA01.
            if (dataCommand.RegKkmOfd.Command == "RegOfdFn")
            {
                array = ExchangeFrame(43520u, AdminPassword, new MemoryStream(), 40000);
            }
            else if (dataCommand.RegKkmOfd.Command == "RegOfdFnClear")
            {
                array = ExchangeFrame(43552u, AdminPassword, new MemoryStream(), 40000);
            }
            else if (dataCommand.RegKkmOfd.Command == "RegOfdData")
            {
                array = ExchangeFrame(43521u, AdminPassword, new MemoryStream(), 40000);
            }
            else
            {
                array = ExchangeFrame(43522u, AdminPassword, new MemoryStream(), 40000);
            }

            // On failure, status is already Error. The full reinitialisation only refreshes the
            // cached state.
            if (CheckResponseError(resultExecute, array, portOpen, false, "Ошибка записи данных в ККТ:\r\n\r\n"))
            {
                InitDevice(true, false);
            }
            else
            {
                // Any exception while reading back the document, such as an out-of-range date,
                // replaces the URL with a fixed fallback. Initialisation still runs afterwards.
                try
                {
                    uint documentNumber = 0u;
                    // Bytes 3 to 6 give the document number. It stays 0 if the exchange fails or
                    // the response is shorter than 7 bytes.
                    array = ExchangeFrame(43537u, OperatorPassword, new MemoryStream(), 40000);
                    // array.Length >= 7 guarantees that bytes 3 to 6 exist before they are read.
                    if (!CheckResponseError(null, array, false, false, string.Empty) && array.Length >= 7)
                    {
                        documentNumber = (uint)ReadDecimal(array, 3, 4);
                    }

                    MemoryStream memoryStream = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(memoryStream);
                    WriteDecimal(bw, documentNumber, 4);
                    // Selects the document by number. The two reads below run only if this
                    // succeeds.
                    array = ExchangeFrame(43541u, OperatorPassword, memoryStream, 40000);
                    if (!CheckResponseError(null, array, false, false, string.Empty))
                    {
                        uint fiscalSign = 0u;
                        DateTime documentDate = DateTime.MinValue;
                        memoryStream = new MemoryStream();
                        bw = new BinaryWriter(memoryStream);
                        // The value read with 1077 becomes fiscalSign, taken from bytes 3 to 6.
                        WriteDecimal(bw, 1077m, 4);
                        array = ExchangeFrame(43542u, OperatorPassword, memoryStream, 40000);
                        if (!CheckResponseError(null, array, false, false, string.Empty))
                        {
                            fiscalSign = (uint)ReadDecimal(array, 3, 4);
                        }

                        Error = string.Empty;
                        Kkm.OFD_DateErrorDoc = default(DateTime);
                        memoryStream = new MemoryStream();
                        bw = new BinaryWriter(memoryStream);
                        // The value read with 1012 gives the date: byte 3 is the day, 4 the month,
                        // 5 the year minus 2000, 8 the hour and 7 the minute.
                        WriteDecimal(bw, 1012m, 4);
                        array = ExchangeFrame(43542u, OperatorPassword, memoryStream, 40000);
                        if (!CheckResponseError(null, array, false, false, string.Empty))
                        {
                            // An invalid month or day throws here, which sends control to the
                            // catch below.
                            documentDate = new DateTime(2000 + array[5], array[4], array[3], array[8], array[7], 0);
                        }

                        Error = string.Empty;
                        // Joins the date as yyyy-MM-dd, the number and the sign, each padded to at
                        // least six digits with two table strings between them. For example,
                        // number 42 becomes "000042".
                        resultExecute.URL = "http://service.ofd1.ru/?TOKEN=" + documentDate.ToString("yyyy-MM-dd") +
                                            StringTable.Get(-955241322) + documentNumber.ToString("000000") +
                                            StringTable.Get(-955241339) + fiscalSign.ToString("000000");
                    }
                    else
                    {
                        Error = string.Empty;
                    }
                }
                catch (Exception)
                {
                    // Reached on any exception from the read-back steps, with status still set to
                    // Ok further down.
                    resultExecute.URL = "http://service.ofd1.ru";
                }

                InitDevice(true, false);
                ReadStatusOFD(true, false, false);
                if (portOpen)
                {
                    PortClose();
                }

                resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
            }
        }
    }

    /// <summary>
    /// Reads the three names from table 5 rows 2 to 4, lets the base class fill the common info,
    /// then adds the session state and the cash balance. Failed table reads give empty strings.
    /// </summary>
    public override void GetDataKKT(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult resultExecute)
    {
        Error = string.Empty;
        bool portOpen = false;
        if (!IsInit)
        {
            InitDevice(false, false);
        }

        if (CheckResponseError(resultExecute, null, portOpen, false, string.Empty))
        {
            return;
        }

        // OFD data is loaded only once, because ReadStatusOFD with FullInit sets IsInitOfd.
        if (!IsInitOfd)
        {
            ReadStatusOFD(true, false, false);
        }

        // Table 5 rows 2, 3 and 4, field 1. ReadTableField returns an empty string on failure, so
        // Trim always gets a string.
        Kkm.LessType1 = ReadTableField(5, 2, 1, typeof(string), 0);
        Kkm.LessType2 = ReadTableField(5, 3, 1, typeof(string), 0);
        Kkm.LessType3 = ReadTableField(5, 4, 1, typeof(string), 0);
        Kkm.LessType1 = Kkm.LessType1.Trim();
        Kkm.LessType2 = Kkm.LessType2.Trim();
        Kkm.LessType3 = Kkm.LessType3.Trim();
        // Runs after the names are read, so the base class sees them in Kkm.
        base.GetDataKKT(dataCommand, resultExecute);
        GetCheckAndSession(resultExecute);
        resultExecute.Info.SessionState = SessionOpen;
        // Requests register 1. A failure leaves BalanceCash untouched and is cleared below.
        byte[] array = ExchangeFrame(26u, OperatorPassword, new MemoryStream(new byte[] { 1 }), 40000);
        if (!CheckResponseError(null, array, false, false, string.Empty))
        {
            // Bytes 3 to 8 hold a little-endian amount in hundredths. For example, 10 27 00 00 00
            // 00 = 10000, which becomes 100.00.
            decimal num = ReadDecimal(array, 3, 6);
            resultExecute.Info.BalanceCash = num / 100m;
        }

        Error = string.Empty;
        if (portOpen)
        {
            PortClose();
        }

        resultExecute.Status = NordeTo.Unit.ExecuteStatus.Ok;
    }

    /// <summary>
    /// Probes a link with a fresh driver: the socket path when ipAddress is not empty, otherwise
    /// the serial path. It returns true only if the status exchange has no transport error and a
    /// zero status byte.
    /// </summary>
    public static bool CheckConnection(string ipAddress, string port, string portName)
    {
        // The temporary driver is built without settings, so only the fields set below configure
        // its port.
        KktDriver driver = new KktDriver(null, 0);
        driver.OperatorPassword = "11111111";
        // A null ipAddress is not equal to string.Empty, so it also takes the socket path.
        if (ipAddress != string.Empty)
        {
            driver.state.kind = SerialSocketPort.PortState.PortKind.Socket;
            driver.state.ipAddress = ipAddress;
            driver.state.port = port;
        }
        else
        {
            driver.state.kind = SerialSocketPort.PortState.PortKind.Serial;
            driver.state.portName = portName;
        }

        bool result = false;
        // The probe uses AdminPassword and a 200 ms timeout, so an unresponsive device fails
        // quickly.
        byte[] array = driver.ExchangeFrame(17u, driver.AdminPassword, new MemoryStream(), 200);
        // With a null resultExecute, the message is not wrapped and no status is set.
        if (!driver.CheckResponseError(null, array, false, false, "Провал проверки на соотвествие пароля"))
        {
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Fills the Kkm descriptor from three independent stages: table fields and status,
    /// registration info, and FFD version. Each stage has its own try, so an exception in one skips
    /// only the rest of that stage. With FullInit it also decodes the tax, server and mode fields
    /// and sets IsInitOfd.
    /// </summary>
    public override void ReadStatusOFD(bool FullInit = false, bool ReadInfoReg = false, bool NoInit = false)
    {
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(memoryStream);
        byte[] array = null;
        Error = string.Empty;
        bool portOpen = false;
        // The empty catch of this stage also swallows early returns' side effects, so a failure
        // here still lets the next two stages run.
        try
        {
            // Table 100 row 1 field 16 and table 8 row 2 field 1 are read on every call, even
            // without FullInit.
            Kkm.Fn_Number = ReadTableField(100, 1, 16, typeof(string), 0);
            Kkm.UrlOfd = ReadTableField(8, 2, 1, typeof(string), 0);
            if (FullInit)
            {
                Kkm.TaxVariant = string.Empty;
                // Decodes bits 0 to 5 into a comma list, the inverse of the packing in KkmRegOfd.
                // For example, 5 gives "0,2".
                byte taxSystems = ReadTableField(100, 1, 4, typeof(byte), 0);
                int i;
                for (i = 0; i <= 5; i++)
                {
                    if ((taxSystems >> i & 1) == 1)
                    {
                        if (Kkm.TaxVariant != string.Empty)
                        {
                            Kkm.TaxVariant += ",";
                        }

                        Kkm.TaxVariant += i.ToString();
                    }
                }

                string ofdServer = ReadTableField(8, 1, 1, typeof(string), 0).ToString();
                // "srv:7779" gives the host srv and port 7779. A string without a colon becomes
                // the host with an empty port. Anything after a second colon is dropped.
                string[] parts = ofdServer.Split(new char[] { ':' });
                if (parts.Length >= 2)
                {
                    Kkm.UrlServerOfd = parts[0];
                    Kkm.PortServerOfd = parts[1];
                }
                else
                {
                    Kkm.UrlServerOfd = ofdServer;
                    Kkm.PortServerOfd = string.Empty;
                }

                Kkm.RegNumber = ReadTableField(100, 1, 3, typeof(string), 0).ToString();
                Kkm.InnOfd = ReadTableField(100, 1, 9, typeof(string), 0).ToString();
                Kkm.AddressSettle = ReadTableField(100, 1, 7, typeof(string), 0).ToString();
                Kkm.PlaceSettle = ReadTableField(100, 1, 12, typeof(string), 0).ToString();
                // The bits are decoded with the same weights that KkmRegOfd packs.
                byte workModes = ReadTableField(100, 1, 5, typeof(byte), 1);
                Kkm.EncryptionMode = (workModes & 1) == 1;
                Kkm.OfflineMode = (workModes & 2) == 2;
                Kkm.AutomaticMode = (workModes & 4) == 4;
                Kkm.InternetMode = (workModes & 32) == 32;
                Kkm.BSOMode = (workModes & 16) == 16;
                Kkm.ServiceMode = (workModes & 8) == 8;
                Kkm.NameOFD = ReadTableField(100, 1, 13, typeof(string), 0).ToString();
                IsInitOfd = true;
            }

            // A status failure returns and leaves every FN field below unchanged. The stages after
            // this try still run.
            array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (CheckResponseError(null, array, portOpen, false, "Getting Kkm status error:\r\n\r\n"))
            {
                return;
            }

            // FN status is the low nibble of byte 15, and this code treats only status 3 as
            // fiscal.
            Kkm.FN_Status = (byte)(array[15] & 15);
            Kkm.FN_IsFiscal = (Kkm.FN_Status == 3);
            // Bytes 17, 18 and 19 are the day, month and year minus 2000. A zero year byte leaves
            // FN_DateEnd unchanged.
            if (array[19] != 0)
            {
                Kkm.FN_DateEnd = new DateTime(2000 + array[19], array[18], array[17]);
            }

            // Bit 2 of byte 20 sets the memory flag.
            Kkm.FN_MemOverflowl = ((array[20] & 4) == 4);
            Kkm.OFD_DateErrorDoc = default(DateTime);
            Kkm.OFD_NumErrorDoc = 0;
            if (Kkm.FN_IsFiscal)
            {
                // Runs only for a fiscal FN, after the error-document fields have been reset to
                // zero above.
                array = ExchangeFrame(43540u, OperatorPassword, new MemoryStream(), 40000);
                if (CheckResponseError(null, array, portOpen,
                             false, "Check again FN Status:\r\n\r\n"))
                {
                    return;
                }

                // Bytes 3 to 6 give the count, and bytes 9 to 13 give the day, month, year, hour
                // and minute of the document.
                Kkm.OFD_NumErrorDoc = (int)ReadDecimal(array, 3, 4);
                if (array[11] != 0)
                {
                    Kkm.OFD_DateErrorDoc = new DateTime(2000 + array[11], array[10], array[9], array[12], array[13],
                                                        0);
                }

                // Dates past 2220, that is year bytes above 220, are discarded and reset to the
                // default.
                if (Kkm.OFD_DateErrorDoc > new DateTime(2220, 1, 1))
                {
                    Kkm.OFD_DateErrorDoc = default(DateTime);
                }
            }
        }
        catch
        {
        }

        // The registration stage reads its values from fixed offsets in the 0xAA03 response.
        try
        {
            Error = string.Empty;
            array = ExchangeFrame(43523u, AdminPassword, new MemoryStream(), 40000);
            if (!CheckResponseError(null, array, false, false, string.Empty))
            {
                uint documentNumber = 1u;
                uint fiscalSign = 0u;
                DateTime registrationDate = DateTime.MinValue;
                Error = string.Empty;
                // Bytes 3 to 7 give the day, month, year, hour and minute. Bytes 43 to 46 give the
                // document number and bytes 47 to 50 the sign, all little-endian.
                registrationDate = new DateTime(2000 + array[5], array[4], array[3], array[6], array[7], 0);
                fiscalSign = (uint)ReadDecimal(array, 47, 4);
                documentNumber = (uint)ReadDecimal(array, 43, 4);
                Kkm.InfoRegKkt = "http://service.ofd1.ru/?TOKEN=" + registrationDate.ToString("yyyy-MM-dd") +
                                 StringTable.Get(-955241322) + documentNumber.ToString("000000") +
                                 StringTable.Get(-955241339) + fiscalSign.ToString("000000");
                // Overwrites the FN_DateEnd read from status with the registration date plus 13
                // months; for example, a registration in January gives February of the next year.
                Kkm.FN_DateEnd = registrationDate.AddMonths(13);
            }
            else
            {
                Error = string.Empty;
            }
        }
        catch (Exception)
        {
            // Any exception in this stage, such as a short response or an invalid date, sets this
            // marker.
            Kkm.InfoRegKkt = "NotReploc";
        }

        // Selects document 1, then reads byte 3 of the 1189 value as the FFD version.
        try
        {
            memoryStream = new MemoryStream();
            bw = new BinaryWriter(memoryStream);
            WriteDecimal(bw, decimal.One, 4);
            array = ExchangeFrame(43541u, OperatorPassword, memoryStream, 40000);
            if (!CheckResponseError(null, array, false, false, string.Empty))
            {
                Kkm.OFD_DateErrorDoc = default(DateTime);
                memoryStream = new MemoryStream();
                bw = new BinaryWriter(memoryStream);
                WriteDecimal(bw, 1189m, 4);
                array = ExchangeFrame(43542u, OperatorPassword, memoryStream, 40000);
                if (!CheckResponseError(null, array, false, false, string.Empty))
                {
                    Kkm.FfdVersion = array[3];
                }
                else
                {
                    // A failed read of that value sets version 2.
                    Kkm.FfdVersion = 2;
                }

                Error = string.Empty;
            }
            else
            {
                Error = string.Empty;
            }
        }
        catch (Exception)
        {
            // The marker is set only if the registration stage left InfoRegKkt empty.
            if (Kkm.InfoRegKkt == string.Empty)
            {
                Kkm.InfoRegKkt = "NotReploc";
            }
        }

        if (portOpen)
        {
            PortClose();
        }
    }

    /// <summary>
    /// Fixed values with no device exchange. Callers that read SessionNumber before calling this
    /// get it reset to 0.
    /// </summary>
    public override void GetCheckAndSession(NordeTo.Unit.CommandResult resultExecute)
    {
        resultExecute.CheckNumber = 65535;
        resultExecute.SessionNumber = 0;
    }

    /// <summary>
    /// Only BarcodeType EAN13 is sent. Other types and any exception, such as a non-numeric barcode
    /// in long.Parse, return true without sending anything.
    /// </summary>
    public bool SendBarcode(NordeTo.Unit.DataCommand.PrintBarcode dataCommand)
    {
        MemoryStream memoryStream = null;
        BinaryWriter binaryWriter = null;
        byte[] array = null;
        try
        {
            if (dataCommand.BarcodeType == "EAN13")
            {
                memoryStream = new MemoryStream();
                binaryWriter = new BinaryWriter(memoryStream);
                // The digits are parsed as a number and sent as its low 5 little-endian bytes.
                WriteDecimal(binaryWriter, long.Parse(dataCommand.Barcode), 5);
                array = ExchangeFrame(194u, AdminPassword, memoryStream, 40000);
                if (CheckResponseError(null, array, false, false, "Error printing barcode:\r\n\r\n"))
                {
                    return false;
                }
            }
        }
        catch (Exception)
        {
        }

        return true;
    }

    /// <summary>
    /// Reads one table cell with command 0xAA1F using the operator password. The request is table
    /// byte, row as 2 little-endian bytes, and field byte. For example, table 100 row 1 field 16 is
    /// sent as 64 01 00 10.
    /// </summary>
    public dynamic ReadTableField(int table, int row, int field, Type type, int typevar)
    {
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
        binaryWriter.Write((byte)table);
        binaryWriter.Write((short)row);
        binaryWriter.Write((byte)field);
        // The value starts at byte 4 of the response. typevar does not affect the result.
        byte[] array = ExchangeFrame(43551u, OperatorPassword, memoryStream, 40000);
        if (!CheckResponseError(null, array, false, false, "Getting field (table.row.field) Kkm status error:\r\n\r\n"))
        {
            // Numbers are read little-endian with the width of the requested type. A string runs
            // from byte 4 to its first NUL.
            if (type == typeof(byte))
            {
                return (byte)ReadDecimal(array, 4, 1);
            }

            if (type == typeof(short))
            {
                return (short)ReadDecimal(array, 4, 2);
            }

            if (type == typeof(int))
            {
                return (int)ReadDecimal(array, 4, 4);
            }

            if (type == typeof(string))
            {
                return ReadString(array, 4, 0, true);
            }

            if (type == typeof(byte[]))
            {
                return array;
            }
        }

        // On failure it returns the zero or empty value of the requested type. The result is
        // dynamic, so the caller's variable must match the requested type or the assignment throws
        // at runtime.
        if (type == typeof(byte))
        {
            return (byte)0;
        }

        if (type == typeof(short))
        {
            return (short)0;
        }

        if (type == typeof(int))
        {
            return 0;
        }

        if (type == typeof(string))
        {
            return string.Empty;
        }

        if (type == typeof(byte[]))
        {
            return new byte[0];
        }

        // Returned for any type not listed above.
        return null;
    }

    /// <summary>
    /// Writes one table cell with command 0xAA1E. The value encoding follows the field type in
    /// table 1: row TableRows[table], field 4 plus field.
    /// </summary>
    public bool WriteTableField(int table, int row, int field, dynamic data, int length)
    {
        // Type 1 means 1 byte, 2 means 2 bytes and 3 means 4 bytes. Types 0 and 4 are strings. Any
        // other type gets width 0.
        byte b = ReadTableField(1, TableRows[table], 4 + field, typeof(byte), 0);
        int num = 0;
        switch (b)
        {
            case 1:
                num = 1;
                break;
            case 2:
                num = 2;
                break;
            case 3:
                num = 4;
                break;
        }

        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
        // Frame: table, row as 2 little-endian bytes, field, type byte, then the value.
        binaryWriter.Write((byte)table);
        binaryWriter.Write((short)row);
        binaryWriter.Write((byte)field);
        binaryWriter.Write(b);
        // For numeric types, only byte or int data is encoded. Data of any other runtime type, or
        // width 0, adds no value bytes.
        if (b != 4 && b != 0)
        {
            if (data.GetType() == typeof(byte))
            {
                WriteDecimal(binaryWriter, data, (byte)num);
            }
            else if (data.GetType() == typeof(int))
            {
                WriteDecimal(binaryWriter, data, (byte)num);
            }
        }
        else if (b == 4 || b == 0)
        {
            // Non-string data is converted with ToString for string fields. With length 0, the
            // text is sent at its own length.
            if (data.GetType() != typeof(string))
            {
                WriteString(binaryWriter, data.ToString(), length, 0);
            }
            else
            {
                WriteString(binaryWriter, data, length, 0);
            }
        }

        byte[] cmdData;
        // Table 100 writes use the admin password; all other tables use the operator password.
        if (table == 100)
        {
            cmdData = ExchangeFrame(43550u, AdminPassword, memoryStream, 40000);
        }
        else
        {
            cmdData = ExchangeFrame(43550u, OperatorPassword, memoryStream, 40000);
        }

        // The error message is built here. Callers only check Error or the returned bool.
        if (CheckResponseError(null, cmdData, false, false, "Write KKT field error:\r\n\r\n"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads count bytes from index as an unsigned little-endian number. For example, 10 27 gives
    /// 16 + 39 × 256 = 10000. An index past the array end throws IndexOutOfRangeException.
    /// </summary>
    public decimal ReadDecimal(byte[] inBuffer, byte index, byte count)
    {
        decimal num = default(decimal);
        decimal num2 = decimal.One;
        // The weight grows by 256 per byte, so the first byte is the least significant.
        for (int i = index; i < index + count; i++)
        {
            num += (decimal)inBuffer[i] * num2;
            num2 *= 256m;
        }

        return num;
    }

    /// <summary>
    /// Decodes code page 1251 bytes. count 0 means "to the end of the buffer".
    /// </summary>
    public string ReadString(byte[] inBuffer, byte index, int count, bool trimTrail)
    {
        if (count == 0)
        {
            count = inBuffer.Length - index;
        }

        // new char[1] holds a single NUL, so trailing NULs are removed.
        string text = encoding.GetString(inBuffer, index, count).TrimEnd(new char[1]);
        // With trimTrail, text after the first NUL is also cut. For example, bytes A B 00 C D give
        // "AB".
        if (trimTrail && text.IndexOf('\0') != -1)
        {
            text = text.Substring(0, text.IndexOf('\0'));
        }

        return text;
    }

    /// <summary>
    /// Converts to long, dropping any fraction toward zero; values outside the long range throw
    /// OverflowException. It then writes the first len bytes of the long's little-endian form. For
    /// example, 1500 with len 5 gives DC 05 00 00 00. A negative value sends its two's-complement
    /// low bytes, and len above 8 throws.
    /// </summary>
    public void WriteDecimal(BinaryWriter bw, decimal num, byte len)
    {
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
        binaryWriter.Write((long)num);
        byte[] array = memoryStream.ToArray();
        // The first len bytes are the least significant ones, because BinaryWriter always writes
        // little-endian.
        for (int i = 0; i < len; i++)
        {
            bw.Write(array[i]);
        }
    }

    /// <summary>
    /// Writes str cut to len characters and then fills with fillByte up to len. For example, "ABC"
    /// with len 5 and fill 0 gives 41 42 43 00 00. A null str throws.
    /// </summary>
    public void WriteString(BinaryWriter bw, string str, int len, byte fillByte)
    {
        // len 0 means the exact length of the text, with no cut and no padding.
        if (len == 0)
        {
            len = str.Length;
        }

        if (str.Length > len)
        {
            str = str.Substring(0, len);
        }

        // Code page 1251 maps each character to one byte, so the byte count equals the character
        // count.
        byte[] bytes = encoding.GetBytes(str);
        for (int i = 0; i < str.Length; i++)
        {
            bw.Write(bytes[i]);
        }

        for (int j = bytes.Length; j < len; j++)
        {
            bw.Write(fillByte);
        }
    }

    /// <summary>
    /// Performs one full command round trip and returns the response payload, or an empty array
    /// when Error is set. A response whose status byte is 80 is retried up to 50 more times with a
    /// 100 ms pause, so the pauses add up to at most about 5 seconds.
    /// </summary>
    public byte[] ExchangeFrame(uint cmd, string password, MemoryStream data, int timeout)
    {
        byte[] array;
        int num = 0;
        // Each pass reopens the port, because the finally block below closes it after every
        // exchange.
        for (;;)
        {
            bool flag = false;
            int i = 0;
            // Up to 10 open attempts. Error is cleared before each, so only the last attempt's
            // error remains.
            for (; i < 10; i++)
            {
                Error = string.Empty;
                flag = PortOpen();
                if (flag)
                {
                    break;
                }
            }

            // i counts failed attempts and is 10 when every attempt failed. The count is logged
            // only when it is above zero.
            if (i > 0)
            {
                log.WriteError(StringTable.Get(-955146886) + i.ToString());
            }

            // An error left by the last open attempt ends the exchange with an empty array.
            if (Error != string.Empty)
            {
                return new byte[0];
            }

            array = null;
            try
            {
                // The caller's timeout applies to waiting for the response. SendFrame sets its own
                // 500 ms timeouts in between.
                SetReadTimeout(timeout);
                SendFrame(cmd, password, data);
                if (Error != string.Empty)
                {
                    return new byte[0];
                }

                array = ReadResponse(timeout);
                if (Error != string.Empty)
                {
                    return new byte[0];
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown with only the message text built by GetErrorMessagee.
                throw new Exception(NordeTo.Global.GetErrorMessagee(ex));
            }
            finally
            {
                // The port is closed only if this pass opened it.
                if (flag)
                {
                    PortClose();
                }
            }

            // One-byte commands carry their status at index 1 and two-byte commands at index 2. A
            // shorter response leaves 0, which ends the loop.
            byte b = 0;
            if (cmd <= 255u)
            {
                if (array.Length >= 2)
                {
                    b = array[1];
                }
            }
            else if (array.Length >= 3)
            {
                b = array[2];
            }

            // Stops on any status other than 80, or once 50 retries have been used.
            if (b != 80 || num >= 50)
            {
                break;
            }

            num++;
            Thread.Sleep(100);
        }

        return array;
    }

    /// <summary>
    /// Builds the frame and writes it. On the serial link it adds STX and an XOR checksum, clears
    /// pending input and waits for ACK 6. For example, command 17 with password "30" and no data
    /// gives 02 05 11 1E 00 00 00 0A: 5 is the length, and 0A is 05 XOR 11 XOR 1E.
    /// </summary>
    public bool SendFrame(uint cmd, string password, MemoryStream data)
    {
        bool result;
        try
        {
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            int num = 0;
            // A null password sends no password bytes. An empty password leaves num at 0 but still
            // sends four zero bytes, because only null changes the length and layout.
            if (password != string.Empty && password != null)
            {
                try
                {
                    num = int.Parse(password);
                }
                catch
                {
                    Error = "Password must be integer";
                    result = false;
                    return result;
                }
            }

            Error = string.Empty;
            // Only the serial frame starts with STX, byte 2.
            if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
            {
                binaryWriter.Write((byte)2);
            }

            // The length byte counts the command bytes, 4 password bytes when present, and the
            // data.
            if (cmd <= 255u)
            {
                binaryWriter.Write((byte)(1 + ((password != null) ? 4 : 0) + data.Length));
                binaryWriter.Write((byte)cmd);
            }
            else
            {
                // Two-byte commands are written high byte first. Bits above 16 are masked off.
                binaryWriter.Write((byte)(2 + ((password != null) ? 4 : 0) + data.Length));
                binaryWriter.Write((byte)((cmd & 65280u) >> 8));
                binaryWriter.Write((byte)(cmd & 255u));
            }

            // The password is written as a 4-byte little-endian int.
            if (password != null)
            {
                binaryWriter.Write(num);
            }

            binaryWriter.Write(data.ToArray());
            // The checksum is the XOR of every byte after STX, which ReadResponse checks the same
            // way.
            if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
            {
                byte[] array = memoryStream.ToArray();
                int num2 = 0;
                for (int i = 1; i < array.Length; i++)
                {
                    num2 ^= (int)array[i];
                }

                binaryWriter.Write((byte)num2);
            }

            byte b = 0;
            // Short timeouts for the handshake. ReadResponse later sets the caller's timeout
            // again.
            SetReadTimeout(500);
            SetWriteTimeout(500);
            // Reads and discards stale input until a read throws. If anything was read, it sends
            // ACK 6 so the device drops that message before the new frame goes out.
            if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
            {
                int num3 = 0;
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                try
                {
                    for (;;)
                    {
                        b = ReadByteWithTimeout(true);
                        num3++;
                        stringBuilder.Append(b.ToString("X2"));
                        stringBuilder.Append(' ');
                    }
                }
                catch (Exception)
                {
                    // num3 counts the stale bytes read.
                    if (num3 > 0)
                    {
                        WriteBytes(new byte[] { 6 }, 0, 1);
                    }

                    b = 0;
                }
            }

            // The socket link gets the bare frame with no STX, checksum or ACK wait.
            WriteBytes(memoryStream.ToArray(), 0, (int)memoryStream.Length);
            if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
            {
                try
                {
                    b = ReadByteWithTimeout(false);
                }
                catch (Exception)
                {
                    b = 0;
                }

                // On the serial link, any reply other than ACK 6, including a timeout, fails the
                // send.
                if (b != 6)
                {
                    Error = "Error directing confirmation command";
                    log.WriteError(Error);
                    result = false;
                    return result;
                }
            }
        }
        catch
        {
            // Any exception while building or writing the frame ends here. When
            // SetNotActiveOnError is on, it clears IsInit so the next operation reinitialises.
            Error = "Error writing data to port";
            log.WriteError(Error);
            if (NordeTo.Global.Settings.SetNotActiveOnError)
            {
                IsInit = false;
            }

            result = false;
            return result;
        }

        return true;
    }

    /// <summary>
    /// Reads one response and returns its payload without STX, length or checksum, so index 0 is
    /// the first byte after the length. On any failure it returns the bytes gathered so far with
    /// Error set, and ExchangeFrame then replaces them with an empty array.
    /// </summary>
    public byte[] ReadResponse(int timeout)
    {
        Error = string.Empty;
        byte b = 0;
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
        SetReadTimeout(timeout);
        SetWriteTimeout(500);
        // The serial link first waits for STX, byte 2, within the caller's timeout.
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
        {
            try
            {
                b = ReadByteWithTimeout(false);
            }
            catch (Exception)
            {
                Error = "Error waiting for message confirmation";
                log.WriteError(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }

                return memoryStream.ToArray();
            }
            // A first byte other than STX fails the read.
            if (b != 2)
            {
                Error = "Error confirming message";
                log.WriteError(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }

                return memoryStream.ToArray();
            }
        }

        byte b2;
        // The length byte is also waited for with the caller's timeout.
        try
        {
            b2 = ReadByteWithTimeout(false);
        }
        catch (Exception ex)
        {
            Error = "Error receiving the beginning of the response message |" + ex.Message;
            log.WriteError(Error);
            if (NordeTo.Global.Settings.SetNotActiveOnError)
            {
                IsInit = false;
            }

            return memoryStream.ToArray();
        }
        // Once the length is known, each payload byte must arrive within 500 ms.
        SetReadTimeout(500);
        for (int i = 0; i < (int)b2; i++)
        {
            try
            {
                b = ReadByteWithTimeout(false);
            }
            catch (Exception)
            {
                Error = "Error receiving response message";
                log.WriteError(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }

                return memoryStream.ToArray();
            }
            binaryWriter.Write(b);
        }

        // On the serial link, a final checksum byte follows the payload.
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial)
        {
            try
            {
                b = ReadByteWithTimeout(false);
            }
            catch (Exception)
            {
                Error = "Error reading response message LRC";
                log.WriteError(Error);
                if (NordeTo.Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }

                return memoryStream.ToArray();
            }

            byte[] array = memoryStream.ToArray();
            // The checksum is the XOR of the length byte and every payload byte.
            int num = 0 ^ (int)b2;
            for (int j = 0; j < array.Length; j++)
            {
                num ^= (int)array[j];
            }

            // A match is acknowledged with ACK 6.
            if ((byte)num == b)
            {
                byte[] array2 = new byte[] { 6 };
                WriteBytes(array2, 0, 1);
            }
            else
            {
                // On a mismatch no ACK is sent and Error is set. The payload is still returned,
                // but ExchangeFrame discards it because Error is set.
                Error = "Error decoding LRC";
                log.WriteError(Error);
            }
        }

        return memoryStream.ToArray();
    }

    /// <summary>
    /// Port kind None fails with a logged table message instead of calling the base class.
    /// </summary>
    public override bool PortOpen()
    {
        if (state.kind == SerialSocketPort.PortState.PortKind.None)
        {
            Error = StringTable.Get(-955236885);
            log.WriteError(Error);
            return false;
        }

        return base.PortOpen();
    }

    /// <summary>
    /// Port kind None fails in the same way, so PortClose also sets Error.
    /// </summary>
    public override bool PortClose()
    {
        if (state.kind == SerialSocketPort.PortState.PortKind.None)
        {
            Error = StringTable.Get(-955236885);
            log.WriteError(Error);
            return false;
        }

        return base.PortClose();
    }

    /// <summary>
    /// Returns true when the last exchange failed and sets resultExecute.Status to Error when
    /// resultExecute is given. A pending Error is checked first; otherwise the status byte in
    /// result is checked. A null result means only Error is checked.
    /// </summary>
    public bool CheckResponseError(NordeTo.Unit.CommandResult resultExecute, byte[] result, bool portOpen, bool cancelCheck, string errorMessage)
    {
        // Transport errors come first. The message is wrapped with errorMessage only when
        // resultExecute is given.
        if (Error != string.Empty)
        {
            // With cancelCheck, command 136 is sent. Error is saved and restored around it,
            // because ExchangeFrame clears Error and would otherwise erase the original message.
            if (cancelCheck)
            {
                string error = Error;
                Error = string.Empty;
                ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
                Error = error;
            }

            if (portOpen)
            {
                PortClose();
            }

            if (resultExecute != null)
            {
                resultExecute.Status = NordeTo.Unit.ExecuteStatus.Error;
                Error = errorMessage + "Response Error:\r\n\r\n" + Error + "\r\n\r\nSee Console-Log\r\n";
            }

            return true;
        }

        // A null result with no pending Error counts as success.
        if (result == null)
        {
            return false;
        }

        // A first byte of 0, 170 or 255 marks a two-byte command echo, so the status moves to
        // index 2. For example, AA 10 33 gives status 0x33 = 51, while 8D 00 gives status 0, which
        // is success.
        int num = 1;
        if (result != null && (result[0] == 255 || result[0] == 0 || result[0] == 170))
        {
            num = 2;
        }

        // A non-zero status builds the message first, then cancels if asked, keeping that message.
        if (result != null && result[num] != 0)
        {
            BuildErrorMessage(result[num], errorMessage, result);
            if (cancelCheck)
            {
                string error2 = Error;
                Error = string.Empty;
                ExchangeFrame(136u, OperatorPassword, new MemoryStream(), 40000);
                Error = error2;
            }

            if (portOpen)
            {
                PortClose();
            }

            if (resultExecute != null)
            {
                resultExecute.Status = NordeTo.Unit.ExecuteStatus.Error;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds Error from errorMessage, table strings, the numeric code, a text for the code, and
    /// detail text. It always returns true. Codes not listed get the unknown-error text.
    /// </summary>
    public bool BuildErrorMessage(byte errorCode, string errorMessage, byte[] result)
    {
        string text = "Неизвестная ошибка";
        switch (errorCode)
        {
            case 0:
                text = "Нет связи с ККМ";
                break;
            case 1:
                text = "Неверный пароль";
                break;
            case 2:
                text = "Неверная команда";
                break;
            case 3:
                text = "Ошибка формата данных";
                break;
            case 4:
                text = "Неверное состояние ККМ";
                break;
            case 5:
                text = "Недопустимое значение";
                break;
            case 6:
                text = "Переполнение";
                break;
            case 7:
                text = "Ошибка в ПЗУ";
                break;
            case 8:
                text = "Ошибка внутренней памяти ККМ";
                break;
            case 9:
                text = "Нет запрошенных данных";
                break;
            case 16:
                text = "Смена не открыта – операция невозможна";
                break;
            case 17:
                text = "Номер первой смены больше номера последней смены";
                break;
            case 18:
                text = "Дата первой смены больше даты последней смены";
                break;
            case 20:
                text = "Размер файла электронной ленты больше, чем свободной памяти ККМ";
                break;
            case 21:
                text = "Закрытие архива ККМ прервано по вине пользователя";
                break;
            case 22:
                text = "Недопустимое состояние электронной ленты";
                break;
            case 23:
                text = "Заводской номер не совпадает с номером в ККМ";
                break;
            case 32:
                text = "Денежный ящик отсутствует (не подключен или неисправен)";
                break;
            case 38:
                text = "Невозможно сформировать квитанцию";
                break;
            case 40:
                text = "Нет устройства: ЭКЛЗ/фискальный модуль/принтер";
                break;
            case 41:
                text = "Таймаут обмена с принтером истёк";
                break;
            case 51:
                text = StringTable.Get(-955167092);
                break;
            case 52:
                text = "Ошибка связи с ЭКЛЗ";
                break;
            case 55:
                text = StringTable.Get(-955167210);
                break;
            case 57:
                text = "ФН (Фискальный Накопитель):";
                break;
            case 60:
                text = StringTable.Get(-955166374);
                break;
            case 61:
                text = StringTable.Get(-955146303);
                break;
            case 69:
                text = StringTable.Get(-955166538);
                break;
            case 70:
                text = StringTable.Get(-955166699);
                break;
            case 73:
                text = StringTable.Get(-955165760);
                break;
            case 74:
                text = StringTable.Get(-955165871);
                break;
            case 77:
                text = StringTable.Get(-955165946);
                break;
            case 79:
                text = StringTable.Get(-955166065);
                break;
            case 80:
                text = StringTable.Get(-955166114);
                break;
            case 85:
                text = StringTable.Get(-955166171);
                break;
            case 90:
                text = StringTable.Get(-955165302);
                break;
            case 94:
                text = StringTable.Get(-955165375);
                break;
            case 95:
                text = StringTable.Get(-955165418);
                break;
            case 109:
                text = StringTable.Get(-955165483);
                break;
            case 114:
                text = StringTable.Get(-955165554);
                break;
            case 115:
                text = StringTable.Get(-955165593);
                break;
            case 124:
                text = StringTable.Get(-955164678);
                break;
            case 125:
                text = StringTable.Get(-955164791);
                break;
            case 142:
                text = StringTable.Get(-955164842);
                break;
            case 192:
                text = StringTable.Get(-955164827);
                break;
            case 196:
                text = StringTable.Get(-955164952);
                break;
            case 200:
                text = StringTable.Get(-955165009);
                break;
            case 207:
                text = StringTable.Get(-955165078);
                break;
            case 249:
                text = StringTable.Get(-955164219);
                break;
            case 250:
                text = StringTable.Get(-955164304);
                break;
            case 252:
                text = StringTable.Get(-955164449);
                break;
            case 253:
                text = StringTable.Get(-955164532);
                break;
            case 254:
                text = StringTable.Get(-955164599);
                break;
            case 255:
                text = StringTable.Get(-955164654);
                break;
        }

        // The failed command is taken from the response. A first byte of 0, 170 or 255 joins with
        // the next byte. For example, AA 00 gives 0xAA00 = 43520.
        string details = string.Empty;
        uint command = 0u;
        if (result != null)
        {
            command = result[0];
            if (command == 0u || command == 170u || command == 255u)
            {
                command = (command << 8) + result[1];
            }
        }

        // For error 51, details depend on the command: item commands 128 to 131, 141 and 43574
        // each add their own text, every command adds one common text, and 43520 and 43521 add
        // five more.
        if (errorCode == 51)
        {
            if (command == 128u || command == 129u || command == 130u || command == 131u)
            {
                details += StringTable.Get(-955146334);
            }
        }

        if (errorCode == 51 && command == 141u)
        {
            details += StringTable.Get(-955146457);
        }

        if (errorCode == 51 && command == 43574u)
        {
            details += StringTable.Get(-955146457);
        }

        if (errorCode == 51)
        {
            details += StringTable.Get(-955146600);
        }

        if (errorCode == 51)
        {
            if (command == 43520u || command == 43521u)
            {
                details += StringTable.Get(-955146641);
                details += StringTable.Get(-955145770);
                details += StringTable.Get(-955145958);
                details += StringTable.Get(-955146095);
                details += StringTable.Get(-955146216);
            }
        }

        // For error 57, a new status exchange runs, and a text is appended for each set bit 0 to 6
        // of byte 16. That exchange clears Error, which is why Error is assigned only after it.
        if (errorCode == 57)
        {
            byte[] array = ExchangeFrame(17u, OperatorPassword, new MemoryStream(), 40000);
            if (!CheckResponseError(null, array, false, false, "Ошибка получения статуса ФН:\r\n\r\n"))
            {
                if ((array[16] & 1) > 0)
                {
                    details += "| ФН: Срок действия ФН истекает через 5 дней |";
                }

                if ((array[16] & 2) > 0)
                {
                    details += "| ФН: Срок действия ФН истекает (перезаключение ключей) |";
                }

                if ((array[16] & 4) > 0)
                {
                    details += "| +ФН: Архив ФН заполнен |";
                }

                if ((array[16] & 8) > 0)
                {
                    details += "| +ФН: Исчерпание ресурса хранения ФН |";
                }

                if ((array[16] & 16) > 0)
                {
                    details += "| +ФН: (сообщение о регистрации) Исчерпание ресурса хранения ФН |";
                }

                if ((array[16] & 32) > 0)
                {
                    details += "| +ФН: (сообщение о рег-и с признаком шифрования) Исчерпание ресурса хранения ФН |";
                }

                if ((array[16] & 64) > 0)
                {
                    details += "| FN: Исчерпан ресурс КС ФН |";
                }
            }
        }

        // string.Concat puts errorCode in as its decimal number.
        Error = string.Concat(new object[] { errorMessage, StringTable.Get(-955223964), errorCode, StringTable.Get(-955224046),
                                text, details, StringTable.Get(-955224008) });
        return true;
    }

    /// <summary>
    /// Sends byte 1 and a fixed text padded with spaces to 17 bytes. The response is not checked.
    /// </summary>
    public void SendPrinterReset()
    {
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
        binaryWriter.Write((byte)1);
        // fillByte 32 pads the text with spaces.
        WriteString(binaryWriter, "3N231003", 17, 32);
        // 65568 is 0x10020. SendFrame masks it to the two bytes 00 20, and ExchangeFrame reads its
        // status at index 2.
        ExchangeFrame(65568u, AdminPassword, memoryStream, 40000);
    }
}
