// Stand-in for the host's device layer (DD.SysDev.Architecture), its function manager (DD.FM) and the
// scope screen (ScopeGUI). The real ones drive the host program's screens and devices and are not rebuilt
// here: these hold the devices' ports and write to the kernel log, one line each, what a person would see.
using System.Collections.Generic;

using ArchitectureLayer.Base;
using DD.FM;
using ParametersManager.Architecture;

namespace DD.SysDev.Architecture
{
	public delegate void TopologyApplied();

	public interface IDeviceBrick
	{
		IParametersManagerPort ParametersManager { get; }
		IParametersManagerPort ExtraDataParametersManager { get; }
		IDictionary<string, IDeviceBrick> SubDevices { get; }
	}

	public interface ISystemDevice
	{
		event TopologyApplied TopologyApplied;
	}

	public class DeviceBrick : BrickElement, IDeviceBrick
	{
		public FunctionManager functionManager;

		public DeviceBrick()
		{
			this.functionManager = new FunctionManager(this);
			this.SubDevices = new Dictionary<string, IDeviceBrick>();
		}

		public FunctionManager FunctionManager
		{
			get { return this.functionManager; }
		}

		public IParametersManagerPort ParametersManager { get; set; }
		public IParametersManagerPort ExtraDataParametersManager { get; set; }
		public IDictionary<string, IDeviceBrick> SubDevices { get; private set; }
	}

	public class SystemDeviceBrick : DeviceBrick, ISystemDevice
	{
		public event TopologyApplied TopologyApplied;

		/// <summary>
		/// The host calls it once the devices of the topology are in place.
		/// </summary>
		public void ApplyTopology()
		{
			if (this.TopologyApplied != null)
			{
				this.TopologyApplied();
			}
		}
	}
}

namespace DD.FM
{
	public enum MsgIco { Msg_Ico_Critical }
	public enum MsgStyle { Msg_Style_ApplicationModal }
	public enum MsgBt { Msg_Bt_OK }

	/// <summary>
	/// How a message dialog looks: its icon, its modality, its buttons and its title.
	/// </summary>
	public class MsgConf
	{
		public MsgConf(MsgIco icon, MsgStyle style, MsgBt buttons, string title)
		{
			this.Icon = icon;
			this.Style = style;
			this.Buttons = buttons;
			this.Title = title;
		}

		public MsgIco Icon { get; private set; }
		public MsgStyle Style { get; private set; }
		public MsgBt Buttons { get; private set; }
		public string Title { get; private set; }
	}

	public class FunctionManager
	{
		private readonly BrickElement owner;

		public FunctionManager(BrickElement owner)
		{
			this.owner = owner;
		}

		public void ChangeFunctionState(string group, string function, string property, string value)
		{
			this.owner.Kernel.Log.WriteLine("function " + group + "." + function + " " + property + " = " + value);
		}

		public void DisplayMessageDialogBox(MsgConf messageConfiguration, List<string> arguments)
		{
			this.owner.Kernel.Log.WriteLine("dialog " + messageConfiguration.Icon + " " + messageConfiguration.Buttons + " \"" +
				messageConfiguration.Title + "\": " + string.Join(" ", arguments));
		}
	}
}

namespace ScopeGUI
{
	public class ScopeGUIBrick : BrickElement
	{
		/// <summary>
		/// The scope screen reads its slow channels again.
		/// </summary>
		public void ReloadCompleteScopeHmi()
		{
			this.Kernel.Log.WriteLine("scope reloaded");
		}
	}
}
