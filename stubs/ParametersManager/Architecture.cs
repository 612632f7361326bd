// Stand-in for the parameters framework's brick and port (ParametersManager.Architecture): a brick holds
// the models read from model files and writes stored data into them; its port answers paths such as
// MDL#model|CFG#configuration|PRM#parameter|ATB#attribute. The real framework is part of the host
// program; this one keeps only what the bricks and the host call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Base;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;

namespace ParametersManager.Architecture
{
	public interface IParametersManagerPort
	{
		IAttribute GetAttribute(string path);
		IModel GetModel(string id);
	}

	public class ParametersManagerPort : IParametersManagerPort
	{
		private readonly ParametersManagerBrick parametersManagerBrick;

		public ParametersManagerPort(ParametersManagerBrick myParametersManagerBrick, IArchitectureElement myPortOwner)
		{
			this.parametersManagerBrick = myParametersManagerBrick;
		}

		/// <summary>
		/// Null when the path leads nowhere.
		/// </summary>
		public IAttribute GetAttribute(string path)
		{
			string[] steps = path.Split('|');
			if (!steps[0].StartsWith("MDL#"))
			{
				return null;
			}
			return Element.Walk(this.GetModel(steps[0].Substring(4)), steps.Skip(1)) as IAttribute;
		}

		public IModel GetModel(string id)
		{
			return this.parametersManagerBrick.GetModel(id);
		}
	}

	public class ParametersManagerBrick : BrickElement
	{
		protected List<string> configSchemas;
		protected string dataTypesFolder;
		protected string operationsFolder;
		public ParametersManagerPort parameterManagerPort;

		private readonly List<Model> models = new List<Model>();

		public ParametersManagerBrick()
		{
			this.parameterManagerPort = new ParametersManagerPort(this, this);
		}

		public IList<IModel> GetModels()
		{
			return this.models.Cast<IModel>().ToList();
		}

		public IModel GetModel(string id)
		{
			return this.models.FirstOrDefault(m => m.Id == id);
		}

		/// <summary>
		/// Reads each model file, then writes each data buffer into the models.
		/// </summary>
		public virtual void LoadModelsFromFiles(IList<string> modelFilePaths, IList<string> modelDataBuffers)
		{
			foreach (string modelFilePath in modelFilePaths)
			{
				this.AddModel(File.ReadAllText(modelFilePath));
			}
			foreach (string dataBuffer in modelDataBuffers ?? new List<string>())
			{
				this.LoadData(dataBuffer);
			}
		}

		/// <summary>
		/// The model is the XML text itself.
		/// </summary>
		public virtual void LoadModelFromResource(string modelBuffer, string modelDataBuffer)
		{
			this.AddModel(modelBuffer);
			this.LoadData(modelDataBuffer);
		}

		/// <summary>
		/// The model file of a module: the path is read as it is given.
		/// </summary>
		public virtual void LoadModelFromResource(string moduleId, string modelFilePath, string modelDataBuffer)
		{
			this.AddModel(File.ReadAllText(modelFilePath));
			this.LoadData(modelDataBuffer);
		}

		private void AddModel(string modelBuffer)
		{
			XmlDocument modelDocument = new XmlDocument();
			modelDocument.LoadXml(modelBuffer);
			this.models.Add(new Model(modelDocument.DocumentElement));
		}

		/// <summary>
		/// Stored data handed by the host: XML text, null or empty for none.
		/// </summary>
		public void LoadData(string dataBuffer)
		{
			if (!string.IsNullOrEmpty(dataBuffer))
			{
				XmlDocument dataDocument = new XmlDocument();
				dataDocument.LoadXml(dataBuffer);
				this.LoadingData(dataDocument.DocumentElement);
			}
		}

		/// <summary>
		/// Writes each &lt;Attribute Path Value&gt; whose path leads to an attribute of this brick's models.
		/// </summary>
		protected virtual void LoadingData(XmlElement dataElement)
		{
			foreach (XmlElement stored in Element.Children(dataElement, "Attribute"))
			{
				IAttribute attribute = this.parameterManagerPort.GetAttribute(stored.GetAttribute("Path"));
				if (attribute != null)
				{
					attribute.ChangeFromString(this, stored.GetAttribute("Value"));
				}
			}
		}
	}
}
