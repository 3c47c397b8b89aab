// Заглушка ККМ СервисПлюс: не настоящее устройство. Кадр STX, пароль (4 символа), ID пакета,
// код команды (2 hex-символа), поля через 0x1C, ETX, BCC (XOR всех байт после STX до ETX, 2 hex-символа).
// Отвечает: STX, ID пакета, код команды, статус "00", поля через 0x1C, ETX, BCC.
// Держит только состояние смены и номер документа.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KkmStandIn
{
    public class ServisPlusDevice : StandInDevice
    {
        static readonly Encoding enc = Encoding.GetEncoding(866);
        static readonly string[] TaxRates = { "20", "10", "0", "0", "0" };  //Налоговые ставки 0..4 (0 второй раз - без НДС)
        readonly object sync = new object();
        bool shiftOpen;
        int docNumber;

        public ServisPlusDevice(int port) : base(port)
        {
        }

        protected override void Serve(Stream stream)
        {
            while (true)
            {
                while (ReadByte(stream) != 0x02)
                {
                }
                List<byte> body = new List<byte>();                     //от пароля до ETX включительно
                byte b;
                do
                {
                    b = ReadByte(stream);
                    body.Add(b);
                }
                while (b != 0x03);
                string bcc = enc.GetString(new[] { ReadByte(stream), ReadByte(stream) });
                if (body.Count < 8 || Bcc(body) != bcc)
                {
                    Log("кадр с неверной BCC отброшен");
                    continue;
                }
                List<string> fields = new List<string>();                 //поля до 0x1C (в CP866 Mono 0x1C - не управляющий символ)
                for (int i = 7, start = 7; i < body.Count - 1; i++)
                {
                    if (body[i] == 0x1c)
                    {
                        fields.Add(enc.GetString(body.ToArray(), start, i - start));
                        start = i + 1;
                    }
                }
                string command = enc.GetString(body.ToArray(), 5, 2);
                Log(command + " " + string.Join("|", fields));
                string[] answer = Answer(command, fields);

                List<byte> frame = new List<byte> { body[4] };              //ID пакета
                frame.AddRange(enc.GetBytes(command + "00"));
                foreach (string field in answer)
                {
                    frame.AddRange(enc.GetBytes(field));
                    frame.Add(0x1c);
                }
                frame.Add(0x03);
                frame.AddRange(enc.GetBytes(Bcc(frame)));
                frame.Insert(0, 0x02);
                stream.Write(frame.ToArray(), 0, frame.Count);
            }
        }

        string[] Answer(string command, List<string> fields)
        {
            lock (sync)
            {
                switch (command)
                {
                    case "A0":                                              //Статус: фатальный, флаги (бит 2 - смена открыта), документ
                        return new[] { "0", (shiftOpen ? 4 : 0).ToString("X2"), "0" };
                    case "A1":                                              //Налоговая ставка по номеру
                        return new[] { TaxRates[Convert.ToInt32(fields[1], 16)] };
                    case "A5":                                              //ИНН
                        return new[] { "7701234567" };
                    case "A6":                                              //Заводской номер
                        return new[] { "00000000000123" };
                    case "20":                                              //Открыть документ: смена открывается сама
                        shiftOpen = true;
                        return new string[0];
                    case "22":                                              //Закрыть документ: номер документа
                        docNumber++;
                        return new[] { docNumber.ToString() };
                    case "61":                                              //Z-отчет
                        shiftOpen = false;
                        return new string[0];
                    default:                                                //00 дата/время, 21, 24, 25, 36, 23, 60, 80
                        return new string[0];
                }
            }
        }

        static string Bcc(List<byte> bytes)
        {
            int bcc = 0;
            foreach (byte b in bytes)
            {
                bcc ^= b;
            }
            return bcc.ToString("X2");
        }
    }
}
