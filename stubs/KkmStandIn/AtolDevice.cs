// Заглушка ККТ АТОЛ: не настоящее устройство. Протокол АТОЛ, нижний уровень v.3, на loopback TCP:
// кадр FE, длина (7 + 7 бит), номер пакета, данные, CRC8 (полином 31h, начальное FFh) со стаффингом
// FE -> FD EE, FD -> FD ED. Транспортные команды: C1 (добавить задание: флаги, номер задания, пароль (2),
// команда, параметры; ответ A3 и результат) и C4 (очистить очередь; ответ A5 и номер задания).
// Ответы команд - по раскладке протокола АТОЛ (55h, код ошибки, данные; числа в BCD).
// Держит только смену, номера документа и смены, наличность в ящике, режим и суммы открытого чека.
using System;
using System.IO;
using System.Text;

namespace KkmStandIn
{
    public class AtolDevice : StandInDevice
    {
        static readonly Encoding Dos = Encoding.GetEncoding(866);
        const string Name = "АТОЛ 30Ф";
        const byte Model = 61;
        const long Serial = 12345678;
        const string FnNumber = "9999078900001234";
        const int Width = 48;

        int mode;
        bool shiftOpen;
        DateTime shiftEnd = DateTime.Now;
        int shift;
        int document;
        long cash;
        // открытый чек: тип (0 - закрыт), сумма, оплачено наличными и иначе (копейки)
        int checkType;
        long checkSum, cashPaid, otherPaid;
        byte lastTask;

        public AtolDevice(int port) : base(port)
        {
        }

        protected override void Serve(Stream stream)
        {
            while (true)
            {
                while (ReadByte(stream) != 0xFE)
                {
                }
                int length = ReadByte(stream);
                length += ReadByte(stream) << 7;
                byte id = ReadByte(stream);
                byte[] data = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    data[i] = Unstuff(stream);
                }
                if (Unstuff(stream) != Crc(id, data))
                {
                    Log("неверная CRC пакета " + id);
                    continue;
                }
                byte[] answer;
                if (data[0] == 0xC1)
                {
                    lastTask = data[2];
                    byte[] param = new byte[length - 6];
                    Array.Copy(data, 6, param, 0, param.Length);
                    Log(data[5].ToString("X2") + " " + BitConverter.ToString(param));
                    lock (this)
                    {
                        answer = Join(new byte[] { 0xA3 }, Execute(data[5], param));
                    }
                }
                else if (data[0] == 0xC4)
                {
                    Log("C4 очистка очереди");
                    answer = new byte[] { 0xA5, lastTask };
                }
                else
                {
                    Log("транспортная команда " + data[0].ToString("X2") + " без ответа");
                    continue;
                }
                byte[] frame = Frame(id, answer);
                stream.Write(frame, 0, frame.Length);
            }
        }

        protected virtual byte[] Execute(byte command, byte[] p)
        {
            DateTime now = DateTime.Now;
            byte[] ok = { 0x55, 0, 0 };
            switch (command)
            {
                case 0x3F: // состояние: D, кассир, номер в зале, дата, время, флаги, заводской номер, модель, версия (2), режим, чек, смена, состояние чека, сумма чека, точка, порт
                    return Join(new byte[] { 0x44, 0x01, 0x01 }, Digits(now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second),
                        new byte[] { (byte)(0x09 | (shiftOpen ? 0x02 : 0)) }, Bcd(Serial, 4), new byte[] { Model, 0x03, 0x00, (byte)mode },
                        Bcd(document, 2), Bcd(shift, 2), new byte[] { (byte)checkType }, Bcd(checkSum, 5), new byte[] { 2, 6 });
                case 0xA5: // тип устройства: ошибка, протокол, тип, модель, режим (2), версия (5), название
                    return Join(new byte[] { 0, 0x03, 0x01, Model, (byte)mode, 0, 0x03, 0x00, 0x00, 0x00, 0x01 }, Dos.GetBytes(Name));
                case 0x45: // код состояния: режим (подрежим в старшей тетраде), флаги
                    return new byte[] { 0x55, (byte)mode, 0 };
                case 0x48: // выход в режим выбора
                    mode = 0;
                    return ok;
                case 0x56: // вход в режим: режим (BCD), пароль (4)
                    mode = p[0] & 0x0F;
                    return ok;
                case 0x59: // аннулирование чека
                    checkType = 0;
                    return ok;
                case 0x9A: // открыть смену
                    if (!shiftOpen)
                    {
                        shiftOpen = true;
                        shift++;
                        document++;
                        shiftEnd = now.AddHours(24);
                    }
                    return ok;
                case 0x5A: // Z-отчет: смена закрыта, после печати - режим выбора
                    if (shiftOpen)
                    {
                        shiftOpen = false;
                        document++;
                        shiftEnd = now;
                    }
                    mode = 0;
                    return ok;
                case 0x67: // отчет без гашения: после печати - режим выбора
                    mode = 0;
                    return ok;
                case 0x49: // внесение: флаги, сумма (5)
                    cash += FromBcd(p, 1, 5);
                    return ok;
                case 0x4F: // выплата
                    cash -= FromBcd(p, 1, 5);
                    return ok;
                case 0x4D: // наличность в ящике (7)
                    return Join(new byte[] { 0x55 }, Bcd(cash, 7));
                case 0x92: // открыть чек: флаги, тип
                    checkType = p[1];
                    checkSum = cashPaid = otherPaid = 0;
                    return ok;
                case 0xE6: // регистрация позиции: флаги, наименование (64), цена (6), количество (5, три знака)
                    checkSum += FromBcd(p, 65, 6) * FromBcd(p, 71, 5) / 1000;
                    return ok;
                case 0x99: // оплата: флаги, тип (1 - наличными), сумма (5); ответ: остаток (5), сдача (5)
                    if (p[1] == 1)
                    {
                        cashPaid += FromBcd(p, 2, 5);
                    }
                    else
                    {
                        otherPaid += FromBcd(p, 2, 5);
                    }
                    return Join(new byte[] { 0x55, 0 }, Bcd(Math.Max(0, checkSum - cashPaid - otherPaid), 5), Bcd(Math.Max(0, cashPaid + otherPaid - checkSum), 5));
                case 0x4A: // закрыть чек: наличные за вычетом сдачи в ящик (из ящика для возврата прихода и расхода)
                    long inCash = Math.Min(cashPaid, Math.Max(0, checkSum - otherPaid));
                    cash += checkType == 2 || checkType == 4 ? -inCash : inCash;
                    checkType = 0;
                    document++;
                    return ok;
                case 0xA6: // регистрация ККТ
                    document++;
                    return ok;
                case 0x4B: // время
                case 0x64: // дата
                case 0x4C: // печать строки
                case 0x50: // запись поля таблицы
                case 0x80: // денежный ящик
                case 0x82: // обмен с ОФД
                case 0x8E: // графическая строка
                case 0xA7: // закрытие ФН
                case 0xA8: // печать отчета о регистрации
                case 0xC1: // штрихкод
                case 0xC2: // продолжение штрихкода
                case 0xE8: // запись реквизита
                    return ok;
                case 0x46: // поле таблицы: таблиц заглушка не хранит
                    return Join(new byte[] { 0x55, 0 }, new byte[64]);
                case 0xE9: // чтение реквизита: пустое значение
                    return new byte[] { 0x55, 0, 1, p[0], p[1], 0, 0 };
                case 0x91: // регистр
                    switch (p[0])
                    {
                        case 18: // смена: открыта, дата и время окончания
                            return Join(new byte[] { 0x55, 0, (byte)(shiftOpen ? 1 : 0) }, Digits(shiftEnd.Day, shiftEnd.Month, shiftEnd.Year % 100, shiftEnd.Hour, shiftEnd.Minute, shiftEnd.Second));
                        case 19: // номер документа
                            return Join(new byte[] { 0x55, 0, 0, 0 }, Bcd(document, 2));
                        case 21: // номер последней закрытой смены
                            return Join(new byte[] { 0x55, 0 }, Bcd(shiftOpen ? shift - 1 : shift, 2));
                        case 24: // шрифт: ширина печати в символах, в точках (2), ширина и высота символа
                            return Join(new byte[] { 0x55, 0 }, Bcd(Width, 1), Bcd(Width * 12, 2), new byte[] { 12, 24 });
                        case 43: // ошибки обмена с ОФД
                            return new byte[] { 0x55, 0, 0, 0, 0 };
                        case 47: // номер ФН
                            return Join(new byte[] { 0x55, 0 }, Dos.GetBytes(FnNumber));
                        case 52: // итог регистрации: ФН, дата и время, номер ФД
                            return Join(new byte[] { 0x55, 0 }, Bcd(long.Parse(FnNumber.Substring(6)), 5), Digits(now.Day, now.Month, now.Year % 100, now.Hour, now.Minute), Bcd(document, 5));
                        case 53: // номер последнего документа
                            return Join(new byte[] { 0x55, 0 }, Bcd(document, 3));
                    }
                    break;
                case 0xA4: // запросы ФН
                    switch (p[0])
                    {
                        case 0x30: // статус: фаза (3 - фискальный режим), документ, данные, смена, предупреждения, дата и время, номер ФН, номер ФД
                            return Join(new byte[] { 0x55, 0, 3, 0, 0, (byte)(shiftOpen ? 1 : 0), 0 }, new byte[] { (byte)(now.Year % 100), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute },
                                Dos.GetBytes(FnNumber), BitConverter.GetBytes(document));
                        case 0x31: // номер ФН
                            return Join(new byte[] { 0x55, 0 }, Dos.GetBytes(FnNumber));
                        case 0x32: // срок действия: дата, осталось и сделано перерегистраций
                            DateTime end = now.AddMonths(13);
                            return new byte[] { 0x55, 0, (byte)(end.Year % 100), (byte)end.Month, (byte)end.Day, 11, 1 };
                        case 0x20: // обмен с ОФД: статус, чтение, неотправлено (2), первый документ (4), дата и время (5)
                            return new byte[15] { 0x55, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
                        case 0x21: // количество неподтвержденных документов
                            return new byte[] { 0x55, 0, 0, 0 };
                    }
                    break;
            }
            Log("команда не поддерживается");
            return new byte[] { 0x55, 0x7A };
        }

        static byte Unstuff(Stream stream)
        {
            byte b = ReadByte(stream);
            return b != 0xFD ? b : ReadByte(stream) == 0xEE ? (byte)0xFE : (byte)0xFD;
        }

        static byte Crc(byte id, byte[] data)
        {
            int crc = 0xFF;
            foreach (byte b in Join(new byte[] { id }, data))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x31) & 0xFF : (crc << 1) & 0xFF;
                }
            }
            return (byte)crc;
        }

        static byte[] Frame(byte id, byte[] data)
        {
            MemoryStream frame = new MemoryStream();
            frame.Write(new byte[] { 0xFE, (byte)(data.Length & 0x7F), (byte)(data.Length >> 7), id }, 0, 4);
            foreach (byte b in Join(data, new byte[] { Crc(id, data) }))
            {
                if (b == 0xFE || b == 0xFD)
                {
                    frame.WriteByte(0xFD);
                    frame.WriteByte(b == 0xFE ? (byte)0xEE : (byte)0xED);
                }
                else
                {
                    frame.WriteByte(b);
                }
            }
            return frame.ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }

        /// <summary>Число в BCD, старшие разряды первыми.</summary>
        static byte[] Bcd(long value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--, value /= 100)
            {
                bytes[i] = (byte)((value % 100 / 10 << 4) | (value % 10));
            }
            return bytes;
        }

        /// <summary>По байту BCD на каждое двузначное значение (дата, время).</summary>
        static byte[] Digits(params int[] values)
        {
            byte[] bytes = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i] = Bcd(values[i], 1)[0];
            }
            return bytes;
        }

        static long FromBcd(byte[] data, int pos, int count)
        {
            long value = 0;
            for (int i = pos; i < pos + count; i++)
            {
                value = value * 100 + (data[i] >> 4) * 10 + (data[i] & 0x0F);
            }
            return value;
        }
    }
}
