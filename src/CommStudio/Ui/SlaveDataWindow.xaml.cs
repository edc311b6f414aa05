using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
	public partial class SlaveDataWindow : Window
	{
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
			if (Grid == null || TxtStart == null || CmbArea == null)
			{
				return;
			}
			Grid.Items.Clear();
			int num = ParseInt(TxtStart.Text, 0);
			int num2 = Math.Min(500, Math.Max(1, ParseInt(TxtCount.Text, 20)));
			bool flag = IsCoilArea();
			bool flag2 = CmbArea.SelectedIndex == 1 || CmbArea.SelectedIndex == 3;
			for (int i = 0; i < num2; i++)
			{
				int num3 = num + i;
				if (num3 < 0 || num3 >= 65536)
				{
					break;
				}
				if (flag)
				{
					bool flag3 = (flag2 ? _store.GetDiscrete(num3) : _store.GetCoil(num3));
					Grid.Items.Add(new Row
					{
						Addr = Prefix() + num3.ToString(CultureInfo.InvariantCulture),
						Hex = ((!flag3) ? "0000" : "FF00"),
						Dec = ((!flag3) ? "0" : "1"),
						Int16 = ((!flag3) ? "OFF" : "ON"),
						Float = ""
					});
					continue;
				}
				ushort num4 = (flag2 ? _store.GetInput(num3) : _store.GetHolding(num3));
				string text = "";
				if (num3 + 1 < 65536)
				{
					uint num5 = (uint)((flag2 ? _store.GetInput(num3 + 1) : _store.GetHolding(num3 + 1)) << 16) | num4;
					float num6 = BitConverter.ToSingle(BitConverter.GetBytes(num5), 0);
					text = num6.ToString("F4", CultureInfo.InvariantCulture);
				}
				Grid.Items.Add(new Row
				{
					Addr = Prefix() + num3.ToString(CultureInfo.InvariantCulture),
					Hex = "0x" + num4.ToString("X4", CultureInfo.InvariantCulture),
					Dec = num4.ToString(CultureInfo.InvariantCulture),
					Int16 = ((short)num4).ToString(CultureInfo.InvariantCulture),
					Float = text
				});
			}
			TxtInfo.Text = string.Format(CultureInfo.InvariantCulture, "显示 {0} 项（最多 500）", Grid.Items.Count);
		}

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
			if (!FrameCodec.ParseNum(s, out result))
			{
				return def;
			}
			return result;
		}

		private void WriteOne(object sender, RoutedEventArgs e)
		{
			int addr = ParseInt(TxtWAddr.Text, 0);
			uint v = ParseU(TxtWValue.Text, 0u);
			ApplyValue(addr, v);
			Reload(null, null);
		}

		private void FillRange(object sender, RoutedEventArgs e)
		{
			int num = ParseInt(TxtFStart.Text, 0);
			int num2 = Math.Min(2000, Math.Max(1, ParseInt(TxtFCount.Text, 10)));
			uint v = ParseU(TxtFValue.Text, 0u);
			for (int i = 0; i < num2; i++)
			{
				ApplyValue(num + i, v);
			}
			Reload(null, null);
		}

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
