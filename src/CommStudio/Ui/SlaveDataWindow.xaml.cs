/*
 * A WPF window that views and edits a Modbus slave data store. The area combo chooses holding
 * registers, input registers, coils or discrete inputs as index 0 to 3. Reload fills the grid with
 * one Row per address in the requested range. WriteOne and FillRange write into the selected area
 * through ApplyValue and then call Reload so the grid shows the store's new contents. Addresses
 * outside 0–65535 are skipped everywhere.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
	public partial class SlaveDataWindow : Window
	{
		/// <summary>
		/// One grid line; every column is preformatted text.
		/// </summary>
		public sealed class Row
		{
			public string Addr { get; set; }

			public string Hex { get; set; }

			public string Dec { get; set; }

			public string Int16 { get; set; }

			public string Float { get; set; }
		}

		private readonly ModbusSlaveStore _store;

		public SlaveDataWindow(ModbusSlaveStore store)
		{
			// A null store falls back to the shared slave store in AppState.
			_store = store ?? AppState.SharedSlave;
			InitializeComponent();
			Reload(null, null);
		}

		private bool IsCoilArea()
		{
			return CmbArea.SelectedIndex >= 2;
		}

		private void Reload(object sender, RoutedEventArgs e)
		{
			// Returns quietly while the named controls are still null.
			if (Grid == null || TxtStart == null || CmbArea == null)
			{
				return;
			}
			Grid.Items.Clear();
			int start = ParseInt(TxtStart.Text, 0);
			// The row count is clamped to 1–500; text that is not a number gives 20 rows.
			int count = Math.Min(500, Math.Max(1, ParseInt(TxtCount.Text, 20)));
			bool coils = IsCoilArea();
			bool inputArea = CmbArea.SelectedIndex == 1 || CmbArea.SelectedIndex == 3;
			for (int i = 0; i < count; i++)
			{
				int addr = start + i;
				// Stops at the first address outside the 16-bit range: start 65530 with count 20
				// shows 6 rows, and a negative start shows none.
				if (addr < 0 || addr >= 65536)
				{
					break;
				}
				if (coils)
				{
					bool on = inputArea ? _store.GetDiscrete(addr) : _store.GetCoil(addr);
					// A coil or discrete input shows FF00 or 0000, 1 or 0, and ON or OFF; it has
					// no float value.
					Grid.Items.Add(new Row
					{
						Addr = Prefix() + addr.ToString(CultureInfo.InvariantCulture),
						Hex = on ? "FF00" : "0000",
						Dec = on ? "1" : "0",
						Int16 = on ? "ON" : "OFF",
						Float = ""
					});
					continue;
				}
				ushort reg = inputArea ? _store.GetInput(addr) : _store.GetHolding(addr);
				string floatText = "";
				if (addr + 1 < 65536)
				{
					// The next register is the high word: low 0x0000 with high 0x3F80 gives bits
					// 0x3F800000, shown as 1.0000. The last address, 65535, has no partner and
					// leaves the float column empty.
					uint bits = (uint)((inputArea ? _store.GetInput(addr + 1) : _store.GetHolding(addr + 1)) << 16) | reg;
					floatText = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0).ToString("F4", CultureInfo.InvariantCulture);
				}
				Grid.Items.Add(new Row
				{
					Addr = Prefix() + addr.ToString(CultureInfo.InvariantCulture),
					Hex = "0x" + reg.ToString("X4", CultureInfo.InvariantCulture),
					Dec = reg.ToString(CultureInfo.InvariantCulture),
					Int16 = ((short)reg).ToString(CultureInfo.InvariantCulture),
					Float = floatText
				});
			}
			TxtInfo.Text = string.Format(CultureInfo.InvariantCulture, "显示 {0} 项（最多 500）", Grid.Items.Count);
		}

		/// <summary>
		/// Returns the leading area digit for each address: 4 for holding, 3 for input, 0 for coil
		/// and 1 for discrete, so holding address 10 shows as "410".
		/// </summary>
		private string Prefix()
		{
			switch (CmbArea.SelectedIndex)
			{
			case 0:
				return "4";
			case 1:
				return "3";
			case 2:
				return "0";
			default:
				return "1";
			}
		}

		private static int ParseInt(string s, int def)
		{
			int result;
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				return def;
			}
			return result;
		}

		private static uint ParseU(string s, uint def)
		{
			uint result;
			// Number parsing is left to FrameCodec.ParseNum; any failure yields def.
			if (!FrameCodec.ParseNum(s, out result))
			{
				return def;
			}
			return result;
		}

		private void WriteOne(object sender, RoutedEventArgs e)
		{
			// An address that fails to parse becomes 0, so the write lands on the first address.
			int addr = ParseInt(TxtWAddr.Text, 0);
			uint v = ParseU(TxtWValue.Text, 0u);
			ApplyValue(addr, v);
			Reload(null, null);
		}

		private void FillRange(object sender, RoutedEventArgs e)
		{
			int start = ParseInt(TxtFStart.Text, 0);
			// The fill count is clamped to 1–2000; addresses past 65535 are dropped by ApplyValue
			// rather than wrapped.
			int count = Math.Min(2000, Math.Max(1, ParseInt(TxtFCount.Text, 10)));
			uint v = ParseU(TxtFValue.Text, 0u);
			for (int i = 0; i < count; i++)
			{
				ApplyValue(start + i, v);
			}
			Reload(null, null);
		}

		/// <summary>
		/// Registers keep the low 16 bits of v, so 0x12345 stores 0x2345, and coils and discrete
		/// inputs are set on for any nonzero value.
		/// </summary>
		private void ApplyValue(int addr, uint v)
		{
			if (addr < 0 || addr >= 65536)
			{
				return;
			}
			switch (CmbArea.SelectedIndex)
			{
			case 0:
				_store.SetHolding(addr, (ushort)v);
				break;
			case 1:
				_store.SetInput(addr, (ushort)v);
				break;
			case 2:
				_store.SetCoil(addr, v != 0);
				break;
			default:
				_store.SetDiscrete(addr, v != 0);
				break;
			}
		}
	}
}
