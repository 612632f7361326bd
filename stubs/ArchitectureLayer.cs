// Stand-in for the host framework's kernel (ArchitectureLayer): the elements provider where bricks are
// registered, the services manager that carries events to the host, and the brick life cycle. The real
// kernel is part of the host program and is not rebuilt here; this one lets the bricks run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Base;

namespace ArchitectureLayer
{
	public class Kernel
	{
		public readonly ElementsProvider ElementsProvider;
		public readonly ServicesManager ServicesManager;

		/// <summary>
		/// Where every stand-in writes, one line each, what the real host would show a person.
		/// </summary>
		public TextWriter Log = Console.Out;

		public Kernel()
		{
			this.ElementsProvider = new ElementsProvider(this);
			this.ServicesManager = new ServicesManager(this);
		}
	}

	public class ElementsProvider
	{
		private readonly Kernel kernel;
		private readonly List<KeyValuePair<string, BrickElement>> elements = new List<KeyValuePair<string, BrickElement>>();

		public ElementsProvider(Kernel kernel)
		{
			this.kernel = kernel;
		}

		/// <summary>
		/// Registers the element under its full id and hands it this kernel.
		/// </summary>
		public void Register(string fullId, BrickElement element)
		{
			element.kernel = this.kernel;
			this.elements.Add(new KeyValuePair<string, BrickElement>(fullId, element));
		}

		/// <summary>
		/// Null when nothing is registered under the id, or when it is not a T.
		/// </summary>
		public T GetElement<T>(string fullId) where T : class
		{
			return this.elements.Where(e => e.Key == fullId).Select(e => e.Value).FirstOrDefault() as T;
		}

		/// <summary>
		/// Every registered T, in registration order.
		/// </summary>
		public IList<T> GetElements<T>()
		{
			return this.elements.Select(e => e.Value).OfType<T>().ToList();
		}
	}

	public class ServicesManager
	{
		private readonly Kernel kernel;

		public ServicesManager(Kernel kernel)
		{
			this.kernel = kernel;
		}

		public void NotifyEvent(string eventName, string data)
		{
			this.kernel.Log.WriteLine("event " + eventName + ": " + data);
		}
	}
}

namespace ArchitectureLayer.Architecture
{
	public interface IArchitectureElement
	{
		Kernel Kernel { get; }
	}
}

namespace ArchitectureLayer.Base
{
	/// <summary>
	/// A brick's life cycle: the host loads its configuration, initializes it and releases it.
	/// </summary>
	public abstract class BrickElement : IArchitectureElement
	{
		protected internal Kernel kernel;

		public Kernel Kernel
		{
			get { return this.kernel; }
		}

		public void LoadConfiguration(XmlDocument configDocument)
		{
			this.DoLoadConfiguration(configDocument);
		}

		public void Initialize()
		{
			this.Initializing();
		}

		public void Release()
		{
			this.Releasing();
		}

		protected virtual void DoLoadConfiguration(XmlDocument configDocument)
		{
		}

		protected virtual void Initializing()
		{
		}

		protected virtual void Releasing()
		{
		}
	}
}
