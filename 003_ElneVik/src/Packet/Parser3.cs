/*
 * Turns an LCP 3 device response into a Display model. ParseStandartPacket reads the run and alarm
 * flags from byte 3 and the setup, menu and reverse flags from byte 4. It then passes the buffer
 * to ParseAsStatus or ParseAsMenu, depending on the menu. Both helpers read length-prefixed
 * character fields that start at offset 6, with the text beginning six bytes after each length
 * byte. A Quick menu gets only the flags.
 */
using System;
using System.Collections;
using System.Linq;
using ElneVik.Common;
using ElneVik.Models;
using ElneVik.Service;
using System.Text.RegularExpressions;

namespace ElneVik.Packet
{
	/// <summary>
	/// Пакет для работы с LCP 3
	/// </summary>
	public class Parser3 : Parser, IParser
	{
		#region Overrides of Parser

		/// <summary>
		/// Разобрать пакет
		/// </summary>
		/// <param name="response">Ответ устройства</param>
		public override Display ParseStandartPacket(byte[] response)
		{
			var model = new Display();
			var bitsLine1 = new BitArray(new byte[] { response[3] });
			// Later bits override earlier ones, so if bits 0 and 2 are both set the state is Run;
			// likewise Alarm wins over OverHeat.
			if (bitsLine1[0]) model.State = State.Auto;
			if (bitsLine1[1]) model.State = State.Stop;
			if (bitsLine1[2]) model.State = State.Run;
			if (bitsLine1[3]) model.AlarmState = AlarmState.OverHeat;
			if (bitsLine1[4]) model.AlarmState = AlarmState.Alarm;
			// A zero status byte marks a message packet, and byte 4 is not read at all.
			if (response[3] == 0)
			{
				model.State = State.Message;
				return model;
			}

			byte sec_byte = 4;
			var bitsLine2 = new BitArray(new byte[] { response[sec_byte] });
			// Setup1 needs bit 6 set and bit 5 clear; every other combination gives Setup2.
			Setup setup = bitsLine2[6] && !bitsLine2[5] ? Setup.Setup1 : Setup.Setup2;
			Menu menu;
			// The checks run in priority order, General then Quick then Status, and a byte with
			// none of these bits set throws.
			if (bitsLine2[4]) menu = Menu.General;
			else if (bitsLine2[3]) menu = Menu.Quick;
			else if (bitsLine2[2]) menu = Menu.Status;
			else
				throw new Exception("Неизвестный пункт меню");
			bool reverse = bitsLine2[1];
			sec_byte++;
			model.Menu = menu;
			model.ActiveSetup = setup;
			model.Reverse = reverse;
			switch (model.Menu)
			{
				case Menu.Status:
					ParseAsStatus(model, response);
					break;
				case Menu.General:
					ParseAsMenu(model, response);
					break;
			}
			return model;
		}

		private static void ParseAsStatus(Display model, byte[] response)
		{
			int pos = 6;
			model.ErrorCode = -1;
			// Byte 6 holds the first field's length, and its text starts at offset 12. With length
			// 5 the text is bytes 12 to 16, and the next length byte is 17.
			var bytes1 = new byte[response[pos]];
			pos += 2;
			pos += 4;
			Array.Copy(response, pos, bytes1, 0, bytes1.Length);
			pos += bytes1.Length;
			string mainInfo = "";
			foreach (var bte in bytes1)
			{
				mainInfo += ((char) bte).ToString();
			}
			// Letters, spaces and '%' are stripped to leave the number, and digits, dots, spaces
			// and the minus sign are stripped to leave the unit, so "-50.0 Hz" gives Value "-50.0"
			// and unit "Hz".
			model.Value = new Regex("[a-zA-Z % ]").Replace(mainInfo, "");
			string type = new Regex("[0-9 . -]").Replace(mainInfo, "");
			// The unit text has to match a ValueType member name, so "%" becomes "Proc".
			type = type.Replace("%", "Proc");
			try
			{
				model.ValueType = (ValueType) Enum.Parse(typeof (ValueType), type);
			}
			catch (Exception e)
			{
				// If the unit is not recognised, the error is logged and ValueType keeps its
				// default.
				ServiceLocator.GetService<ILogger>().Error("UPDATE: Ошибка парсинга типа параметра {0}", e);
			}
			// A zero second length means there is no potentiometer reading.
			if (response[pos] == 0)
				return;
			var bytes2 = new byte[response[pos]];
			pos += 2;
			pos += 4;
			Array.Copy(response, pos, bytes2, 0, bytes2.Length);
			string additionalInfo = bytes2.Aggregate("", (current, b) => current + ((char) b));
			model.IsHavePotencioInfo = true;
			model.Potenciometr = additionalInfo.ToDouble();
		}

		private static void ParseAsMenu(Display model, byte[] response)
		{
			int pos = 6;
			var symbol1 = new byte();
			var symbol2 = new byte();
			var bytes1 = new byte[response[pos]];
			pos += 2;
			// The marker byte sits two bytes after its field's length byte.
			symbol1 = response[pos];
			pos += 4;
			Array.Copy(response, pos, bytes1, 0, bytes1.Length);
			pos += bytes1.Length;
			var bytes2 = new byte[response[pos]];
			pos += 2;
			symbol2 = response[pos];
			pos += 4;
			Array.Copy(response, pos, bytes2, 0, bytes2.Length);

			string key = "";
			foreach (var bte in bytes1)
			{
				key += ((char) bte).ToString();
			}

			string value = "";
			foreach (var bte in bytes2)
			{
				value += ((char) bte).ToString();
			}
			// A 0xff marker takes only the first word of its field, and the key's marker is
			// checked first.
			if (symbol1 == 0xff || symbol2 == 0xff)
			{
				var res = "";
				if (symbol1 == 0xff)
					res = key;
				else
					res = value;
				model.ValueNumber = res.Split(' ')[0];
				return;
			}
			model.ValueNumber = key.Split(' ')[0];
			if (value.Contains("["))
			{
				// Keeps the text between the first brackets, so "Mode [Auto]" gives "Auto".
				model.Value = value.Split('[', ']')[1];
			}
			else
			{
				// A hyphen goes too, but not a minus sign before a digit.
				model.Value = new Regex("[a-zA-Z ]|-(?!\\d)").Replace(value, "");
			}
			// A second marker of 2 flags the value as being edited.
			model.IsValueChanging = (symbol2 == 2);
		}

		#endregion
	}
}
