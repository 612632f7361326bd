using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using ArchitectureLayer;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using Ps2ParametersManager;

namespace Example
{
	/// <summary>
	/// The host's part: it registers and wires the bricks the parameters brick works with, in the order the
	/// device-configuration program does. The host runs in its data folder, where the configuration's
	/// file paths lead.
	/// </summary>
	public class Host
	{
		public const string TopologyId = "ATV31#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel";
		public const string ExtraDataId = "ATV31#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
		public const string SystemDeviceId = "ATV31#SystemDeviceModule#SystemDeviceModule.DD.SystemDevice";
		public const string BrickId = "ATV31#DriveAtv31#DriveAtv31.CD.Ps2ParametersManager";
		public const string DriveKey = "DriveAtv31";
		public const string ModelFile = "DeviceParameters.model.xml";

		public readonly Kernel Kernel = new Kernel();
		public readonly ParametersManagerBrick Topology = new ParametersManagerBrick();
		public readonly ParametersManagerBrick ExtraData = new ParametersManagerBrick();
		public readonly SystemDeviceBrick SystemDevice = new SystemDeviceBrick();
		public readonly Ps2ParametersManagerBrick Brick = new Ps2ParametersManagerBrick();

		/// <summary>
		/// The stored-data file's text, handed to every brick; empty when there is none.
		/// </summary>
		public readonly List<string> StoredData = new List<string>();

		/// <summary>
		/// Everything up to the brick's Initialize. The stored-data file's path is taken from the current
		/// folder; the configuration file's from the data folder.
		/// </summary>
		public Host(string dataFolder, string storedDataFile = null, TextWriter log = null, string configFile = "Ps2ParametersManager.config.xml")
		{
			if (storedDataFile != null)
			{
				this.StoredData.Add(File.ReadAllText(storedDataFile));
			}
			if (log != null)
			{
				this.Kernel.Log = log;
			}
			Directory.SetCurrentDirectory(dataFolder);

			this.Kernel.ElementsProvider.Register(TopologyId, this.Topology);
			this.Topology.LoadModelsFromFiles(new List<string> { "Topology.model.xml" }, this.StoredData);
			this.Kernel.ElementsProvider.Register(ExtraDataId, this.ExtraData);
			this.ExtraData.LoadModelsFromFiles(new List<string> { "ExtraDataPM.model.xml", "Environment.model.xml" }, this.StoredData);

			this.SystemDevice.ParametersManager = this.Topology.parameterManagerPort;
			this.SystemDevice.ExtraDataParametersManager = this.ExtraData.parameterManagerPort;
			this.Kernel.ElementsProvider.Register(SystemDeviceId, this.SystemDevice);
			this.Kernel.ElementsProvider.Register("ATV31#ScopeGUI", new ScopeGUI.ScopeGUIBrick());

			this.Kernel.ElementsProvider.Register(BrickId, this.Brick);
			XmlDocument configuration = new XmlDocument();
			configuration.Load(configFile);
			this.Brick.LoadConfiguration(configuration);
			this.SystemDevice.SubDevices.Add(DriveKey, new DeviceBrick { ParametersManager = this.Brick.parameterManagerPort });

			this.Brick.Initialize();
		}

		public IPs2ParametersManagerPort Port
		{
			get { return (IPs2ParametersManagerPort)this.Brick.parameterManagerPort; }
		}

		/// <summary>
		/// Loads the device parameters with the stored data, then applies the topology.
		/// </summary>
		public void Start()
		{
			this.Brick.LoadModelsFromFiles(new List<string> { ModelFile }, this.StoredData);
			this.SystemDevice.ApplyTopology();
		}

		/// <summary>
		/// The attribute at a path of the brick's, the extra data's or the topology's models; null when none has it.
		/// </summary>
		public IAttribute Find(string path)
		{
			return new IParametersManagerPort[] { this.Port, this.ExtraData.parameterManagerPort, this.Topology.parameterManagerPort }
				.Select(port => port.GetAttribute(path)).FirstOrDefault(attribute => attribute != null);
		}
	}
}
