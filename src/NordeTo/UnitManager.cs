using System;
using System.Collections.Generic;

namespace NordeTo
{
    /// <summary>
    /// Устройства сервера по номеру
    /// </summary>
    public class UnitManager
    {
        public Dictionary<int, Unit> Units = new Dictionary<int, Unit>();

        public class ExecuteData
        {
        }
    }

    /// <summary>
    /// Выполнение команд для HTTP и расширения браузера
    /// </summary>
    public static class MenegerServer
    {
        public static List<object> List(UnitManager.ExecuteData ExecuteData, Unit.DataCommand DataCommand, string Filter)
        {
            List<object> Rez = new List<object>();
            lock (Global.UnitManager)
            {
                foreach (KeyValuePair<int, Unit> Un in Global.UnitManager.Units)
                {
                    Rez.Add(new
                    {
                        NumDevice = Un.Key,
                        Un.Value.UnitName,
                        Un.Value.NameDevice,
                        Un.Value.UnitDescription,
                        Un.Value.UnitEquipmentType,
                        Un.Value.UnitVersion,
                        Un.Value.IsInit,
                        Un.Value.Error
                    });
                }
            }
            return Rez;
        }

        /// <summary>
        /// Выполняет команду на устройстве NumDevice (0 - первое), по одной команде на устройство
        /// </summary>
        public static Unit.CommandResult Execute(Unit.DataCommand DataCommand)
        {
            Unit.CommandResult RezultCommand = new Unit.CommandResult();
            RezultCommand.Command = DataCommand.Command;
            Unit Unit = null;
            lock (Global.UnitManager)
            {
                foreach (KeyValuePair<int, Unit> Un in Global.UnitManager.Units)
                {
                    if (DataCommand.NumDevice == 0 || DataCommand.NumDevice == Un.Key)
                    {
                        Unit = Un.Value;
                        break;
                    }
                }
            }
            if (Unit == null)
            {
                RezultCommand.Status = Unit.ExecuteStatus.Error;
                RezultCommand.Error = "Устройство " + DataCommand.NumDevice + " не найдено";
            }
            else
            {
                lock (Unit)
                {
                    try
                    {
                        Unit.ExecuteCommand(DataCommand, RezultCommand);
                    }
                    catch (Exception ex)
                    {
                        RezultCommand.Status = Unit.ExecuteStatus.Error;
                        RezultCommand.Error = Global.GetErrorMessagee(ex);
                    }
                }
            }
            RezultCommand.IdCommand = DataCommand.IdCommand;
            return RezultCommand;
        }
    }

    public static class ByteArrayComparer
    {
        public static bool AreEqual(byte[] Left, byte[] Right)
        {
            if (Left.Length != Right.Length)
            {
                return false;
            }
            for (int i = 0; i < Left.Length; i++)
            {
                if (Left[i] != Right[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
