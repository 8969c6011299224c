/*
 * Loads the stored options into fields, fills the two device lists from one list builder and
 * writes the choices back to the settings on OK. The PrivoTo list takes the builder's serial
 * entries. The caliper list takes its Bluetooth LE entries and the serial ports that carry a
 * caliper's Bluetooth name. UpdateLists rebuilds both lists after each quick serial search and
 * each time the Bluetooth LE search reports, and that search runs until the window closes. A
 * selected index of -1 means no entry is chosen.
 */
using System;
using System.Linq;
using System.Windows;

using Zennorio.Core;
using ImpedRender.Library.Model;
using ImpedRender.Library.ViewModel;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The options dialog: the PrivoTo device (serial ports only), the caliper's automatic search
	/// or manual device (serial ports with a caliper's Bluetooth name and Bluetooth LE calipers
	/// found while the dialog is open),
	/// and the remembered answer of the import question. OK writes them to the settings and saves.
	/// </summary>
	public class OptionsWindowViewModel : PropertyChangedBase
	{
		private readonly Window window;
		private readonly SettingsViewModel settingsVM;
		private readonly SerialDeviceInfo.ListBuilder listBuilder = new SerialDeviceInfo.ListBuilder();

		/// <summary>
		/// Each device array runs parallel to its names array: the name at index i is shown for the
		/// device at index i, so a selected index picks from both.
		/// </summary>
		private SerialDeviceInfo[] privoToDevices = new SerialDeviceInfo[0];
		private SerialDeviceInfo[] caliperDevices = new SerialDeviceInfo[0];
		private string[] privoToDeviceNames = new string[0];
		private string[] caliperDeviceNames = new string[0];
		/// <summary>
		/// -1 until UpdateLists finds the chosen device or the stored one in the list.
		/// </summary>
		private int selectedPrivoToDeviceIndex = -1;
		private int selectedCaliperDeviceIndex = -1;
		private bool useManualBluetoothCaliperPort;
		private int selectedImportQuestionAnswerIndex;

		public OptionsWindowViewModel(IUIThreadHandler uiHandler, Window window, SettingsViewModel settingsVM)
			: base(uiHandler)
		{
			this.window = window ?? throw new ArgumentNullException(nameof(window));
			this.settingsVM = settingsVM ?? throw new ArgumentNullException(nameof(settingsVM));

			this.useManualBluetoothCaliperPort = settingsVM.UseManualBluetoothCaliperPort;
			bool? answer = settingsVM.ImportOverwriteQuestionAnswer;
			// Maps the nullable answer onto the order of ImportQuestionAnswers: null gives 0, true
			// gives 1, false gives 2; Ok maps it back.
			this.selectedImportQuestionAnswerIndex = !answer.HasValue ? 0 : (answer.Value ? 1 : 2);

			var manualCaliper = settingsVM.LastManualCaliperDevice;
			if (manualCaliper?.IsBLE == true)
			{
				// The stored BLE caliper's address and name go to the builder before the search
				// starts.
				this.listBuilder.SetPreviouslySelectedBleDevice(manualCaliper.BleAddress, manualCaliper.BleName);
			}

			this.RefreshCommand = new DelegateCommand(this.Refresh);
			this.OkCommand = new DelegateCommand(this.Ok);

			// Runs while both indices are still -1, so this first UpdateLists selects the devices
			// stored in the settings.
			this.Refresh();

			// The search's callback only posts UpdateLists to the UI thread, where the list
			// properties and their change events are set.
			this.listBuilder.StartBleSearch(BleCaliperReader.IsValidBleCaliperName, () => this.uiHandler.BeginInvoke(this.UpdateLists));
			// The search is stopped on every close, whether by OK or by cancel.
			this.window.Closed += (sender, e) => this.listBuilder.StopBleSearch();
		}

		public string[] PrivoToDeviceNames
		{
			get => this.privoToDeviceNames;
			private set
			{
				this.privoToDeviceNames = value;
				this.RaisePropertyChanged(nameof(this.PrivoToDeviceNames));
			}
		}

		public int SelectedPrivoToDeviceIndex
		{
			get => this.selectedPrivoToDeviceIndex;
			set
			{
				if (this.selectedPrivoToDeviceIndex != value)
				{
					this.selectedPrivoToDeviceIndex = value;
					this.RaisePropertyChanged(nameof(this.SelectedPrivoToDeviceIndex));
				}
			}
		}

		public bool UseManualBluetoothCaliperPort
		{
			get => this.useManualBluetoothCaliperPort;
			set
			{
				if (this.useManualBluetoothCaliperPort != value)
				{
					this.useManualBluetoothCaliperPort = value;
					this.RaisePropertyChanged(nameof(this.UseManualBluetoothCaliperPort));
				}
			}
		}

		public string[] CaliperDeviceNames
		{
			get => this.caliperDeviceNames;
			private set
			{
				this.caliperDeviceNames = value;
				this.RaisePropertyChanged(nameof(this.CaliperDeviceNames));
			}
		}

		public int SelectedCaliperDeviceIndex
		{
			get => this.selectedCaliperDeviceIndex;
			set
			{
				if (this.selectedCaliperDeviceIndex != value)
				{
					this.selectedCaliperDeviceIndex = value;
					this.RaisePropertyChanged(nameof(this.SelectedCaliperDeviceIndex));
				}
			}
		}

		public string[] ImportQuestionAnswers { get; } = new string[] { "Ask every time", "Always overwrite", "Never overwrite" };

		public int SelectedImportQuestionAnswerIndex
		{
			get => this.selectedImportQuestionAnswerIndex;
			set
			{
				if (this.selectedImportQuestionAnswerIndex != value)
				{
					this.selectedImportQuestionAnswerIndex = value;
					this.RaisePropertyChanged(nameof(this.SelectedImportQuestionAnswerIndex));
				}
			}
		}

		public DelegateCommand RefreshCommand { get; }

		public DelegateCommand OkCommand { get; }

		private void Refresh()
		{
			this.listBuilder.SetSerialPorts_FromQuickSearch();
			this.UpdateLists();
		}

		/// <summary>
		/// Rebuilds both lists; the chosen entries stay chosen, and at first the stored devices are.
		/// </summary>
		private void UpdateLists()
		{
			// The chosen device is read from the old arrays before they are replaced; with nothing
			// chosen, the stored device stands in.
			var selectedPrivoTo = this.SelectedPrivoToDeviceIndex >= 0 ? this.privoToDevices[this.SelectedPrivoToDeviceIndex] : this.settingsVM.LastPrivoToDevice;
			var selectedCaliper = this.SelectedCaliperDeviceIndex >= 0 ? this.caliperDevices[this.SelectedCaliperDeviceIndex] : this.settingsVM.LastManualCaliperDevice;

			var items = this.listBuilder.ToArray(false);
			var serialItems = items.Where(item => !item.SerialInfo.IsBLE).ToArray();
			// The caliper takes a serial port only under a caliper's Bluetooth name.
			var caliperItems = items.Where(item => item.SerialInfo.IsBLE || BluetoothCaliperViewModel.IsValidBluetoothClassicCaliperName(item.BluetoothName)).ToArray();

			this.privoToDevices = serialItems.Select(item => item.SerialInfo).ToArray();
			this.caliperDevices = caliperItems.Select(item => item.SerialInfo).ToArray();
			this.PrivoToDeviceNames = serialItems.Select(item => item.DisplayName).ToArray();
			this.CaliperDeviceNames = caliperItems.Select(item => item.DisplayName).ToArray();

			// Resetting the fields without notice makes each setter below raise a change whenever
			// the device is found. For example, a device at index 2 that is found at 2 again is
			// still announced against the new name list.
			this.selectedPrivoToDeviceIndex = -1;
			this.selectedCaliperDeviceIndex = -1;
			// FindIndex gives -1 when the device is no longer listed, which leaves nothing
			// selected.
			this.SelectedPrivoToDeviceIndex = Array.FindIndex(this.privoToDevices, device => SerialDeviceInfo.PortAndAddressComparer.Default.Equals(device, selectedPrivoTo));
			this.SelectedCaliperDeviceIndex = Array.FindIndex(this.caliperDevices, device => SerialDeviceInfo.PortAndAddressComparer.Default.Equals(device, selectedCaliper));
		}

		private void Ok()
		{
			// With nothing selected, the stored device is kept, even when it is absent from the
			// current list.
			if (this.SelectedPrivoToDeviceIndex >= 0)
			{
				this.settingsVM.LastPrivoToDevice = this.privoToDevices[this.SelectedPrivoToDeviceIndex];
			}

			if (this.SelectedCaliperDeviceIndex >= 0)
			{
				this.settingsVM.LastManualCaliperDevice = this.caliperDevices[this.SelectedCaliperDeviceIndex];
			}
			// The manual flag needs a device to go with it.
			if (this.settingsVM.LastManualCaliperDevice != null)
			{
				this.settingsVM.UseManualBluetoothCaliperPort = this.UseManualBluetoothCaliperPort;
			}

			// Index 0 stores null (ask every time), 1 stores true and 2 stores false.
			this.settingsVM.ImportOverwriteQuestionAnswer = this.SelectedImportQuestionAnswerIndex == 0 ? (bool?)null : this.SelectedImportQuestionAnswerIndex == 1;
			this.settingsVM.Save();

			// Setting DialogResult closes the window opened with ShowDialog and reports true to
			// its caller.
			this.window.DialogResult = true;
		}
	}
}
