/*
 * Writes one field of a device table. It sends command 80 with a 5000 timeout and a payload of the
 * table byte, the row as two bytes (high then low), the column byte and the encoded value. Strings
 * skip the write when the field already holds them. Strings are space-padded to a width taken from
 * the argument or read from the device, and a successful string write stores that width in
 * LastStringLength for later skip checks.
 */
using System;
using System.Timers;
using System.IO;

 
namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {        
        public bool SetValueInTable(Int32 Table, Int32 Row, Int32 Col, dynamic Value, Int32 Lenght = 0)
        {
            // The skip check runs only when no width is passed and an earlier string write
            // recorded one.
            if (Value.GetType() == typeof(string) && Lenght == 0 && LastStringLength != 0)
            {
                bool Done = FieldAlreadyEquals(Table, Row, Col, Value, LastStringLength);
                if (Done)
                {
                    return Done;
                }
            }

            // Row 300 gives RowHigh 1 and RowLow 44.
            Byte RowHigh = (byte)((Row >> 8) & 0xFF);
            Byte RowLow = (byte)((Row >> 0) & 0xFF);

            MemoryStream OutStr = new MemoryStream();
            System.IO.BinaryWriter OutBin = new System.IO.BinaryWriter(OutStr);
            OutBin.Write((Byte)Table);
            OutBin.Write((Byte)RowHigh);
            OutBin.Write((Byte)RowLow);
            OutBin.Write((Byte)Col);

            if (Value.GetType() == typeof(string))
            {
                if (Lenght != 0)
                {
                    Value = Value.PadRight(Lenght);
                }
                else
                {                                                
                    // The current field's length sets the padding width, so a 10-character field
                    // turns "ABC" into "ABC" plus seven spaces.
                    string CurrentValue = GetValueInTable(Table, Row, Col, typeof(string), 0, true, false);
                    if (CurrentValue == null)
                    {
                        Error = WriteFieldErrorText;
                        return false;
                    }
                    Lenght = CurrentValue.Length;
                    Value = Value.PadRight(Lenght);                                                
                }                    
                StringToStream(OutBin, Value, Lenght);
            }
            else if (Value.GetType() == typeof(byte))
            {
                OutBin.Write((byte)Value);
            }
            else if (Value.GetType() == typeof(int))
            {
                // Lenght is cast to a byte and passed as the int's encoding width.
                IntToStream(OutBin, Value, (byte)Lenght);
            }
            else if (Value.GetType() == typeof(byte[]))
            {
                OutBin.Write(Value);
            }

            byte[] Res = RunCommand(80, OutStr, true, 0, 5000);
            // A true result means the command failed, so the method returns false and
            // LastStringLength stays unchanged.
            bool An = IsCommandBad(null, Res, false, false, WriteFieldErrorText, false);
            if (!An)
            {
                if (Value.GetType() == typeof(string))
                {
                    LastStringLength = Lenght; 
                }                
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Текст ошибки записи поля таблицы
        /// </summary>
        private const string WriteFieldErrorText = "Не удалось записать поле таблицы";

        /// <summary>
        /// Поле таблицы уже содержит строку (до длины Lenght, без хвостовых пробелов и нулей) - запись не нужна
        /// </summary>
        public bool FieldAlreadyEquals(Int32 Table, Int32 Row, Int32 Col, string Value, Int32 Lenght)
        {
            // Error is cleared even when the read returns null, so a failed read just yields
            // false.
            string CurrentValue = GetValueInTable(Table, Row, Col, typeof(string), 0, true, false);
            Error = string.Empty;
            // With Lenght 4, Value "ABCDEF" becomes "ABCD", which matches a field holding "ABCD"
            // followed by spaces or NULs.
            return CurrentValue != null && CurrentValue.TrimEnd(' ', '\0') == (Value.Length > Lenght ? Value.Substring(0, Lenght) : Value).TrimEnd(' ', '\0');
        }
    }
}
