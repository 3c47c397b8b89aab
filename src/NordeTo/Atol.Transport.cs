using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;

namespace NordeTo
{
    /// <summary>
    /// Класс для работы с ККМ Атол
    /// </summary>
    public partial class Atol : SerialSocketPort
    {
        /// <summary>
        /// считать значение из физической таблицы
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        /// <param name="Type"></param>
        /// <param name="Lenght"></param>
        /// <param name="IsEnterMode"></param>
        /// <returns></returns>
        public dynamic GetValueInTable(int Table, int Row, int Col, Type Type, int Lenght = 0, bool IsEnterMode = true, bool NulTerminate = true)
        {
            byte RowHigh = (byte)((int)Row >> 8);
            byte RowLow = (byte)((int)Row & 0xFF);
            // перевести кассу в режим 4
            if (IsEnterMode)
            {
                // переходим в режим 4
                EnterMode(4);
            }
            // запросить для указанной ячейки номер таблицы значение поля
            MemoryStream Msg = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(Msg);
            // Table – номер таблицы (байт);
            bw.Write((byte)Table);
            // Row_H – ячейка таблицы, 2 байта;
            bw.Write(RowHigh);
            // Row_L – ячейка таблицы, 2 байта;
            bw.Write(RowLow);
            // Col - поле таблицы (байт)
            bw.Write((byte)Col);
            // 46h    Прочитать поле таблицы
            byte[] arr = RunCommand(0x46, Msg, true, 0, 5000);
            // прочитанное значение
            dynamic Value = null;
            if (IsCommandBad(null, arr, false, false, "Выполнить команду", false))
            {
                Error = String.Empty;
            }
            else
            {
                if (Type == typeof(byte))
                {
                    Value = arr[2];
                }
                if (Type == typeof(int))
                {
                    Value = IntFromStream(arr, 2, Lenght);
                }
                if (Type == typeof(string))
                {
                    Value = KkmStringFromStream(arr, 2, arr.Length - 2, NulTerminate);
                }
                if (Type == typeof(byte[]))
                {
                    Value = arr;
                }
            }
            // перевести кассу в режим 0
            if (IsEnterMode)
            {
                // переходим в режим 0
                EnterMode(0);
            }
            return Value;
        }

        /// <summary>
        /// считать значение в регистре
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        /// <param name="Type"></param>
        /// <param name="Lenght"></param>
        /// <param name="Pos"></param>
        /// <returns></returns>
        public dynamic GetValueInRegistr(int Table, int Row, int Col, Type Type, int Lenght = 0, int Pos = 0)
        {
            // запросить для указанной ячейки номер таблицы значение поля
            MemoryStream Msg = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(Msg);
            // Table – номер таблицы (байт);
            bw.Write((byte)Table);
            // Row – регистр таблицы (байт);
            bw.Write((byte)Row);
            // Col - поле таблицы (байт)
            bw.Write((byte)Col);
            // 91h  Запрос регистра
            byte[] arr = RunCommand(0x91, Msg, true, 0, 5000);
            if (!IsCommandBad(null, arr, false, false, String.Empty, false))
            {
                if (arr.Length >= 2 + (Lenght == 0 ? 1 : Lenght))
                {
                    if (Type == typeof(int))
                    {
                        return (int)IntFromStream(arr, Pos + 2, Lenght);
                    }
                    if (Type == typeof(long))
                    {
                        return IntFromStream(arr, Pos + 2, Lenght);
                    }
                    if (Type == typeof(string))
                    {
                        return StringFromStream(arr, Pos + 2, Lenght).ToString().Trim();
                    }
                    if (Type == typeof(byte[]))
                    {
                        return arr;
                    }
                    if (Type == typeof(DateTime))
                    {
                        try
                        {
                            if (Lenght == 5)
                            {
                                return new System.DateTime(
                                    2000 + (int)IntFromStream(arr, Pos + 2 + 2, 1),// year
                                    (int)IntFromStream(arr, Pos + 2 + 1, 1), // month
                                    (int)IntFromStream(arr, Pos + 2, 1), // day
                                    (int)IntFromStream(arr, Pos + 2 + 3, 1), // hh
                                    (int)IntFromStream(arr, Pos + 2 + 4, 1), // mm
                                    0);
                            }
                            if (Lenght == 3)
                            {
                                return new System.DateTime(
                                    2000 + (int)IntFromStream(arr, Pos + 2 + 2, 1),// year
                                    (int)IntFromStream(arr, Pos + 2 + 1, 1),// month
                                    (int)IntFromStream(arr, Pos + 2, 1) // day
                                    );
                            }
                        }
                        catch
                        {
                            return DateTime.MinValue;
                        }
                    }
                }
            }
            if (Type == typeof(int))
            {
                return 0;
            }
            if (Type == typeof(long))
            {
                return 0L;
            }
            if (Type == typeof(string))
            {
                return String.Empty;
            }
            if (Type == typeof(byte[]))
            {
                return new byte[] { };
            }
            if (Type == typeof(DateTime))
            {
                return DateTime.MinValue;
            }
            return null;
        }

        /// <summary>
        /// Команда отправляется в ККМ для выполнения функций/операций
        /// </summary>
        /// <param name="Command"></param>
        /// <param name="Msg"></param>
        /// <param name="NeedResult"></param>
        /// <returns></returns>
        public byte[] RunCommand(byte Command, System.IO.MemoryStream Msg, bool NeedResult = true, byte TrCommand = 0, int Timeout = 5000)
        {
            NeedResult = true;
            // если не определен ресурс передачи
            if (state.kind == PortState.PortKind.None)
            {
                // ставим ошибку
                Error = "не определен ресурс передачи";
                return new byte[] { };
            }
            System.IO.MemoryStream ms = null;
            // открываем порт
            // если открылся то признак
            var IsOpen = PortOpen();
            // если ошибка открытия порта то выходим
            if (Error != String.Empty)
            {
                return new byte[] { };
            }
            // таймаут ожидания данных от ККМ после отправки команды
            SetReadTimeout(Timeout);
            if (Protocol == enProtocol.Version2)
            {
                // формируем пакет
                v2SendFrame(Command, Msg);
            }
            else if (Protocol == enProtocol.Version3 || Protocol == enProtocol.Auto)
            {
                if (TrCommand == 0)
                {
                    // дополнительный флаг пакета
                    byte TrFlag = 0;
                    // если нам нужен результат заставляем атол возвращать данные
                    if (NeedResult)
                    {
                        TrFlag++;
                    }
                    TaskId++;
                    if (TaskId >= 223)
                    {
                        TaskId = 0;
                    }
                    ms = v3SendFrame(Command, Cb_Add, TrFlag, Msg);
                }
                else if (TrCommand == Cb_Abort)
                {
                    ms = v3SendFrame(0, Cb_Abort, 0, null);
                }
            }
            // если вернулась ошибка
            if (Error != String.Empty)
            {
                // если порт открыли в этой функции то закрываем его
                if (IsOpen)
                {
                    PortClose();
                }
                // возвращаем пустой массив
                return new byte[] { };
            }
            byte[] arr;
            arr = null;
            // в зависимости от протокола
            if (Protocol == enProtocol.Version2)
            {
                // получить пакет
                arr = v2GetFrame(10000);
            }
            else if (Protocol == enProtocol.Version3 || Protocol == enProtocol.Auto)
            {
                if (TrCommand == 0)
                {
                    // получить пакет
                    arr = v3GetFrame(NeedResult, TransmitSequence, TaskId, ms, Timeout, Cb_Add);
                }
                else
                {
                    // получить пакет
                    arr = v3GetFrame(NeedResult, TransmitSequence, 0xFF, ms, Timeout, TrCommand);
                }
            }
            // если вернулась ошибка
            if (Error != String.Empty)
            {
                // если порт открыли в этой функции то закрываем его
                if (IsOpen)
                {
                    PortClose();
                }
                // возвращаем пустой массив
                return new byte[] { };
            }
            // если порт открыли в этой функции то закрываем его
            if (IsOpen)
            {
                PortClose();
            }
            return arr;
        }

        /// <summary>
        /// отправляет пакет на кассовый аппарат
        /// </summary>
        /// <param name="Command"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        public bool v2SendFrame(byte Command, System.IO.MemoryStream Msg)
        {
            var Buff = new System.IO.MemoryStream();
            var binf = new System.IO.BinaryWriter(Buff);
            // ставим ошибку пустую
            Error = String.Empty;
            try
            {
                // записываем команду
                // Маркер начала пакета (STX)
                binf.Write((byte)0x02);
                // Пароль Кассира
                IntToStream(binf, Global.IntParse(AccessPassword), 2, false);
                // Код Команды
                binf.Write(Command);
                // записываем в выходной буфер входной
                foreach (var tb in Msg.ToArray())
                {
                    var nb = (int)tb;
                    // экранируем DLE и ETX
                    if (nb == 0x10 || nb == 0x03)
                        binf.Write((byte)0x10);
                    binf.Write((byte)nb);
                }
                // Маркер конца пакета (ETX)
                binf.Write((byte)0x03);
                // Контрольная сумма команды (XOR)
                int CheckSumm = 0;
                byte[] arr = Buff.ToArray();
                for (int Index = 1; Index < arr.Length; Index++)
                {
                    var nb = (int)arr[Index];
                    CheckSumm ^= nb;
                }
                binf.Write((byte)CheckSumm);
                // обнуляем ответ от ККМ
                byte r = 0x0;
                // буфер для отправки ENQ (0x05)
                byte[] bu = new byte[] { 0x05 };
                // пытаемся получить от ККМ ответ ACK (0x06)
                for (int i = 1; i <= 5; i++)
                {
                    // отправляем на ККМ ENQ (0x05)
                    WriteBytes(bu, 0, 1);
                    // ждем ответ
                    SetReadTimeout(500);
                    try
                    {
                        // считываем ответ от ККМ
                        r = ReadByteWithTimeout(false);
                    }
                    catch (Exception)
                    {
                        r = 0;
                    }
                    // если получили ответ ACK (0x06) выходим из цикла
                    if (r == 0x06)
                        break;
                }
                // если после N раз не получили ответ ACK (0x06)
                if (r != 0x06)
                {
                    // отправляем EOT (0x04)
                    bu[0] = 0x04;
                    WriteBytes(bu, 0, 1);
                    // записываем в протокол ошибку
                    Error = "ккм не было ответа на 0x05";
                    // пишем ошибку в лог
                    log.WriteError(Error);
                    // меняем состояние на ошибка
                    if (Global.Settings.SetNotActiveOnError) IsInit = false;
                    // выходим не обрабатывая остальное
                    return false;
                }
                // пытаемся отправить в ККМ N раз пакет с данными от пользователя
                for (int i = 1; i <= 5; i++)
                {
                    // Отправляем пакет данных
                    WriteBytes(Buff.ToArray(), 0, (int)Buff.Length);
                    // ждем ответ
                    SetReadTimeout(500);
                    try
                    {
                        // считываем ответ от ККМ
                        r = ReadByteWithTimeout(false);
                    }
                    catch (Exception)
                    {
                        r = 0;
                    }
                    // если получили ответ ACK (0x06) выходим из цикла
                    if (r == 0x06)
                        break;
                }
                // завершаем обмен EOT (0x04)
                bu[0] = 0x04;
                WriteBytes(bu, 0, 1);
                // проверяем не надо ли выдать ошибку
                if (r != 0x06)
                {
                    // записываем в протокол ошибку
                    Error = "ккм не было ответа на данные";
                    // пишем ошибку в лог
                    log.WriteError(Error);
                    // меняем состояние на ошибка
                    if (Global.Settings.SetNotActiveOnError) IsInit = false;
                    // выходим не обрабатывая остальное
                    return false;
                }
            }
            catch
            {
                // записываем в протокол ошибку
                Error = "при работе с ккм возникла ошибка";
                // пишем ошибку в лог
                log.WriteError(Error);
                // меняем состояние на ошибка
                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                // выходим не обрабатывая остальное
                return false;
            }
            // все успешно
            return true;
        }

        /// <summary>
        /// получение ответа ККМ по протоколу 2
        /// </summary>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public byte[] v2GetFrame(int TimeOut)
        {
            // буфер для всех принятых байт
            System.IO.MemoryStream buff = new System.IO.MemoryStream();
            Error = String.Empty;
            byte r = 0x0;
            // буфер для данных пакета
            var msg = new System.IO.MemoryStream();
            // врайтр данных пакета
            var binm = new System.IO.BinaryWriter(msg);
            // врайтр всех принятых байт
            var binf = new System.IO.BinaryWriter(buff);
            // ставим таймаут
            SetReadTimeout(TimeOut);

            // Обозначение
            // ENQ - запрос
            // ACK - положительное подтверждение (ответ на запрос)
            // NAK - отрицательное подтверждение (ответ на запрос)

            // ждем от ККМ ENQ
            for (int Count = 1; Count <= 5; Count++)
            {
                // пробуем получить ответ от ККМ
                try
                {
                    // получаем контрольный байт
                    r = ReadByteWithTimeout(false);
                }
                catch (Exception)
                {
                    r = 0;
                }
                // если получили ENQ (0x05) выходим из цикла
                if (r == 0x05)
                    break;
                SetReadTimeout(500);
            }
            // проверяем получи ли мы что-то
            if (r != 0x05)
            {
                // ставим ошибку
                Error = "ккм не выдал команду 0x05";
                // пишем ошибку в лог
                log.WriteError(Error);
                // меняем состояние на ошибка
                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                // выходим
                return (byte[])msg.ToArray();
            }
            // отвечаем ACK
            byte[] bu;
            bu = new byte[] { 0x06 };
            WriteBytes(bu, 0, 1);

            // признак что контрольная сумма пакета сошлась
            bool IsCrcOk = false;
            // принимаем данные
            for (int Count = 1; Count <= 5; Count++)
            {
                // пакет принимаем заново
                msg.SetLength(0);
                SetReadTimeout(2000);
                // пробуем получить ответ от ККМ
                try
                {
                    // получаем контрольный байт
                    r = ReadByteWithTimeout(false);
                    // пишем принятый байт
                    binf.Write(r);
                }
                catch (Exception)
                {
                    // ставим ошибку
                    Error = "ошибка при получении ответа stx";
                    // пишем ошибку в лог
                    log.WriteError(Error);
                    // меняем состояние на ошибка
                    if (Global.Settings.SetNotActiveOnError) IsInit = false;
                    // выходим
                    return (byte[])msg.ToArray();
                }
                // проверяем что пришел STX
                if (r != 0x02)
                {
                    // ставим ошибку
                    Error = "ккм выдал на 0x06 не виедет STX";
                    // пишем ошибку в лог
                    log.WriteError(Error);
                    // меняем состояние на ошибка
                    if (Global.Settings.SetNotActiveOnError) IsInit = false;
                    // выходим
                    return (byte[])msg.ToArray();
                }
                SetReadTimeout(500);

                // логический маркер записи символа DLE
                bool nk = false;
                // читаем данные пока не получим ETX
                while (true)
                {
                    try
                    {
                        // получаем байт
                        r = ReadByteWithTimeout(false);
                        // пишем принятый байт
                        binf.Write(r);
                    }
                    catch (Exception)
                    {
                        // ставим ошибку
                        Error = "ошибка при получении данных";
                        // пишем ошибку в лог
                        log.WriteError(Error);
                        // меняем состояние на ошибка
                        if (Global.Settings.SetNotActiveOnError) IsInit = false;
                        // выходим
                        return (byte[])msg.ToArray();
                    }
                    // записываем в выходной буфер данные
                    binm.Write(r);
                    // конец пакета, если ETX не экранирован
                    if ((r == 0x03) && (!nk))
                        break;
                    // обработка экранирования
                    nk = !nk && r == 0x10 ? true : false;
                }
                // считываем CRC
                try
                {
                    // получаем контрольный байт
                    r = ReadByteWithTimeout(false);
                }
                catch (Exception)
                {
                    // ставим ошибку
                    Error = "ошибка при получении crc";
                    // пишем ошибку в лог
                    log.WriteError(Error);
                    // меняем состояние на ошибка
                    if (Global.Settings.SetNotActiveOnError) IsInit = false;
                    // выходим
                    return (byte[])msg.ToArray();
                }
                // считаем CRC
                var arr = msg.ToArray();
                int iKKL = 0;
                // перебираем
                for (int oo = 0; oo < arr.Length; oo++)
                {
                    // получим байт из массива
                    int arro = (int)arr[oo];
                    // считаем контрольную сумму
                    iKKL ^= arro;
                }
                // если верная контрольная сумма
                if ((byte)iKKL == r)
                {
                    // посылаем подтверждение ACK
                    bu[0] = 0x06;
                    WriteBytes(bu, 0, 1);
                    IsCrcOk = true;
                    // выходим
                    break;
                }
                // посылаем NAK
                bu[0] = 0x15;
                WriteBytes(bu, 0, 1);
            }
            // если все попытки с неверной контрольной суммой
            if (!IsCrcOk)
            {
                // ставим ошибку
                Error = "ккм выдал ответ с неверной контрольной суммой";
                // пишем ошибку в лог
                log.WriteError(Error);
                // меняем состояние на ошибка
                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                // выходим
                return (byte[])msg.ToArray();
            }
            // считываем завершающий байт
            try
            {
                r = ReadByteWithTimeout(false);
                binf.Write(r);
            }
            catch (Exception)
            {
                // ставим ошибку
                Error = "ккм не выдал ответ";
                // пишем ошибку в лог
                log.WriteError(Error);
                // меняем состояние на ошибка
                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                // выходим
                return (byte[])msg.ToArray();
            }
            // вычищаем DLE
            System.IO.MemoryStream Receive = new System.IO.MemoryStream();
            var binr = new System.IO.BinaryWriter(Receive);
            byte[] arr1 = msg.ToArray();
            // логический маркер записи символа DLE
            bool nk1 = false;
            for (int oo = 0; oo < msg.Length; oo++)
            {
                byte b = (byte)arr1[oo];
                // считываем пакет
                if (b != 0x10 || nk1)
                    binr.Write(b);
                // обработка экранирования
                nk1 = !nk1 && b == 0x10;
            }
            // возвращет данные из команды
            return Receive.ToArray();
        }

        /// <summary>
        /// отправляет пакет на кассовый аппарат
        /// </summary>
        /// <param name="Command">Цифровой код команды</param>
        /// <param name="TrCommand">код транспортной команды (193/194/195/196/197)</param>
        /// <param name="TrFlag">дополнительный флаг</param>
        /// <param name="Data">поле данных</param>
        /// <returns></returns>
        public System.IO.MemoryStream v3SendFrame(byte Command, byte TrCommand, byte TrFlag, System.IO.MemoryStream Data)
        {
            // если данные не пустые
            if (Data != null)
            {
                // то ставим на начало
                Data.Position = 0;
            }
            // класс для записи данных
            var buff = new System.IO.MemoryStream();
            // к нему дополнительно еще один врайтр
            var binf = new System.IO.BinaryWriter(buff);
            // ставим ошибку пустую
            Error = String.Empty;
            // наращиваем счетчик
            TransmitSequence++;
            // если дошли до максимального то 
            if (TransmitSequence >= 223)
            {
                // возвращаем на 0 
                TransmitSequence = 0;
            }
            // отлавливаем ошибку
            try
            {
                // контрольная сумма
                int iKKL = 0xFF;
                // записываем маркер
                binf.Write(Upr_STX);
                // считаем размер пакета
                int post = 0;
                if (TrCommand == Cb_Add)
                {
                    // код транспортной команды (1)
                    // TrFlag (1)
                    // номер пакета (1)
                    // AccessPassword (2)
                    // код команды (1)
                    post = 1 + 1 + 1 + 2 + 1 + (int)Data.Length;
                }
                else if (TrCommand == Cb_Ack || TrCommand == Cb_Req)
                {
                    post = 1 + 1;
                }
                else if (TrCommand == Cb_Abort)
                {
                    post = 1;
                }
                else if (TrCommand == Cb_AckAdd)
                {
                    post = 1 + 2 + 1;
                }
                // размер пакета
                binf.Write((byte)(post & 0x7F));
                binf.Write((byte)(post >> 7));

                // номер пакета
                binf.Write((byte)TransmitSequence);
                // считаем контрольную сумму
                iKKL = AtolCalcCRC(iKKL, (byte)TransmitSequence);
                // код транспортной команды
                binf.Write((byte)TrCommand);
                // считаем контрольную сумму
                iKKL = AtolCalcCRC(iKKL, (byte)TrCommand);
                // если большая команда записываем данные пользователя
                if (TrCommand == Cb_Add)
                {
                    // ридер для записи данных в выходной буфер
                    var bin = new System.IO.BinaryReader(Data);
                    // записываем дополнительный флаг
                    binf.Write((byte)TrFlag);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, (byte)TrFlag);
                    // номер запроса
                    binf.Write((byte)TaskId);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, (byte)TaskId);
                    // записываем пароль кассира
                    var Temp = IntToStream(binf, Global.IntParse(AccessPassword), 2, true);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, Temp[0]);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, Temp[1]);
                    // записываем код команды
                    binf.Write((byte)Command);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, (byte)Command);
                    // записываем в выходной буфер входной
                    while (true)
                    {
                        var arr1 = bin.ReadBytes(1);
                        if (arr1.Length == 0)
                        {
                            break;
                        }
                        var nb = arr1[0];
                        // проверка маркера
                        if (nb == Upr_STX)
                        {
                            binf.Write(Upr_ESC);
                            binf.Write(Upr_TSTX);
                            // считаем контрольную сумму
                            iKKL = AtolCalcCRC(iKKL, (byte)nb);
                        }
                        else if (nb == Upr_ESC)
                        {
                            binf.Write(Upr_ESC);
                            binf.Write(Upr_TESC);
                            // считаем контрольную сумму
                            iKKL = AtolCalcCRC(iKKL, (byte)nb);
                        }
                        else
                        {
                            binf.Write((byte)nb);
                            // считаем контрольную сумму
                            iKKL = AtolCalcCRC(iKKL, (byte)nb);
                        }
                    }
                }
                else if (TrCommand == Cb_Ack || TrCommand == Cb_Req)
                {
                    // записываем дополнительный флаг
                    binf.Write((byte)TrFlag);
                    // считаем контрольную сумму
                    iKKL = AtolCalcCRC(iKKL, (byte)TrFlag);
                }
                // записываем контрольную сумму
                if ((byte)iKKL == Upr_STX)
                {
                    binf.Write(Upr_ESC);
                    binf.Write(Upr_TSTX);
                }
                else if ((byte)iKKL == Upr_ESC)
                {
                    binf.Write(Upr_ESC);
                    binf.Write(Upr_TESC);
                }
                else
                {
                    binf.Write((byte)iKKL);
                }
                // таймаут записи
                SetWriteTimeout(500);
                // посылаем
                WriteBytes(buff.ToArray(), 0, (int)buff.Length);
            }
            catch
            {
                // ставим ошибку
                Error = "при работе с ккм возникла ошибка";
                // пишем ошибку в лог
                log.WriteError(Error);
                // меняем состояние на ошибка
                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                // выходим
                return null;
            }
            // все нормально возвращает что отправил
            return buff;
        }

        /// <summary>
        /// ожидание ответа от ККМ
        /// </summary>
        /// <param name="NeedResult"></param>
        /// <param name="IdFrame"></param>
        /// <param name="TIdFrame"></param>
        /// <param name="OldMs"></param>
        /// <param name="Timeout"></param>
        /// <param name="TrCommand"></param>
        /// <returns></returns>
        public byte[] v3GetFrame(bool NeedResult, byte IdFrame, byte TIdFrame, System.IO.MemoryStream OldMs = null, int Timeout = 5000, byte TrCommand = 0)
        {
            // ставим пустую ошибку
            Error = String.Empty;
            // код ответа и текущий байт
            byte Reply, bVal;
            int ErrorCode, Pass, Count;
            System.IO.MemoryStream Receive;
            // буфер, возвращаемый при ошибке
            var tBuff = new byte[6];
            SetReadTimeout(Timeout);
            // начальная установка
            Pass = 1;
            Boolean NeedRepeat = false;
            // контрольная сумма
            int Tpnx;
            // маркер экранирования
            bool tr;
            // последняя пойманная ошибка
            Exception _e = null;
            bVal = 0;
            // байт данных из ответа и номер пакета
            byte LastData, FrameId;
            // признак что пакет принят целиком
            bool IsReceived;
            // счетчик повторов команды
            int n3SendCount;
            // старший байт длины
            byte LenHigh = 0;
            Receive = new System.IO.MemoryStream();
            // объект для записи
            var wrt = new System.IO.BinaryWriter(Receive);
            FrameId = 0;
            LastData = 0;
            Reply = 0;
            IsReceived = false;
            ErrorCode = 0;
            n3SendCount = 0;
            while (true)
            {
                // если обработка ошибки
                if (NeedRepeat)
                {
                    // если пакет был не первый
                    if (TIdFrame != 255 && (Pass == 1 || Pass == 2))
                    {
                        // пишем в лог
                        log.WriteError("пропадает ответное подтверждение");
                        // запрашиваем повторно
                        v3SendFrame(0, Cb_Req, TIdFrame, null);
                        Pass = 3;
                        ErrorCode++;
                    }
                    // если пакет был первый
                    else if (TIdFrame == 255 && (Pass == 1 || Pass == 2))
                    {
                        Pass = 3;
                        ErrorCode++;
                        // пишем в лог
                        log.WriteError("не пришел 3 пакет на 4 пакет");
                    }
                    // повторное ожидание
                    else if (TIdFrame == 255 && Pass == 3 && ErrorCode < 5)
                    {
                        ErrorCode++;
                        // пишем в лог
                        log.WriteError("не пришел 3 пакет на 4 пакет");
                    }
                    else
                    {
                        // если ошибка была отловлена в блоке отлова
                        if (_e != null)
                        {
                            // пишем последнюю ошибку
                            Error = "Сбой при получении ответа - " + _e.Message;
                            log.WriteError(Error);
                            // меняем состояние на ошибка
                            if (Global.Settings.SetNotActiveOnError) IsInit = false;
                        }
                        else
                        {
                            // обычная ошибка
                            Error = "ккм не выдал ответ";
                            log.WriteError(Error);
                            // меняем состояние на ошибка
                            if (Global.Settings.SetNotActiveOnError) IsInit = false;
                        }
                        if (ErrorCode >= 3 && Global.Settings.SetNotActiveOnError && IsInit)
                        {
                            // запоминаем время когда случилась ошибка
                            IsInitDate = DateTime.Now;
                            IsInit = false;
                        }
                        // записываем ошибку
                        log.WriteError(Error);
                        // выходим
                        return tBuff;
                    }
                }
                // если пакет принят
                else if (IsReceived)
                {
                    if (Reply == St_Pending || Reply == St_InProgress || Reply == St_Waiting)
                    {
                        if (Pass != 3)
                        {
                            Pass = 2;
                        }
                        // если результат не нужен
                        if (NeedResult == false)
                        {
                            // выходим
                            return tBuff;
                        }
                    }
                    else if (Reply == St_Result)
                    {
                        // выходим
                        return Receive.ToArray();
                    }
                    else if (Reply == St_AsyncResult)
                    {
                        // проверка пакета
                        if (LastData == TIdFrame)
                        {
                            // выходим
                            return Receive.ToArray();
                        }
                    }
                    else if (Reply == St_Error || Reply == St_AsyncError)
                    {
                        // очищаем очередь
                        RunCommand(0, null, true, Cb_Abort, 5000);
                        // выходим
                        return Receive.ToArray();
                    }
                    else if (Reply == St_Stopped)
                    {
                        if (TrCommand == Cb_Abort)
                        {
                            // выходим
                            return Receive.ToArray();
                        }
                        // пишем в лог
                        log.WriteError("ККМ не готова к передаче данных");
                        // запрашиваем повторно
                        v3SendFrame(0, Cb_Req, LastData, null);
                        Pass = 3;
                    }
                    else if (Reply == E_AlreadyExists || Reply == E_NotFound || Reply == E_IllegalValue)
                    {
                        // ставим ошибку
                        Error = "ккм не выдал ответ";
                        // меняем состояние на ошибка
                        if (Global.Settings.SetNotActiveOnError) IsInit = false;
                        // записываем ошибку
                        log.WriteError(Error);
                        // выходим
                        return tBuff;
                    }
                    else if (Reply == E_Overflow)
                    {
                        // есть ли данные в выходном буффере
                        if (OldMs != null)
                        {
                            // пишем в лог
                            log.WriteError("Команда не исполнилась на ККТ");
                            System.Threading.Thread.Sleep(200);
                            n3SendCount++;
                            // очищаем буфер на атоле и выходим
                            if (n3SendCount > 10)
                            {
                                RunCommand(0, null, true, Cb_Abort, 5000);
                                // ставим ошибку
                                Error = "Команда не исполнилась на ККТ";
                                // меняем состояние на ошибка
                                if (Global.Settings.SetNotActiveOnError) IsInit = false;
                                log.WriteError(Error);
                                // выходим
                                return tBuff;
                            }
                            // отправляем запрос повторно
                            OldMs.Position = 0;
                            WriteBytes(OldMs.ToArray(), 0, (int)OldMs.Length);
                        }
                        else
                        {
                            // ставим ошибку
                            Error = "ошибка в старом запросе";
                            log.WriteError(Error);
                            // меняем состояние на ошибка
                            if (Global.Settings.SetNotActiveOnError) IsInit = false;
                            log.WriteError(Error);
                            // выходим
                            return tBuff;
                        }
                    }
                    else if (Reply != 0)
                    {
                        // ставим ошибку
                        Error = "ошибка неверный пакет";
                        log.WriteError(Error);
                        // меняем состояние на ошибка
                        if (Global.Settings.SetNotActiveOnError) IsInit = false;
                        log.WriteError(Error);
                        // выходим
                        return tBuff;
                    }
                }
                NeedRepeat = false;
                // обнуляем
                _e = null;
                Tpnx = 0xFF;
                Receive = new System.IO.MemoryStream();
                wrt = new System.IO.BinaryWriter(Receive);
                FrameId = 0;
                LastData = 0;
                Reply = 0;
                IsReceived = false;
                try
                {
                    // ищем маркер начала пакета
                    do
                    {
                        bVal = ReadByteWithTimeout(false);
                    }
                    while (bVal != Upr_STX);
                    // длина пакета
                    bVal = ReadByteWithTimeout(false);
                    LenHigh = ReadByteWithTimeout(false);
                    Count = bVal + (LenHigh << 7);
                    // номер пакета
                    FrameId = ReadByteWithTimeout(false);
                    // контрольная сумма
                    Tpnx = AtolCalcCRC(Tpnx, FrameId);
                    tr = false;
                    // признак что байт данных из ответа уже забран
                    bool backMsg = false;
                    // пробегаем пока не закончится пакет
                    while (Count > -1)
                    {
                        tr = false;
                        // получаем символ
                        while (true)
                        {
                            bVal = ReadByteWithTimeout(false);
                            // проверяем маркер экранирования
                            if (bVal == Upr_ESC)
                            {
                                tr = true;
                            }
                            // проверяем следующий байт
                            else if (tr && bVal == Upr_TSTX)
                            {
                                bVal = Upr_STX;
                                break;
                            }
                            else if (tr && bVal == Upr_TESC)
                            {
                                bVal = Upr_ESC;
                                break;
                            }
                            else if (!tr)
                            {
                                break;
                            }
                            else
                            {
                                NeedRepeat = true;
                                // ставим ошибку
                                Error = "экранирование не верно";
                                log.WriteError(Error);
                            }
                        }
                        // контрольная сумма
                        if (Count > 0)
                        {
                            Tpnx = AtolCalcCRC(Tpnx, bVal);
                        }
                        // первый байт - код ответа
                        if (Reply == 0)
                        {
                            Reply = bVal;
                            Count--;
                        }
                        else
                        {
                            if (backMsg == false)
                            {
                                if (Reply == St_Stopped || Reply == E_IllegalValue || Reply == E_Overflow || Reply == St_AsyncResult || Reply == St_AsyncError)
                                {
                                    LastData = bVal;
                                    backMsg = true;
                                    Count--;
                                    continue;
                                }
                            }
                            // если длина не вышла то записываем в выходной буфер
                            if (Count > 0)
                            {
                                wrt.Write(bVal);
                                Count--;
                            }
                            // проверка контрольной суммы
                            else
                            {
                                if ((byte)Tpnx != bVal)
                                {
                                    NeedRepeat = true;
                                    // ставим ошибку
                                    Error = "кц не верный";
                                    log.WriteError(Error);
                                    break;
                                }
                                IsReceived = true;
                                ErrorCode = 0;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _e = e;
                    NeedRepeat = true;
                    ErrorCode++;
                }
            }
        }

        /// <summary>
        /// расчет контрольной суммы CRC8
        /// </summary>
        /// <param name="CRC"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public int AtolCalcCRC(int CRC, byte Data)
        {
            CRC = ((byte)CRC) ^ Data;
            for (int i = 0; i < 8; i++)
            {
                if ((CRC & 0x80) > 0)
                    CRC = ((CRC << 1) ^ 0x31);
                else
                    CRC = CRC << 1;
            }
            return CRC;
        }

        /// <summary>
        /// открывает порт
        /// </summary>
        public override bool PortOpen()
        {
            // проверяем что есть ресурс
            if (state.kind == PortState.PortKind.None)
            {
                // выход
                Error = "не определен ресурс передачи";
                log.WriteError(Error);
                return false;
            }
            var IsResoutcePortNotEmpty = state.Connected;
            // вызываем родителя и кладем его результат
            var res = base.PortOpen();
            // если порт не был открыт а теперь открыли и протокол 3 то
            if (!IsResoutcePortNotEmpty && state.Connected && Protocol == enProtocol.Version3)
            {
                // очищаем очередь
                RunCommand(0, null, true, Cb_Abort, 5000);
                IsCheckOpen = false;
            }
            // возвращаем результат
            return res;
        }

        /// <summary>
        /// закрывает порт
        /// </summary>
        public override bool PortClose()
        {
            // проверяем что есть ресурс
            if (state.kind == PortState.PortKind.None)
            {
                // выход
                Error = "не определен ресурс передачи";
                log.WriteError(Error);
                return false;
            }
            // проверяем что порт открыт и протокол 3 то
            if (state.Connected && Protocol == enProtocol.Version3)
            {
                if (IsCheckOpen)
                {
                    // сохраняем текущую ошибку, потом записываем старую ошибку
                    string ErrText = Error;
                    RunCommand(0x59, new System.IO.MemoryStream(), true, 0, 1000);
                    Error = ErrText;
                }
                RunCommand(0, null, true, Cb_Abort, 1000);
            }
            // проверяем что порт открыт
            if (state.Connected)
            {
                IsCheckOpen = false;
            }
            // вызываем родителя и кладем его результат
            return base.PortClose();
        }

        /// <summary>
        /// обработка ошибок прошлой команды
        /// </summary>
        /// <param name="RezultCommand"></param>
        /// <param name="Buffer"></param>
        /// <param name="OpenSerial"></param>
        /// <param name="fClearCheck"></param>
        /// <param name="ErrorText"></param>
        /// <param name="ErrorInFistByte"></param>
        /// <returns></returns>
        public bool IsCommandBad(Unit.CommandResult RezultCommand, byte[] Buffer, bool OpenSerial = false, bool fClearCheck = false, string ErrorText = "", bool ErrorInFistByte = false)
        {
            // если есть ошибка
            if (Error != String.Empty)
            {
                if (IsCheckOpen)
                {
                    // сохраняем текущую ошибку, потом записываем старую ошибку
                    string ErrText = Error;
                    // обнуляем ошибку
                    Error = String.Empty;
                    RunCommand(0x59, new System.IO.MemoryStream(), true, 0, 5000);
                    Error = ErrText;
                }
                // закрываем порт
                if (OpenSerial)
                {
                    PortClose();
                }
                // если надо вернуть результат то устанавливаем
                if (RezultCommand != null)
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    Error = ErrorText + ": " + Error + " ошибка при загрузке данных";
                }
                // выходим с признаком что есть проблема с ответом
                return true;
            }
            // если ответа нет
            if (Buffer == null)
            {
                return false;
            }
            // если вернулся меньше 2 байт
            if (Buffer.Length < 2)
            {
                // закрываем порт
                if (OpenSerial)
                {
                    PortClose();
                }
                // если надо вернуть результат то устанавливаем
                if (RezultCommand != null)
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                    RezultCommand.Error = ErrorText + ": ошибка в ответе длина массива был меньше 2х байт";
                }
                // выходим с признаком что есть проблема с ответом
                return true;
            }
            // считаем номер байта для проверки
            var BytePosition = 1;
            // если маркер есть то
            if (ErrorInFistByte)
            {
                // отнимаем
                BytePosition = 0;
            }
            // если байт содержит ошибку то
            if (Buffer != null && Buffer[BytePosition] != 0)
            {
                // создаем текст ошибки
                CreateTextError(Buffer[BytePosition], ErrorText);
                if (fClearCheck)
                {
                    // сохраняем текущую ошибку, потом записываем старую ошибку
                    string ErrText = Error;
                    // обнуляем флаг ошибки
                    Error = String.Empty;
                    RunCommand(0x59, new System.IO.MemoryStream(), true, 0, 5000);
                    // результат
                    Error = ErrText;
                }
                // закрываем порт
                if (OpenSerial)
                {
                    PortClose();
                }
                // устанавливаем
                if (RezultCommand != null)
                {
                    RezultCommand.Status = Unit.ExecuteStatus.Error;
                }
                // выходим с признаком что есть проблема с ответом
                return true;
            }
            // выходим с признаком что все хорошо
            return false;
        }

        /// <summary>
        /// Функция двоичная запись числа (BCD) в поток
        /// </summary>
        /// <param name="bw">Бинарыйрайтер</param>
        /// <param name="Value">Значение</param>
        /// <param name="CountByte">Количество байт для записи</param>
        public byte[] IntToStream(System.IO.BinaryWriter bw, int Value, byte CountByte, bool retArr = false)
        {
            char s;
            // счетчик цикла
            int i;
            // строкобудувательня
            System.Text.StringBuilder s1 = new System.Text.StringBuilder(CountByte * 2);
            int i2;
            byte[] Ret = null;
            // перебираем и заводим в переменную only цифры
            string t = Value.ToString();
            for (i2 = 0; i2 < t.Length; i2++)
            {
                s = t[i2];
                if (s == '0' || s == '1' || s == '2' || s == '3' || s == '4' || s == '5' || s == '6' || s == '7' || s == '8' || s == '9')
                {
                    s1.Append(s);
                }
            }
            // дополняем нолями
            while (s1.Length / 2 < CountByte)
            {
                s1.Insert(0, "0");
            }
            if (retArr)
            {
                Ret = new byte[CountByte];
            }
            // пробегаем по 2 цифры и записываем в сток
            for (i = 0; i < CountByte; i++)
            {
                int x1 = Int32.Parse(s1.ToString(i * 2, 1));
                int x2 = Int32.Parse(s1.ToString(i * 2 + 1, 1));
                int x = x1 * 16 + x2;
                bw.Write((byte)x);
                if (retArr)
                {
                    Ret[i] = (byte)x;
                }
            }
            if (retArr)
            {
                return Ret;
            }
            return null;
        }

        /// <summary>
        /// Функция двоичная запись строки в поток. Дополнительно указывается минимальное количество символов.
        /// Т.е. строка дополняется символом Fill до указанной длины
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="Value"></param>
        /// <param name="PrintingWidth"></param>
        /// <param name="Fill"></param>
        public void StringToStream(System.IO.BinaryWriter bw, string Value, int PrintingWidth = -1, int Fill = -1)
        {
            // если не указано  то берем длину переменной
            if (PrintingWidth == -1)
            {
                PrintingWidth = Value.Length;
            }
            // проверяем не длинее ли строчка
            if (Value.Length > PrintingWidth)
            {
                // если длиннее то обрезаем
                Value = Value.Substring(0, PrintingWidth);
            }
            // сюда же добавляем текст
            var arr = DeviceEncoding.GetBytes(Value);
            bw.Write(arr);
            // добиваем
            if ((PrintingWidth != -1) && (Fill != -1))
            {
                for (int i = Value.Length; i < PrintingWidth; i++)
                {
                    bw.Write((byte)Fill);
                }
            }
        }

        public long IntFromStream(byte[] Data, int Pos, int Length)
        {
            long i = 0;
            // пробегаем циклом
            for (int index = 0; index < Length; index++)
            {
                // байт записываем
                byte b = Data[index + Pos];
                byte b1 = (byte)((long)b >> 4);
                byte b0 = (byte)(b - b1 * 16);
                i = unchecked(i * 100L + (long)b1 * 10 + (long)b0);
            }
            return i;
        }

        public string StringFromStream(byte[] Data, int index, int count, bool NulTerminate = false)
        {
            var i = DeviceEncoding.GetString(Data, index, count);

            if (NulTerminate && i.IndexOf('\0') != -1)
            {
                i = i.Substring(0, i.IndexOf('\0'));
            }
            return i;
        }

        public string KkmStringFromStream(byte[] Data, int index, int count, bool NulTerminate = false)
        {
            var Result = new System.Text.StringBuilder();
            // вычленяем байт для преобразования
            var t = new byte[1];
            // если входные данные 0
            if (count == 0)
            {
                // то считываем полностью
                count = Data.Length - index;
            }
            // перебираем входящее
            for (int i = index; i < index + count; i++)
            {
                // записываем в масссив 1 байт для дальнейших операций
                t[0] = Data[i];
                // проверяем нул ли нужно завершать
                if ((t[0] == 0) && (NulTerminate))
                {
                    // выходим
                    break;
                }
                if ((t[0] >= 0x0) && (t[0] <= 31))
                {
                    t[0] = (byte)(t[0] + 128);
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 36)
                {
                    t[0] = 252;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 160)
                {
                    t[0] = 36;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 161)
                {
                    t[0] = 242;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 162)
                {
                    t[0] = 196;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 240)
                {
                    t[0] = 240;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if (t[0] == 241)
                {
                    t[0] = 241;
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if ((t[0] >= 32) && (t[0] <= 127))
                {
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if ((t[0] >= 128) && (t[0] <= 143))
                {
                    t[0] = (byte)(t[0] + 32);
                    Result.Append(DeviceEncoding.GetString(t));
                }
                else if ((t[0] >= 144) && (t[0] <= 159))
                {
                    t[0] = (byte)(t[0] + 80);
                    Result.Append(DeviceEncoding.GetString(t));
                }
            }
            // возвращаем результат
            return Result.ToString();
        }
    }
}
