// Stand-in for the parameters framework's valorizations (ParametersManager.Valorizations): models,
// configurations, groups and parameters as read from a model file, and the paths that lead to their
// attributes. The real framework is part of the host program; this one keeps only what the bricks call.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Valorizations
{
	public interface IElement
	{
		string Id { get; }
		IElement Parent { get; }
	}

	public abstract class Element : IElement
	{
		protected Element(XmlElement node, IElement parent)
		{
			this.Id = node.GetAttribute("Id");
			this.Parent = parent;
		}

		public string Id { get; private set; }
		public IElement Parent { get; private set; }

		protected static T Find<T>(IEnumerable<T> elements, string id)
		{
			return elements.FirstOrDefault(e => ((IElement)e).Id == id);
		}

		public static IEnumerable<XmlElement> Children(XmlElement node, string name)
		{
			return node.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name);
		}

		/// <summary>
		/// Follows CFG#, PRM# and ATB# steps from a model, configuration or parameter; null when a step
		/// leads nowhere.
		/// </summary>
		public static object Walk(object node, IEnumerable<string> steps)
		{
			foreach (string step in steps)
			{
				string[] kindAndId = step.Split(new[] { '#' }, 2);
				string id = kindAndId.Length > 1 ? kindAndId[1] : string.Empty;
				switch (kindAndId[0])
				{
					case "CFG": node = node is IModel ? ((IModel)node).GetConfiguration(id) : node is IConfiguration ? ((IConfiguration)node).GetSubConfiguration(id) : null; break;
					case "PRM": node = node is IConfiguration ? ((IConfiguration)node).GetParameter(id) : null; break;
					case "ATB": node = node is IConfiguration ? ((IConfiguration)node).GetAttribute(id) : node is IParameter ? ((IParameter)node).GetAttribute(id) : null; break;
					default: node = null; break;
				}
				if (node == null)
				{
					return null;
				}
			}
			return node;
		}
	}
}

namespace ParametersManager.Valorizations.Model
{
	public interface IModel
	{
		IList<IConfiguration> GetConfigurations();
		IConfiguration GetConfiguration(string id);
		IGroup GetGroup(string id);
	}

	/// <summary>
	/// A &lt;Model&gt;: its configurations first, then its groups, whose ParameterRef paths start at the model.
	/// </summary>
	public class Model : Element, IModel
	{
		private readonly List<IConfiguration> configurations;
		private readonly List<IGroup> groups;

		public Model(XmlElement node) : base(node, null)
		{
			this.configurations = Children(node, "Configuration").Select(c => (IConfiguration)new Configuration(c, this)).ToList();
			this.groups = Children(node, "Group").Select(g => (IGroup)new Group(g, this, this)).ToList();
		}

		public IList<IConfiguration> GetConfigurations()
		{
			return this.configurations.AsReadOnly();
		}

		public IConfiguration GetConfiguration(string id)
		{
			return Find(this.configurations, id);
		}

		public IGroup GetGroup(string id)
		{
			return Find(this.groups, id);
		}
	}
}

namespace ParametersManager.Valorizations.Configurations
{
	public interface IConfiguration
	{
		IList<IParameter> GetParameters();
		IParameter GetParameter(string id);
		IList<IConfiguration> GetSubConfigurations();
		IConfiguration GetSubConfiguration(string id);
		IExtendedAttribute GetAttribute(string id);
	}

	public class Configuration : Element, IConfiguration
	{
		private readonly List<IExtendedAttribute> attributes;
		private readonly List<IParameter> parameters;
		private readonly List<IConfiguration> subConfigurations;

		public Configuration(XmlElement node, IElement parent) : base(node, parent)
		{
			this.attributes = Children(node, "Attribute").Select(a => AttributeFactory.Read(a, this)).ToList();
			this.parameters = Children(node, "Parameter").Select(p => (IParameter)new Parameter(p, this)).ToList();
			this.subConfigurations = Children(node, "Configuration").Select(c => (IConfiguration)new Configuration(c, this)).ToList();
		}

		public IList<IParameter> GetParameters()
		{
			return this.parameters.AsReadOnly();
		}

		public IParameter GetParameter(string id)
		{
			return Find(this.parameters, id);
		}

		public IList<IConfiguration> GetSubConfigurations()
		{
			return this.subConfigurations.AsReadOnly();
		}

		public IConfiguration GetSubConfiguration(string id)
		{
			return Find(this.subConfigurations, id);
		}

		public IExtendedAttribute GetAttribute(string id)
		{
			return Find(this.attributes, id);
		}
	}
}

namespace ParametersManager.Valorizations.Groups
{
	public interface IGroup
	{
		IList<IParameter> GetParameters();
		IList<IGroup> GetSubgroups();
	}

	/// <summary>
	/// Parameters of the model's configurations, named by &lt;ParameterRef Path="CFG#…|PRM#…"&gt;.
	/// </summary>
	public class Group : Element, IGroup
	{
		private readonly List<IParameter> parameters;
		private readonly List<IGroup> subgroups;

		public Group(XmlElement node, IElement parent, IModel model) : base(node, parent)
		{
			this.parameters = Children(node, "ParameterRef").Select(r => Walk(model, r.GetAttribute("Path").Split('|')) as IParameter).Where(p => p != null).ToList();
			this.subgroups = Children(node, "Group").Select(g => (IGroup)new Group(g, this, model)).ToList();
		}

		public IList<IParameter> GetParameters()
		{
			return this.parameters.AsReadOnly();
		}

		public IList<IGroup> GetSubgroups()
		{
			return this.subgroups.AsReadOnly();
		}
	}
}

namespace ParametersManager.Valorizations.Parameters
{
	public interface IParameter
	{
		bool Persisted { get; set; }
		IExtendedAttribute GetAttribute(string id);
	}

	public class Parameter : Element, IParameter
	{
		private readonly List<IExtendedAttribute> attributes;

		public Parameter(XmlElement node, IElement parent) : base(node, parent)
		{
			this.Persisted = node.GetAttribute("Persisted") == "true";
			this.attributes = Children(node, "Attribute").Select(a => AttributeFactory.Read(a, this)).ToList();
		}

		public bool Persisted { get; set; }

		public IExtendedAttribute GetAttribute(string id)
		{
			return Find(this.attributes, id);
		}
	}
}
