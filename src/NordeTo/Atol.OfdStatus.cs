/*
 * Reads the device's storage and server status into the shared Kkm object, and the current check
 * and session numbers into a command result. ReadStatusOFD opens the port if needed, reads the
 * number, address and port settings, then sends a series of 0xA4 subcommands, each decoded at
 * fixed byte offsets. After a failed optional query it clears Error, so one failure does not stop
 * later queries. InvokeByName calls a method, looked up by name at run time, on each raw table or
 * property value. GetCheckAndSession reads counters from numbered registers and falls back to a
 * second register when the first read fails.
 */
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
			// Without HasFn nothing is read, and every Kkm field keeps its previous value.
			if (HasFn == false)
				return;
			Error = string.Empty;
			// The result is kept so that each exit path calls PortClose only when OpenPort is
			// true.
			bool OpenPort = PortOpen();
			if (IsCommandBad(null, null, OpenPort) == true)
				return;
			byte[] answer;
			// If the register read sets Error, subcommand 0x31 is tried instead and 16 characters
			// are taken from offset 2 of its answer. Error is cleared either way.
			Kkm.Fn_Number = GetValueInRegistr(47, 0, 0, typeof(string), 16, 0);
			if (Error != string.Empty)
			{
				answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x31 }));
				if (IsCommandBad(null, answer, false, false, StringTable.Get(-955239647)) == false)
				{
					Kkm.Fn_Number = StringFromStream(answer, 2, 16);
				}
				Error = string.Empty;
			}
			// Mode 4 is needed for the table reads below. If it cannot be entered, the method
			// returns early and closes the port first when OpenPort is true.
			if (EnterMode(4) == false)
			{
				if (OpenPort == true)
				{
					PortClose();
				}
				return;
			}
			Kkm.UrlOfd = InvokeByName(GetValueInTable(19, 1, 6, typeof(string)), StringTable.Get(-955239700));
			Kkm.UrlServerOfd = InvokeByName(GetValueInTable(19, 1, 1, typeof(string)), StringTable.Get(-955239700));
			// The port number is built big-endian from bytes 2 and 3. For example, 0x1F and 0x90
			// give (31 << 8) + 144 = 8080.
			byte[] portField = GetValueInTable(19, 1, 2, typeof(byte[]), 2); Kkm.PortServerOfd = (((portField[2] << 8) + portField[3])).ToString();
			// Mode 0 is entered again before any 0xA4 subcommands are sent.
			EnterMode(0);
			if (Full == true & IsFullOfdStatusRead == false)
			{
				// The plain 0x43 answer is the default. The loop asks for index 1 to 19 and keeps
				// the last answer longer than 40 bytes, stopping at the first shorter one.
				answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x43 }));
				for (int ic = 1; ic < 20; ic++)
				{
					byte[] registration = RunCommand(0xA4, new MemoryStream(new byte[] { 0x43, (byte)ic }));
					if (registration.Length <= 40) { break; }
					answer = registration;
				}
				Error = string.Empty;
				if (answer.Length > 40)
				{
					Kkm.TaxVariant = string.Empty;
					// Bits 0 to 5 of byte 39 become their bit numbers, joined with a separator
					// string. For example, 0b00000101 gives "0", then the separator, then "2".
					byte taxBits = answer[39];
					for (int ic = 0; ic <= 5; ic++)
					{
						if (((taxBits >> ic) & 1) == 1)
						{
							if (Kkm.TaxVariant != string.Empty)
							{
								Kkm.TaxVariant += StringTable.Get(-955245024); // ;
							}
							Kkm.TaxVariant += ic.ToString();
						}
					}
					Kkm.RegNumber = StringFromStream(answer, 18, 20, true).Trim();
					// Each of the low six bits of byte 40 maps to one boolean mode flag.
					Kkm.EncryptionMode = (answer[40] & 1) > 0;
					Kkm.OfflineMode = (answer[40] & 2) > 0;
					Kkm.AutomaticMode = (answer[40] & 4) > 0;
					Kkm.ServiceMode = (answer[40] & 8) > 0;
					Kkm.BSOMode = (answer[40] & 16) > 0;
					Kkm.InternetMode = (answer[40] & 32) > 0;
				}
				Kkm.InnOfd = InvokeByName(ReadProp(1017, typeof(string)), StringTable.Get(-955239700));
				Kkm.AddressSettle = InvokeByName(ReadProp(1009, typeof(string)), StringTable.Get(-955239700));
				byte[] fnAnswer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x32 }));
				if (IsCommandBad(null, fnAnswer) == false)
				{
					// Only the low four bits of byte 2 are stored. If the query fails, the status
					// is set to 0.
					Kkm.FN_Status = (byte)(fnAnswer[2] & 0b00001111);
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
			answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x30 }));
			if (IsCommandBad(null, answer) == false)
			{
				Kkm.FN_Status = (byte)(answer[2] & 0b00001111);
				// FN_IsFiscal checks the whole of byte 2 against 3, not only the masked low
				// nibble.
				if (answer[2] == 3) { Kkm.FN_IsFiscal = true; }
				if ((answer[6] & 0b00000100) == 0b00000100) { Kkm.FN_MemOverflowl = true; }
			}
			else
			{
				Kkm.FN_Status = 0;
				Error = string.Empty;
			}
			// The default DateTime stays in place whenever the query fails or the bytes make an
			// invalid date, because the constructor's exception is swallowed.
			Kkm.FN_DateEnd = new DateTime();
			answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x32 }));
			if (IsCommandBad(null, answer) == false)
			{
				try
				{
					Kkm.FN_DateEnd = new DateTime(2000 + answer[2], answer[3], answer[4]);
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
			answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x20 }));
			if (IsCommandBad(null, answer) == false)
			{
				// The document count is little-endian. For example, byte 4 = 0x10 and byte 5 =
				// 0x02 give 0x0210 = 528.
				Kkm.OFD_NumErrorDoc = (answer[5] << 8) + answer[4];
				try
				{
					Kkm.OFD_DateErrorDoc = new DateTime(2000 + answer[10], answer[11], answer[12], answer[13], answer[14], 0);
				}
				catch
				{
				}
			}
			else
			{
				Error = string.Empty;
			}
			answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x21, 0x1 }));
			if (IsCommandBad(null, answer) == true)
			{
				Error = string.Empty;
			}
			// The register value is formatted as a string and split into three two-character codes
			// at offsets 0, 2 and 4. The format must give at least six characters, or Substring
			// throws. Each code picks one message, followed by a separator.
			int ofdStatus = GetValueInRegistr(43, 0, 0, typeof(Int32), 3, 0); string ofdStatusDigits = ofdStatus.ToString(StringTable.Get(-955239781)); StringBuilder ofdErrors = new StringBuilder(); string code = ofdStatusDigits.Substring(0, 2);
			if (code == StringTable.Get(-955239792)) // 00
			{
				ofdErrors.Append(StringTable.Get(-955239763)); // Ошибка формирования ФПД 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239799)) // 01
			{
				ofdErrors.Append(StringTable.Get(-955239933)); // Ошибка в параметрах ФПД 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239802)) // 02
			{
				ofdErrors.Append(StringTable.Get(-955239038)); // Не хватает памяти для хранения ФПД 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239745)) // 03
			{
				ofdErrors.Append(StringTable.Get(-955239071)); // Ошибка преобразования 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239756)) // 04
			{
				ofdErrors.Append(StringTable.Get(-955239176)); // Не введены регистрационные данные ККТ 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			// The separator is always appended after the first group, whether or not a first-group
			// code matched.
			ofdErrors.Append(StringTable.Get(-955239926));
			// Second group: it reads characters 2 and 3 of the formatted status.
			code = ofdStatusDigits.Substring(2, 2);
			if (code == StringTable.Get(-955239792)) // 00
			{
				ofdErrors.Append(StringTable.Get(-955239342)); // Ошибок нет 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239799)) // 01
			{
				ofdErrors.Append(StringTable.Get(-955239415)); // Не совпадает ИНН в регистрационных данных и в параметрах ККТ 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239802)) // 02
			{
				ofdErrors.Append(StringTable.Get(-955238412)); // ИНН в Таблице_15/1017 имеет неверный формат 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239745)) // 03
			{
				ofdErrors.Append(StringTable.Get(-955238465)); // Не заполнен ИНН в Таблице_15/1017 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239756)) // 04
			{
				ofdErrors.Append(StringTable.Get(-955238586)); // Нет подключения к ОФД 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239259)) // 05
			{
				ofdErrors.Append(StringTable.Get(-955238643)); // В таблице_15/1009 нет адреса для проверки чеков в интернете 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			// Third group: it reads characters 4 and 5. Codes with no matching branch add nothing.
			code = ofdStatusDigits.Substring(4, 2);
			if (code == StringTable.Get(-955239792)) // 00
			{
				ofdErrors.Append(StringTable.Get(-955238761)); // Ошибок нет 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239799)) // 01
			{
				ofdErrors.Append(StringTable.Get(-955238820));
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239802)) // 02
			{
				ofdErrors.Append(StringTable.Get(-955238887)); // ИНН в Таблице_15/1017 имеет неверный формат 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239745)) // 03
			{
				ofdErrors.Append(StringTable.Get(-955238856)); // Не заполнен ИНН в Таблице_15/1017 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239756)) // 04
			{
				ofdErrors.Append(StringTable.Get(-955237923));
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955239259)) // 05
			{
				ofdErrors.Append(StringTable.Get(-955238002));
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955238662))
			{
				ofdErrors.Append(StringTable.Get(-955238057));
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955238669)) // 07
			{
				ofdErrors.Append(StringTable.Get(-955238122)); // Ошибка связи с ФН 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955238680)) // 08
			{
				ofdErrors.Append(StringTable.Get(-955238179)); // Таймаут в ответ на запрос в ФН 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955238687)) // 06
			{
				ofdErrors.Append(StringTable.Get(-955238258)); // Ошибка связи с ОФД 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			else if (code == StringTable.Get(-955238754))
			{
				ofdErrors.Append(StringTable.Get(-955238313)); // Нет связи с БСО 
				ofdErrors.Append(StringTable.Get(-955239926));
			}
			Kkm.OFD_Error = ofdErrors.ToString();
			// If the builder holds only one separator, no message was added, and OFD_Error becomes
			// empty.
			if (Kkm.OFD_Error == StringTable.Get(-955239926)) { Kkm.OFD_Error = string.Empty; }
			if (ReadInfoReg == true)
			{
				try
				{
					answer = RunCommand(0xA4, new MemoryStream(new byte[] { 0x43, 0x01 }));
					// Registration time is read from bytes 2 to 6. The document number and sign
					// come from bytes 42 to 45 and 46 to 49, each little-endian. For example,
					// bytes 01 00 00 00 give 1. A short answer or an invalid date throws, and the
					// fallback text is stored instead.
					DateTime registrationTime = new DateTime(2000 + answer[2], answer[3], answer[4], answer[5], answer[6], 0);
					uint fiscalDocNumber, fiscalSign;
					fiscalDocNumber = answer[42] + (((uint)answer[43]) << 8) + (((uint)answer[44]) << 16) + (((uint)answer[45]) << 24);
					fiscalSign = answer[46] + (((uint)answer[47]) << 8) + (((uint)answer[48]) << 16) + (((uint)answer[49]) << 24);
					Error = string.Empty;
					Kkm.InfoRegKkt = StringTable.Get(-955241224) + registrationTime.ToString(StringTable.Get(-955241233)) + StringTable.Get(-955241322) + fiscalDocNumber.ToString(StringTable.Get(-955242532)) + StringTable.Get(-955241339) + fiscalSign.ToString(StringTable.Get(-955242532));
				}
				catch (Exception)
				{
					Kkm.InfoRegKkt = StringTable.Get(-955238348);
				}
			}
			LastCommandTime = DateTime.Now;
			// Once a full read has been done, later calls with Full skip the registration block
			// until a call with Full false resets this flag.
			IsFullOfdStatusRead = Full;
			if (OpenPort == true)
			{
				PortClose();
			}
		}
		/// <summary>
		/// Binds at run time a call with no arguments to the method named methodName on target,
		/// with Atol as the context type, and returns its result as dynamic. The binder throws if
		/// target has no such method.
		/// </summary>
		private static dynamic InvokeByName(object target, string methodName)
		{
			CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
				Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(Atol),
					new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
			return site.Target(site, target);
		}
		/// <summary>
		/// Sets CheckNumber and SessionNumber on RezultCommand only when both register reads
		/// succeed. Otherwise IsCommandBad gets RezultCommand and the method returns early.
		/// </summary>
		public override void GetCheckAndSession(Unit.CommandResult RezultCommand)
		{
			int checkNumber = 0; bool checkNumberFromFn = false;
			if (HasFn == true)
			{
				Error = string.Empty;
				// With HasFn, register 53 is tried first. A failure there is cleared and causes
				// the fallback read from register 19.
				checkNumber = GetValueInRegistr(53, 0, 0, typeof(Int32), 3, 0);
				if (Error != string.Empty)
				{
					Error = string.Empty;
				}
				else
				{
					checkNumberFromFn = true;
				}
			}
			if ((HasFn == false) || (checkNumberFromFn == false))
			{
				checkNumber = GetValueInRegistr(19, 0, 0, typeof(Int32), 2, 2);
			}
			if (IsCommandBad(RezultCommand, null, false, false, StringTable.Get(-955237401)) == true) // Пересмена не требуется 
			{
				return;
			}
			// The register holds the last session, so 1 is added. For example, a stored 41 gives
			// SessionNumber 42.
			int sessionNumber = GetValueInRegistr(21, 0, 0, typeof(Int32), 2, 0) + 1;
			if (IsCommandBad(RezultCommand, null, false, false, StringTable.Get(-955237542)) == true) // Пересмена не требуется 
			{
				return;
			}
			RezultCommand.CheckNumber = checkNumber;
			RezultCommand.SessionNumber = sessionNumber;
		}
	}
}
