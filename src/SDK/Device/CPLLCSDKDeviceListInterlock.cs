using Crestron.DeviceDrivers.API;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// SOLNOTEC device list interlock class. (built on SDK)
	/// </summary>
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		/// <summary>
		/// SOLNOTEC device list interlock constructor.
		/// </summary>
		/// <param name="owner">owning instance (implements ICPLLCOwner interface)</param>
		/// <param name="device">owned SOLNOTEC list buttons device</param>
		/// <param name="item">item button name</param>
		/// <param name="number">number of buttons</param>
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
			: base(owner, device, item, number)
		{
		}
		/// <summary>
		/// [INTERNAL USE] This method invokes by base class constructors to initialize SDK UI feedback objects.
		/// </summary>
		/// <param name="item">item button name</param>
		/// <param name="number">number of buttons</param>
		/// <returns>list interlock class ($SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock$) instance</returns>
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke(string.Format("<SOLNOTEC-SDK> {0} CPLLCSDKDeviceListInterlock::newList(\"{1}\", {2})", ownedDevice().Name, item, number));

			// The override makes the base class build an interlock list instead of a plain button
			// list, which keeps at most one button active at a time.
			return new CPLLCSDKExtensionUIListInterlock(ownerBase(), ownerSettings().coverType, 100, item, number);
		}

		/// <summary>
		/// Current interlocked item name.
		/// </summary>
		public string Current
		{
			// The cast yields null when _list is not an interlock list, and then this returns an
			// empty string rather than null, so callers can compare without a null check.
			get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
		}

		/// <summary>
		/// [INTERNAL USE] Sends mode by name to remote UI from custom code if needed.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("<SOLNOTEC-SDK> " + ownedDevice().Name + "::setMode(\"" + mode + "\")");

			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
