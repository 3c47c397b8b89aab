// Заглушка ККТ для драйвера KktDriver (протокол в стиле Штрих-М): не настоящее устройство.
// Кадр по TCP без STX и LRC: длина, команда (1 байт или AAh и второй байт), пароль (4 байта), данные;
// ответ: длина, команда, код ошибки, данные. Держит только смену, номера документа и смены и наличность.
using System;
using System.IO;
using System.Text;

namespace KkmStandIn
{
    public class KktDevice : StandInDevice
    {
        static readonly Encoding Win1251 = Encoding.GetEncoding(1251);
        // Таблица 1 (структура таблиц): строка на каждую таблицу, поле 1 - номер таблицы
        static readonly byte[] Tables = { 2, 5, 8, 18, 100 };
        // Дата регистрации ККТ (день, месяц, год, час, минута) и фискальный признак отчета о регистрации
        static readonly byte[] RegDate = { 15, 1, 24, 10, 0 };
        const uint RegSign = 1234567890;

        readonly object sync = new object();
        bool shiftOpen;
        int checkType = -1;
        long checkSum;
        int documentNumber;
        int shiftNumber;
        long cash;

        public KktDevice(int port) : base(port)
        {
        }

        protected override void Serve(Stream stream)
        {
            while (true)
            {
                byte[] frame = new byte[ReadByte(stream)];
                for (int i = 0; i < frame.Length; i++)
                {
                    frame[i] = ReadByte(stream);
                }
                int size = frame[0] == 0xAA ? 2 : 1;
                int command = size == 2 ? 0xAA00 + frame[1] : frame[0];
                Log("команда " + command.ToString("X2") + ": " + BitConverter.ToString(frame));
                MemoryStream answer = new MemoryStream();
                answer.Write(frame, 0, size);
                byte[] data;
                lock (sync)
                {
                    answer.WriteByte(Execute(command, frame, size + 4, out data));
                }
                answer.Write(data, 0, data.Length);
                stream.WriteByte((byte)answer.Length);
                answer.WriteTo(stream);
            }
        }

        /// <summary>Выполняет команду; возвращает код ошибки, в data - данные ответа после него.</summary>
        byte Execute(int command, byte[] frame, int at, out byte[] data)
        {
            data = new byte[0];
            switch (command)
            {
                case 0x11: // состояние: оператор, номер документа, режим, статус и срок ФН
                    data = new byte[19];
                    data[0] = 30;
                    Put(data, 9, documentNumber, 2);
                    data[12] = (byte)(checkType >= 0 ? 8 : shiftOpen ? 2 : 4);
                    data[13] = 3;
                    data[15] = 1;
                    data[16] = 1;
                    data[17] = 30;
                    return 0;
                case 0xFC: // тип устройства и название
                    byte[] name = Win1251.GetBytes("ККТ-заглушка");
                    data = new byte[6 + name.Length];
                    data[2] = 1;
                    name.CopyTo(data, 6);
                    return 0;
                case 0x26: // шрифт 1: 576 точек, символ 12 точек
                    data = new byte[] { 0x40, 0x02, 12, 24, 1 };
                    return 0;
                case 0x1A: // денежный регистр: оператор, наличность
                    data = new byte[7];
                    data[0] = 30;
                    Put(data, 1, cash, 6);
                    return 0;
                case 0xE0: // открытие смены
                case 0x41: // Z-отчет
                    if (shiftOpen == (command == 0xE0) || checkType >= 0)
                    {
                        return (byte)(shiftOpen ? 4 : 16);
                    }
                    shiftOpen = command == 0xE0;
                    shiftNumber += shiftOpen ? 1 : 0;
                    documentNumber++;
                    data = new byte[6];
                    data[0] = 30;
                    Put(data, 4, shiftNumber, 2);
                    return 0;
                case 0xC7: // внесение (1) / выплата (0)
                    long amount = Get(frame, at, 5);
                    if (frame[at + 5] == 0 && amount > cash)
                    {
                        return 70;
                    }
                    cash += frame[at + 5] == 1 ? amount : -amount;
                    return 0;
                case 0x8D: // открытие чека
                    if (!shiftOpen)
                    {
                        return 16;
                    }
                    checkType = frame[at];
                    checkSum = 0;
                    return 0;
                case 0x80: // продажа, покупка, возврат продажи, возврат покупки: количество * 1000, цена
                case 0x81:
                case 0x82:
                case 0x83:
                    if (checkType != command - 0x80)
                    {
                        return 4;
                    }
                    checkSum += Get(frame, at, 5) * Get(frame, at + 5, 5) / 1000;
                    return 0;
                case 0x85: // закрытие чека: наличные и три типа оплаты
                    long paid = Get(frame, at, 5) + Get(frame, at + 5, 5) + Get(frame, at + 10, 5) + Get(frame, at + 15, 5);
                    if (checkType < 0 || paid < checkSum)
                    {
                        return (byte)(checkType < 0 ? 4 : 69);
                    }
                    long change = Math.Min(paid - checkSum, Get(frame, at, 5));
                    cash += (checkType == 0 || checkType == 3 ? 1 : -1) * (Get(frame, at, 5) - change);
                    checkType = -1;
                    documentNumber++;
                    data = new byte[6];
                    data[0] = 30;
                    Put(data, 1, change, 5);
                    return 0;
                case 0x88: // аннулирование чека
                    checkType = -1;
                    return 0;
                case 0x17: // печать строки
                case 0x21: // время
                case 0x22: // дата
                case 0x23: // подтверждение даты
                case 0x40: // X-отчет
                case 0xC2: // штрихкод EAN-13
                case 0xAA1E: // запись поля таблицы
                case 0xAA15: // документ ФН по номеру
                    return 0;
                case 0xAA00: // регистрация и перерегистрация ККТ, отчет о расчетах
                case 0xAA01:
                case 0xAA02:
                case 0xAA20:
                case 0xAA10:
                    documentNumber++;
                    return 0;
                case 0xAA03: // итоги регистрации: дата, время, номер ФД, ФП
                    data = new byte[48];
                    RegDate.CopyTo(data, 0);
                    Put(data, 40, 1, 4);
                    Put(data, 44, RegSign, 4);
                    return 0;
                case 0xAA11: // номер последнего ФД
                    data = new byte[4];
                    Put(data, 0, documentNumber, 4);
                    return 0;
                case 0xAA14: // обмен с ОФД: неотправленных документов нет
                    data = new byte[11];
                    return 0;
                case 0xAA16: // значение тега документа
                    data = Tag((int)Get(frame, at, 4));
                    return 0;
                case 0xAA1F: // чтение поля таблицы: таблица, строка (2 байта), поле
                    data = Field(frame[at], (int)Get(frame, at + 1, 2), frame[at + 3]);
                    return 0;
            }
            return 2;
        }

        /// <summary>Поле таблицы: тип (1 - байт, 4 - строка), значение.</summary>
        static byte[] Field(int table, int row, int field)
        {
            string text = null;
            bool known = row >= 1 && row <= Tables.Length;
            if (table == 1 && field == 1)
            {
                return new byte[] { 1, known ? Tables[row - 1] : (byte)0 };
            }
            if (table == 1 && known)
            {
                // типы полей: в таблице 100 поля 4, 5, 14 - байты, остальные - строки
                int f = field - 4;
                return new byte[] { 1, (byte)(Tables[row - 1] == 100 && (f == 4 || f == 5 || f == 14) ? 1 : 4) };
            }
            if (table == 18 && field == 1)
            {
                text = "0012345678";
            }
            else if (table == 100 && field == 16)
            {
                text = "9999078900001234";
            }
            else if (table == 100 && field == 4)
            {
                return new byte[] { 1, 1 };
            }
            if (text == null)
            {
                return new byte[5];
            }
            byte[] value = Win1251.GetBytes(text);
            byte[] data = new byte[1 + value.Length];
            data[0] = 4;
            value.CopyTo(data, 1);
            return data;
        }

        /// <summary>Теги документа о регистрации: 1012 дата и время, 1077 ФП, 1189 версия ФФД (4 - ФФД 1.2).</summary>
        static byte[] Tag(int tag)
        {
            switch (tag)
            {
                case 1012:
                    return new byte[] { RegDate[0], RegDate[1], RegDate[2], 0, RegDate[4], RegDate[3] };
                case 1077:
                    byte[] data = new byte[4];
                    Put(data, 0, RegSign, 4);
                    return data;
                case 1189:
                    return new byte[] { 4 };
            }
            return new byte[4];
        }

        static long Get(byte[] buffer, int at, int count)
        {
            long value = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                value = value * 256 + buffer[at + i];
            }
            return value;
        }

        static void Put(byte[] buffer, int at, long value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[at + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
