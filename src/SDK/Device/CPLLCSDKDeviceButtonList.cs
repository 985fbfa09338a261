using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// SOLNOTEC device button list base class. (built on SDK)
	/// </summary>
	public abstract class CPLLCSDKDeviceButtonList
	{
		public Action<string> onConsole;

		protected readonly CPLLCSDKExtensionUIButtonList _list;
		private readonly ICPLLCOwner owner;
		private readonly SOLNOTECListButtonsDevice device;

		/// <param name="owner">owning instance (implements ICPLLCOwner interface)</param>
		/// <param name="device">owned SOLNOTEC list buttons device</param>
		/// <param name="item">item button name</param>
		/// <param name="number">number of buttons</param>
		protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			this.owner  = owner;
			this.device = device;
			_list = newList(item, number);
		}

		/// <summary>
		/// Builds the button list of the device.
		/// </summary>
		protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);

		/// <summary>
		/// The device.
		/// </summary>
		protected SOLNOTECListButtonsDevice ownedDevice() { return device; }

		/// <summary>
		/// The owner's extension.
		/// </summary>
		protected CPLLCSDKExtensionBase ownerBase() { return owner.Base; }

		/// <summary>
		/// The owner's settings.
		/// </summary>
		protected CPLLCSDKDeviceSettings ownerSettings() { return owner.Settings; }
	}
}
