// Stand-in for the parameters framework's attributes (ParametersManager.Valorizations.Attributes): typed
// values that raise ValueChanged only when the value really changes, their properties, ranges and data
// types. The real framework is part of the host program; this one keeps only what the bricks call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Attributes.Ranges;

namespace ParametersManager.Descriptors.DataTypes
{
	public interface IDataType
	{
		string Id { get; }
	}

	public class DataType : IDataType
	{
		public DataType(string id)
		{
			this.Id = id;
		}

		public string Id { get; private set; }
	}
}

namespace ParametersManager.Descriptors.DataTypes.Enums
{
	/// <summary>
	/// An integer type whose values are shown through the texts of its items.
	/// </summary>
	public interface IEnumDerivedType : IDataType
	{
		IDictionary<int, string> Items { get; }
	}

	public class EnumDerivedType : DataType, IEnumDerivedType
	{
		public EnumDerivedType(IDictionary<int, string> items) : base("Enum")
		{
			this.Items = items;
		}

		public IDictionary<int, string> Items { get; private set; }
	}
}

namespace ParametersManager.Valorizations.Attributes.Ranges
{
	public interface IValueRange
	{
	}

	/// <summary>
	/// One allowed value.
	/// </summary>
	public interface ISetRange : IValueRange
	{
		string Value { get; }
	}

	public class SetRange : ISetRange
	{
		public SetRange(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }
	}

	/// <summary>
	/// The interval of a model file's &lt;Range Min Max&gt;.
	/// </summary>
	public class IntervalRange : IValueRange
	{
		public IntervalRange(string min, string max)
		{
			this.Min = min;
			this.Max = max;
		}

		public string Min { get; private set; }
		public string Max { get; private set; }
	}

	/// <summary>
	/// Allowed values are stored, not enforced: the interpreter judges values.
	/// </summary>
	public interface IRange
	{
		IList<IValueRange> AllowedValues { get; }
		bool CheckRangeEnabled { get; set; }
		void Clear();
		void AddAllowedRange(IValueRange range);
		void AddAllowedValue(string value);
	}

	public class Range : IRange
	{
		private readonly List<IValueRange> allowedValues = new List<IValueRange>();

		public IList<IValueRange> AllowedValues
		{
			get { return this.allowedValues.AsReadOnly(); }
		}

		public bool CheckRangeEnabled { get; set; }

		public void Clear()
		{
			this.allowedValues.Clear();
		}

		public void AddAllowedRange(IValueRange range)
		{
			this.allowedValues.Add(range);
		}

		public void AddAllowedValue(string value)
		{
			this.allowedValues.Add(new SetRange(value));
		}
	}
}

namespace ParametersManager.Valorizations.Attributes
{
	public delegate void IAttributeValueChangedHandler(object sender, IAttribute attribute);

	public interface IAttribute
	{
		IDataType DataType { get; }
		IRange Range { get; }
		event IAttributeValueChangedHandler ValueChanged;
		string AsString();
		bool AsBoolean();
		byte[] AsBytes();
		string AsDisplayedValue();
		void ChangeFrom(object sender, object value);
		void ChangeFromString(object sender, string value);
	}

	public interface IExtendedAttribute : IAttribute
	{
		IAttribute GetProperty(string id);
	}

	/// <summary>
	/// A value of type T. Text is read and written in the invariant culture; AsBytes gives the value's
	/// little-endian bytes.
	/// </summary>
	public abstract class Attribute<T> : IExtendedAttribute, IElement
	{
		protected T value;
		private readonly Dictionary<string, IAttribute> properties = new Dictionary<string, IAttribute>();

		/// <summary>
		/// Reads an &lt;Attribute Id Type Value&gt; with its properties and ranges.
		/// </summary>
		protected Attribute(XmlElement node, IElement parent, IDataType dataType)
		{
			this.Id = node.GetAttribute("Id");
			this.Parent = parent;
			this.DataType = dataType;
			this.Range = new Ranges.Range();

			if (node.HasAttribute("Value"))
			{
				this.ChangeFromString(null, node.GetAttribute("Value"));
			}
			foreach (XmlElement property in Element.Children(node, "Property"))
			{
				this.properties[property.GetAttribute("Id")] = AttributeFactory.Read(property, this);
			}
			foreach (XmlElement range in Element.Children(node, "Range"))
			{
				this.Range.AddAllowedRange(new IntervalRange(range.GetAttribute("Min"), range.GetAttribute("Max")));
			}
		}

		public string Id { get; private set; }
		public IElement Parent { get; private set; }
		public IDataType DataType { get; private set; }
		public IRange Range { get; private set; }

		public event IAttributeValueChangedHandler ValueChanged;

		public IAttribute GetProperty(string id)
		{
			IAttribute property;
			this.properties.TryGetValue(id, out property);
			return property;
		}

		/// <summary>
		/// Takes a value of any convertible type, or its invariant text. ValueChanged is raised only
		/// when the value really changes.
		/// </summary>
		public void ChangeFrom(object sender, object value)
		{
			T newValue = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

			if (!EqualityComparer<T>.Default.Equals(newValue, this.value))
			{
				this.value = newValue;

				if (this.ValueChanged != null)
				{
					this.ValueChanged(sender, this);
				}
			}
		}

		public void ChangeFromString(object sender, string value)
		{
			this.ChangeFrom(sender, value);
		}

		public string AsString()
		{
			return Convert.ToString(this.value, CultureInfo.InvariantCulture);
		}

		public bool AsBoolean()
		{
			return Convert.ToBoolean(this.value, CultureInfo.InvariantCulture);
		}

		public byte[] AsBytes()
		{
			switch ((object)this.value)
			{
				case bool b: return BitConverter.GetBytes(b);
				case short s: return BitConverter.GetBytes(s);
				case int i: return BitConverter.GetBytes(i);
				case ushort us: return BitConverter.GetBytes(us);
				case uint ui: return BitConverter.GetBytes(ui);
				default: return Encoding.UTF8.GetBytes(this.AsString() ?? string.Empty);
			}
		}

		public virtual string AsDisplayedValue()
		{
			return this.AsString();
		}
	}

	internal static class AttributeFactory
	{
		/// <summary>
		/// Makes the attribute that a node's Type names: Boolean, String, Int16, Int32, UInt16, UInt32 or
		/// Enum (its &lt;Item Value Text&gt; children).
		/// </summary>
		public static IExtendedAttribute Read(XmlElement node, IElement parent)
		{
			switch (node.GetAttribute("Type"))
			{
				case "Boolean": return new BooleanAttribute(node, parent);
				case "Int16": return new Int16Attribute(node, parent);
				case "Int32": return new Int32Attribute(node, parent);
				case "UInt16": return new UInt16Attribute(node, parent);
				case "UInt32": return new UInt32Attribute(node, parent);
				case "Enum":
					return new EnumAttribute(node, parent, new EnumDerivedType(Element.Children(node, "Item").ToDictionary(
						item => int.Parse(item.GetAttribute("Value"), CultureInfo.InvariantCulture), item => item.GetAttribute("Text"))));
				default: return new StringAttribute(node, parent);
			}
		}
	}

	public class BooleanAttribute : Attribute<bool>
	{
		public BooleanAttribute(XmlElement node, IElement parent) : base(node, parent, new DataType("Boolean")) { }
	}

	public class StringAttribute : Attribute<string>
	{
		public StringAttribute(XmlElement node, IElement parent) : base(node, parent, new DataType("String")) { }
	}

	public class Int16Attribute : Attribute<short>
	{
		public Int16Attribute(XmlElement node, IElement parent) : base(node, parent, new DataType("Int16")) { }
	}

	public class Int32Attribute : Attribute<int>
	{
		public Int32Attribute(XmlElement node, IElement parent) : base(node, parent, new DataType("Int32")) { }
	}

	public class UInt16Attribute : Attribute<ushort>
	{
		public UInt16Attribute(XmlElement node, IElement parent) : base(node, parent, new DataType("UInt16")) { }
	}

	public class UInt32Attribute : Attribute<uint>
	{
		public UInt32Attribute(XmlElement node, IElement parent) : base(node, parent, new DataType("UInt32")) { }
	}
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
	public interface IEnumerableAttribute : IAttribute
	{
		IEnumerable<string> GetPossibleDisplayedValues();
	}

	/// <summary>
	/// An integer value shown through its items' texts.
	/// </summary>
	public class EnumAttribute : Attribute<int>, IEnumerableAttribute
	{
		public EnumAttribute(XmlElement node, IElement parent, IEnumDerivedType enumType) : base(node, parent, enumType) { }

		public IEnumerable<string> GetPossibleDisplayedValues()
		{
			return ((IEnumDerivedType)this.DataType).Items.Values.ToList();
		}

		/// <summary>
		/// The text of the item that holds the value; the number itself when no item does.
		/// </summary>
		public override string AsDisplayedValue()
		{
			string text;
			return ((IEnumDerivedType)this.DataType).Items.TryGetValue(this.value, out text) ? text : this.AsString();
		}
	}
}
