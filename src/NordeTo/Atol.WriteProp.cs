using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {
              
        /// Записываем свойство
        public void WriteProp(bool Print, int Teg, dynamic Prop, int MaxLenght = -1, int Fill = 0)
        {
            if (Prop == null) return;
            if (MaxLenght == -1)
            {
                if (Prop is string)
                    switch (Teg)
                    {
                        case 1005: // ₴ Адрес отправителя
                            MaxLenght = 100;
                            break;
                        case 1008: // ₴ Телефон или электронный адрес покупателя
                            MaxLenght = 64;
                            break;
                        case 1016: // ₴ ИНН агента по приему платежей
                            MaxLenght = 12;
                            break;
                        case 1026: // ₴ Наименование оператора по приему платежей
                            MaxLenght = 64;
                            break;
                        case 1044: // ₴ Операция платежного агента 
                            MaxLenght = 24;
                            break;
                        case 1045: // ₴ Поставщик платежного агента
                            MaxLenght = 24;
                            break;
                        case 1073: // ₴  Телефон банковского платежного агента
                            MaxLenght = 19;
                            break;
                        case 1074: // ₴ Телефон банковского платежного субагента
                            MaxLenght = 19;
                            break;
                        case 1075: // ₴ Телефон оператора по переводу
                            MaxLenght = 19;
                            break;
                        case 1082: // ₴ Телефон платежного агента
                            MaxLenght = 19;
                            break;
                        case 1083: // ₴ Телефон платежного субагента
                            MaxLenght = 19;
                            break;
                        case 1119: // ₴ Телефон поставщика
                            MaxLenght = 19;
                            break;
                        case 1117:
                            MaxLenght = 64;
                            break;
                    }
                else

                    if (Prop is int)
                {
                    MaxLenght = 8;
                }
                else
                {
                    if (Prop is double || Prop is decimal)
                    {
                        // Округлим до копеек
                        MaxLenght = 8;
                        Prop = (int)Math.Round(Prop * 100);
                    }
                }

            }

            if (HasFn)
            { // Записать стандартное свойство
                var MS = new MemoryStream();
                var BW = new BinaryWriter(MS);

                BW.Write((byte)0x01); // Код запроса
                BW.Write((byte)0x01); // Длина параметров
                BW.Write((byte)0); // Версия структуры свойства
                BW.Write((byte)(Teg & 0xFF));
                BW.Write((byte)(Teg >> 8));

                if (Prop is string)
                { // Строковый формат
                    if (MaxLenght <= 0) MaxLenght = Prop.Length;
                    if (Prop.Length < MaxLenght) MaxLenght = Prop.Length;
                    if (Prop.Length > MaxLenght) Prop = Prop.Substring(0, MaxLenght);
                    BW.Write((byte)(MaxLenght & 0xFF));
                    BW.Write((byte)(MaxLenght >> 8));
                    StringToStream(BW, Prop as string, MaxLenght, (byte)Fill);
                }
                else if (Prop is int)
                {
                    BW.Write((byte)(MaxLenght & 0xFF));
                    BW.Write((byte)(MaxLenght >> 8));
                    int val = (int)Prop;
                    for (int i = 0; i < MaxLenght; i++)
                    {
                        BW.Write((byte)(val & 0xFF));
                        val >>= 8;
                    }
                }
                else if (Prop is byte)
                {
                    BW.Write((byte)1);
                    BW.Write((byte)0);
                    BW.Write((byte)Prop);
                }

                var ans = RunCommand(232, MS, true, 0, 5000);
                IsCommandBad(null, ans, false, false, "", false);

                return;
            }
        }
    }
}
