// Stand-in for the PS2 interpreter, which runs a drive's library to know its parameters' rules. This one
// reads a PAM XML file instead (see README.md): each <Parameter Mnemo Type Default Min Max Scale Unit
// Visible Protected> with its <Value Real Text> choices. A Min or Max may name another mnemonic, whose
// current value is then the limit. The library (DLL) path is not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using ArchitectureLayer;

namespace Ps2Interpreter
{
	/// <summary>
	/// One parameter of the PAM file.
	/// </summary>
	public class Parameter
	{
		public enum enumType { T_SIMPLE, T_ENUMERATE, T_BIT_FIELD, T_MIXED, T_UNKNOWN }

		public enumType Type;
		public int Default;
		public int Current;
		public string Min;
		public string Max;
		public string Scale;
		public string Unit;
		public bool Visible;
		public bool Protected;
		public Dictionary<int, string> Values;

		public Parameter(XmlElement node)
		{
			this.Type = (enumType)Enum.Parse(typeof(enumType), node.GetAttribute("Type"));
			this.Default = int.Parse(node.GetAttribute("Default"), CultureInfo.InvariantCulture);
			this.Current = this.Default;
			this.Min = node.GetAttribute("Min");
			this.Max = node.GetAttribute("Max");
			this.Scale = node.HasAttribute("Scale") ? node.GetAttribute("Scale") : "1";
			this.Unit = node.GetAttribute("Unit");
			this.Visible = node.GetAttribute("Visible") != "false";
			this.Protected = node.GetAttribute("Protected") == "true";
			this.Values = node.ChildNodes.OfType<XmlElement>().ToDictionary(
				v => int.Parse(v.GetAttribute("Real"), CultureInfo.InvariantCulture), v => v.GetAttribute("Text"));
		}
	}

	public interface IPs2Interpreter
	{
		bool InitializePam(string pamFile, string pamDll, Dictionary<string, ushort> identification);
		void FinalizePam();
		void ResetToFactorySettings();
		bool EnableConsistency();
		bool DisableConsistency();
		bool SetParameterCurrentValue(string mnemo, int value);
		Parameter.enumType getParameterType(string mnemo);
		bool GetParameterVisibiltyStatus(string mnemo);
		bool GetParameterProtectionStatus(string mnemo);
		int GetParameterCurrentValue(string mnemo);
		int GetNumericalParameterDefaultValue(string mnemo);
		int GetNumericalParameterMinValue(string mnemo);
		int GetNumericalParameterMaxValue(string mnemo);
		string GetParameterDisplayedCurrentValue(string mnemo);
		string GetParameterDisplayedDefaultValue(string mnemo);
		string GetParameterDisplayedMinValue(string mnemo);
		string GetParameterDisplayedMaxValue(string mnemo);
		Dictionary<int, string> GetParameterPossibleValues(string mnemo);
		string TransformRealValueToDisplayedValue(string mnemo, int realValue);
		int TransformDisplayedValueToRealValue(string mnemo, string displayedValue);
		string getParameterUnitId(string mnemo);
	}

	public class Ps2Interpreter : IPs2Interpreter
	{
		private Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>();
		private bool consistency;

		/// <summary>
		/// The kernel of the host; this stand-in needs nothing from it.
		/// </summary>
		public Ps2Interpreter(Kernel kernel)
		{
		}

		/// <summary>
		/// False when the PAM file can't be read. The identification values become current values.
		/// </summary>
		public bool InitializePam(string pamFile, string pamDll, Dictionary<string, ushort> identification)
		{
			XmlDocument pam = new XmlDocument();
			try
			{
				pam.Load(pamFile);
			}
			catch (Exception)
			{
				return false;
			}
			this.parameters = pam.DocumentElement.ChildNodes.OfType<XmlElement>().ToDictionary(p => p.GetAttribute("Mnemo"), p => new Parameter(p));
			foreach (KeyValuePair<string, ushort> value in identification.Where(v => this.parameters.ContainsKey(v.Key)))
			{
				this.parameters[value.Key].Current = value.Value;
			}
			return true;
		}

		public void FinalizePam()
		{
			this.parameters.Clear();
		}

		public void ResetToFactorySettings()
		{
			foreach (Parameter parameter in this.parameters.Values)
			{
				parameter.Current = parameter.Default;
			}
		}

		public bool EnableConsistency()
		{
			this.consistency = true;
			return true;
		}

		public bool DisableConsistency()
		{
			this.consistency = false;
			return true;
		}

		/// <summary>
		/// With consistency on, a simple value must lie within Min..Max and an enumerate or bit-field
		/// value must be one of its values; a mixed value may be either.
		/// </summary>
		public bool SetParameterCurrentValue(string mnemo, int value)
		{
			Parameter parameter;
			if (!this.parameters.TryGetValue(mnemo, out parameter))
			{
				return false;
			}
			if (this.consistency)
			{
				bool inRange = value >= this.GetNumericalParameterMinValue(mnemo) && value <= this.GetNumericalParameterMaxValue(mnemo);
				bool listed = parameter.Values.ContainsKey(value);
				bool accepted = parameter.Type == Parameter.enumType.T_SIMPLE ? inRange : parameter.Type == Parameter.enumType.T_MIXED ? inRange || listed : listed;
				if (!accepted)
				{
					return false;
				}
			}
			parameter.Current = value;
			return true;
		}

		public Parameter.enumType getParameterType(string mnemo)
		{
			Parameter parameter;
			return this.parameters.TryGetValue(mnemo, out parameter) ? parameter.Type : Parameter.enumType.T_UNKNOWN;
		}

		public bool GetParameterVisibiltyStatus(string mnemo)
		{
			return this.parameters.ContainsKey(mnemo) && this.parameters[mnemo].Visible;
		}

		public bool GetParameterProtectionStatus(string mnemo)
		{
			return this.parameters.ContainsKey(mnemo) && this.parameters[mnemo].Protected;
		}

		public int GetParameterCurrentValue(string mnemo)
		{
			return this.parameters[mnemo].Current;
		}

		public int GetNumericalParameterDefaultValue(string mnemo)
		{
			return this.parameters[mnemo].Default;
		}

		public int GetNumericalParameterMinValue(string mnemo)
		{
			return this.Limit(this.parameters[mnemo].Min, int.MinValue);
		}

		public int GetNumericalParameterMaxValue(string mnemo)
		{
			return this.Limit(this.parameters[mnemo].Max, int.MaxValue);
		}

		public string GetParameterDisplayedCurrentValue(string mnemo)
		{
			return this.TransformRealValueToDisplayedValue(mnemo, this.GetParameterCurrentValue(mnemo));
		}

		public string GetParameterDisplayedDefaultValue(string mnemo)
		{
			return this.TransformRealValueToDisplayedValue(mnemo, this.GetNumericalParameterDefaultValue(mnemo));
		}

		public string GetParameterDisplayedMinValue(string mnemo)
		{
			return this.TransformRealValueToDisplayedValue(mnemo, this.GetNumericalParameterMinValue(mnemo));
		}

		public string GetParameterDisplayedMaxValue(string mnemo)
		{
			return this.TransformRealValueToDisplayedValue(mnemo, this.GetNumericalParameterMaxValue(mnemo));
		}

		public Dictionary<int, string> GetParameterPossibleValues(string mnemo)
		{
			return new Dictionary<int, string>(this.parameters[mnemo].Values);
		}

		/// <summary>
		/// A possible value's text, else the value times Scale with Scale's decimals, then the unit.
		/// </summary>
		public string TransformRealValueToDisplayedValue(string mnemo, int realValue)
		{
			Parameter parameter = this.parameters[mnemo];
			string text;
			if (parameter.Values.TryGetValue(realValue, out text))
			{
				return text;
			}
			text = (realValue * decimal.Parse(parameter.Scale, CultureInfo.InvariantCulture)).ToString("F" + Decimals(parameter.Scale), CultureInfo.InvariantCulture);
			return string.IsNullOrEmpty(parameter.Unit) ? text : text + " " + parameter.Unit;
		}

		/// <summary>
		/// The reverse of TransformRealValueToDisplayedValue; throws FormatException on text it cannot read.
		/// </summary>
		public int TransformDisplayedValueToRealValue(string mnemo, string displayedValue)
		{
			Parameter parameter = this.parameters[mnemo];
			foreach (KeyValuePair<int, string> value in parameter.Values.Where(v => v.Value == displayedValue))
			{
				return value.Key;
			}
			string number = displayedValue.Trim();
			if (!string.IsNullOrEmpty(parameter.Unit) && number.EndsWith(parameter.Unit))
			{
				number = number.Substring(0, number.Length - parameter.Unit.Length).Trim();
			}
			return (int)Math.Round(decimal.Parse(number, NumberStyles.Number, CultureInfo.InvariantCulture) / decimal.Parse(parameter.Scale, CultureInfo.InvariantCulture));
		}

		public string getParameterUnitId(string mnemo)
		{
			return this.parameters[mnemo].Unit;
		}

		/// <summary>
		/// A number, or the mnemonic of the parameter whose current value is the limit; none is no limit.
		/// </summary>
		private int Limit(string limit, int none)
		{
			int value;
			if (string.IsNullOrEmpty(limit))
			{
				return none;
			}
			return int.TryParse(limit, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : this.parameters[limit].Current;
		}

		private static int Decimals(string scale)
		{
			int point = scale.IndexOf('.');
			return point < 0 ? 0 : scale.Length - point - 1;
		}
	}
}
