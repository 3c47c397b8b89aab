using Microsoft.CSharp.RuntimeBinder;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace NordeTo
{
	public partial class Atol : SerialSocketPort
	{
		public override void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false)
		{
			if (HasFn == false)
				return;
			Error = string.Empty;
			bool id = PortOpen();
			if (IsCommandBad(null, null, id) == true)
				return;
			byte[] i;
			Kkm.Fn_Number = GetValueInRegistr(47, 0, 0, typeof(string), 16, 0);
			if (Error != string.Empty)
			{
				i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x31 }));
				if (IsCommandBad(null, i, false, false, StringTable.Get(-955239647)) == false)
				{
					Kkm.Fn_Number = StringFromStream(i, 2, 16);
				}
				Error = string.Empty;
			}
			if (EnterMode(4) == false)
			{
				if (id == true)
				{
					PortClose();
				}
				return;
			}
			Kkm.UrlOfd = InvokeByName(GetValueInTable(19, 1, 6, typeof(string)), StringTable.Get(-955239700));
			Kkm.UrlServerOfd = InvokeByName(GetValueInTable(19, 1, 1, typeof(string)), StringTable.Get(-955239700));
			byte[] @if = GetValueInTable(19, 1, 2, typeof(byte[]), 2); Kkm.PortServerOfd = (((@if[2] << 8) + @if[3])).ToString();
			EnterMode(0);
			if (Full == true & IsFullOfdStatusRead == false)
			{
				i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x43 }));
				for (int ic = 1; ic < 20; ic++)
				{
					byte[] @is = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x43, (byte)ic }));
					if (@is.Length <= 40) { break; }
					i = @is;
				}
				Error = string.Empty;
				if (i.Length > 40)
				{
					Kkm.TaxVariant = string.Empty;
					byte on = i[39];
					for (int ic = 0; ic <= 5; ic++)
					{
						if (((on >> ic) & 1) == 1)
						{
							if (Kkm.TaxVariant != string.Empty)
							{
								Kkm.TaxVariant += StringTable.Get(-955245024); // ;
							}
							Kkm.TaxVariant += ic.ToString();
						}
					}
					Kkm.RegNumber = StringFromStream(i, 18, 20, true).Trim();
					Kkm.EncryptionMode = (i[40] & 1) > 0;
					Kkm.OfflineMode = (i[40] & 2) > 0;
					Kkm.AutomaticMode = (i[40] & 4) > 0;
					Kkm.ServiceMode = (i[40] & 8) > 0;
					Kkm.BSOMode = (i[40] & 16) > 0;
					Kkm.InternetMode = (i[40] & 32) > 0;
				}
				Kkm.InnOfd = InvokeByName(ReadProp(1017, typeof(string)), StringTable.Get(-955239700));
				Kkm.AddressSettle = InvokeByName(ReadProp(1009, typeof(string)), StringTable.Get(-955239700));
				byte[] @in = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x32 }));
				if (IsCommandBad(null, @in) == false)
				{
					Kkm.FN_Status = (byte)(@in[2] & 0b00001111);
				}
				else
				{
					Kkm.FN_Status = 0;
					Error = string.Empty;
				}
				IsInitOfd = true;
			}
			Kkm.FN_IsFiscal = false;
			Kkm.FN_MemOverflowl = false;
			i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x30 }));
			if (IsCommandBad(null, i) == false)
			{
				Kkm.FN_Status = (byte)(i[2] & 0b00001111);
				if (i[2] == 3) { Kkm.FN_IsFiscal = true; }
				if ((i[6] & 0b00000100) == 0b00000100) { Kkm.FN_MemOverflowl = true; }
			}
			else
			{
				Kkm.FN_Status = 0;
				Error = string.Empty;
			}
			Kkm.FN_DateEnd = new DateTime();
			i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x32 }));
			if (IsCommandBad(null, i) == false)
			{
				try
				{
					Kkm.FN_DateEnd = new DateTime(2000 + i[2], i[3], i[4]);
				}
				catch
				{
				}
			}
			else
			{
				Error = string.Empty;
			}
			Kkm.OFD_NumErrorDoc = 0;
			Kkm.OFD_DateErrorDoc = new DateTime();
			i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x20 }));
			if (IsCommandBad(null, i) == false)
			{
				Kkm.OFD_NumErrorDoc = (i[5] << 8) + i[4];
				try
				{
					Kkm.OFD_DateErrorDoc = new DateTime(2000 + i[10], i[11], i[12], i[13], i[14], 0);
				}
				catch
				{
				}
			}
			else
			{
				Error = string.Empty;
			}
			i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x21, 0x1 }));
			if (IsCommandBad(null, i) == true)
			{
				Error = string.Empty;
			}
			int caf = GetValueInRegistr(43, 0, 0, typeof(Int32), 3, 0); string st = caf.ToString(StringTable.Get(-955239781)); StringBuilder cag = new StringBuilder(); string sss = st.Substring(0, 2);
			if (sss == StringTable.Get(-955239792)) // 00
			{
				cag.Append(StringTable.Get(-955239763)); // Ошибка формирования ФПД 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239799)) // 01
			{
				cag.Append(StringTable.Get(-955239933)); // Ошибка в параметрах ФПД 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239802)) // 02
			{
				cag.Append(StringTable.Get(-955239038)); // Не хватает памяти для хранения ФПД 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239745)) // 03
			{
				cag.Append(StringTable.Get(-955239071)); // Ошибка преобразования 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239756)) // 04
			{
				cag.Append(StringTable.Get(-955239176)); // Не введены регистрационные данные ККТ 
				cag.Append(StringTable.Get(-955239926));
			}
			cag.Append(StringTable.Get(-955239926));
			sss = st.Substring(2, 2);
			if (sss == StringTable.Get(-955239792)) // 00
			{
				cag.Append(StringTable.Get(-955239342)); // Ошибок нет 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239799)) // 01
			{
				cag.Append(StringTable.Get(-955239415)); // Не совпадает ИНН в регистрационных данных и в параметрах ККТ 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239802)) // 02
			{
				cag.Append(StringTable.Get(-955238412)); // ИНН в Таблице_15/1017 имеет неверный формат 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239745)) // 03
			{
				cag.Append(StringTable.Get(-955238465)); // Не заполнен ИНН в Таблице_15/1017 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239756)) // 04
			{
				cag.Append(StringTable.Get(-955238586)); // Нет подключения к ОФД 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239259)) // 05
			{
				cag.Append(StringTable.Get(-955238643)); // В таблице_15/1009 нет адреса для проверки чеков в интернете 
				cag.Append(StringTable.Get(-955239926));
			}
			sss = st.Substring(4, 2);
			if (sss == StringTable.Get(-955239792)) // 00
			{
				cag.Append(StringTable.Get(-955238761)); // Ошибок нет 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239799)) // 01
			{
				cag.Append(StringTable.Get(-955238820));
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239802)) // 02
			{
				cag.Append(StringTable.Get(-955238887)); // ИНН в Таблице_15/1017 имеет неверный формат 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239745)) // 03
			{
				cag.Append(StringTable.Get(-955238856)); // Не заполнен ИНН в Таблице_15/1017 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239756)) // 04
			{
				cag.Append(StringTable.Get(-955237923));
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955239259)) // 05
			{
				cag.Append(StringTable.Get(-955238002));
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955238662))
			{
				cag.Append(StringTable.Get(-955238057));
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955238669)) // 07
			{
				cag.Append(StringTable.Get(-955238122)); // Ошибка связи с ФН 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955238680)) // 08
			{
				cag.Append(StringTable.Get(-955238179)); // Таймаут в ответ на запрос в ФН 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955238687)) // 06
			{
				cag.Append(StringTable.Get(-955238258)); // Ошибка связи с ОФД 
				cag.Append(StringTable.Get(-955239926));
			}
			else if (sss == StringTable.Get(-955238754))
			{
				cag.Append(StringTable.Get(-955238313)); // Нет связи с БСО 
				cag.Append(StringTable.Get(-955239926));
			}
			Kkm.OFD_Error = cag.ToString();
			if (Kkm.OFD_Error == StringTable.Get(-955239926)) { Kkm.OFD_Error = string.Empty; }
			if (ReadInfoReg == true)
			{
				try
				{
					i = null;
					i = RunCommand((byte)0xA4, new MemoryStream(new byte[] { 0x43, 0x01 }));
					DateTime cai = new DateTime(2000 + i[2], i[3], i[4], i[5], i[6], 0);
					uint folowfr, folowfd;
					folowfr = i[42] + (((uint)i[43]) << 8) + (((uint)i[44]) << 16) + (((uint)i[45]) << 24);
					folowfd = i[46] + (((uint)i[47]) << 8) + (((uint)i[48]) << 16) + (((uint)i[49]) << 24);
					Error = string.Empty;
					Kkm.InfoRegKkt = StringTable.Get(-955241224) + cai.ToString(StringTable.Get(-955241233)) + StringTable.Get(-955241322) + folowfr.ToString(StringTable.Get(-955242532)) + StringTable.Get(-955241339) + folowfd.ToString(StringTable.Get(-955242532));
				}
				catch (Exception)
				{
					Kkm.InfoRegKkt = StringTable.Get(-955238348);
				}
			}
			LastCommandTime = DateTime.Now;
			IsFullOfdStatusRead = Full;
			if (id == true)
			{
				PortClose();
			}
		}
		private static dynamic InvokeByName(object target, string methodName)
		{
			CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
				Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(Atol),
					new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
			return site.Target(site, target);
		}
		public override void GetCheckAndSession(Unit.CommandResult RezultCommand)
		{
			int cont = 0; bool sm = false;
			if (HasFn == true)
			{
				Error = string.Empty;
				cont = GetValueInRegistr(53, 0, 0, typeof(Int32), 3, 0);
				if (Error != string.Empty)
				{
					Error = string.Empty;
				}
				else
				{
					sm = true;
				}
			}
			if ((HasFn == false) || (sm == false))
			{
				cont = GetValueInRegistr(19, 0, 0, typeof(Int32), 2, 2);
			}
			if (IsCommandBad(RezultCommand, null, false, false, StringTable.Get(-955237401)) == true) // Пересмена не требуется 
			{
				return;
			}
			int sess = GetValueInRegistr(21, 0, 0, typeof(Int32), 2, 0) + 1;
			if (IsCommandBad(RezultCommand, null, false, false, StringTable.Get(-955237542)) == true) // Пересмена не требуется 
			{
				return;
			}
			RezultCommand.CheckNumber = cont;
			RezultCommand.SessionNumber = sess;
		}
	}
}
