/*
 * Runs a console loop over a Host. It builds the Host from the data folder given on the command
 * line (example/data by default) and an optional stored-data file, starts it, then reads standard
 * input one line at a time until input ends. Each non-empty line is split into a command, an
 * argument and the rest of the line, and Run dispatches it. The result or the exception's message
 * is printed, so a failing command does not end the loop.
 */
using System;
using System.IO;
using System.Linq;

using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;

namespace Example
{
	/// <summary>
	/// dotnet run --project example -- DATA_FOLDER [STORED_DATA_FILE], then one command a line.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// The attribute ids Show looks up under a parameter path, in the order it prints them.
		/// </summary>
		private static readonly string[] BrickAttributes = { "Mnemo", "Value", "DisplayedValue", "FactoryValue", "DisplayedFactoryValue",
			"MinValue", "MaxValue", "DisplayedMinValue", "DisplayedMaxValue", "ReadOnly", "Protection", "RangeChanged" };

		public static void Main(string[] args)
		{
			// This folder is captured before the Host is built, because Host's constructor moves
			// the current folder into the data folder, and the load command resolves its file
			// against this folder.
			string startFolder = Directory.GetCurrentDirectory();
			Host host = new Host(args.Length > 0 ? args[0] : Path.Combine("example", "data"), args.Length > 1 ? args[1] : null);
			host.Start();

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				// A limit of three pieces keeps everything after the second word together, so "set
				// PATH a b" gives the command "set", the path and the text "a b".
				string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length > 0)
				{
					try
					{
						Console.WriteLine(Run(host, words, startFolder));
					}
					catch (Exception exception)
					{
						Console.WriteLine("error: " + exception.Message);
					}
				}
			}
		}

		private static string Run(Host host, string[] words, string startFolder)
		{
			// When the argument or the rest is missing, it becomes empty text rather than an index
			// error.
			string argument = words.Length > 1 ? words[1] : string.Empty;
			string rest = words.Length > 2 ? words[2] : string.Empty;
			switch (words[0])
			{
				case "show": return Show(host, argument);
				case "get": return Attribute(host, argument).AsString();
				case "set":
					IAttribute attribute = Attribute(host, argument);
					attribute.ChangeFromString(host, rest);
					// The value is read back after the change, so the reply shows what the
					// attribute holds rather than the typed text.
					return argument + " = " + attribute.AsString();
				case "topology": host.SystemDevice.ApplyTopology(); return "topology applied";
				case "load": host.Brick.LoadData(File.ReadAllText(Path.Combine(startFolder, argument))); return "loaded " + argument;
				case "reset": host.Port.ResetToFactorySettings(); return "reset to factory settings";
				case "enable": return "consistency enabled: " + host.Port.EnableConsistency();
				case "disable": return "consistency disabled: " + host.Port.DisableConsistency();
				case "disconnect": host.Port.UpdateParameterAfterDisconnect(); return "parameters refreshed";
				// A null result is printed as "(null)" so the reply line is never empty.
				case "todisplayed": return host.Port.TransformRealValueToDisplayedValue(Attribute(host, argument), rest) ?? "(null)";
				case "toreal": return host.Port.TransformDisplayedValueToRealValue(Attribute(host, argument), rest) ?? "(null)";
				case "unit": return argument + " unit: " + host.Port.GetParameterUnitID(argument);
				case "mixed": return argument + " mixed: " + host.Port.IsMixedTypeParameter(argument);
				case "release": host.Brick.Release(); return "brick released";
				case "released": return "released: " + host.Port.Released();
				default: return "unknown command: " + words[0];
			}
		}

		/// <summary>
		/// A missing attribute becomes an ArgumentException, which Main prints as "error: no
		/// attribute at PATH".
		/// </summary>
		private static IAttribute Attribute(Host host, string path)
		{
			IAttribute attribute = host.Find(path);
			if (attribute == null)
			{
				throw new ArgumentException("no attribute at " + path);
			}
			return attribute;
		}

		/// <summary>
		/// Every attribute the brick writes, with ModifiedFS where the attribute has it, then Persisted.
		/// </summary>
		private static string Show(Host host, string parameterPath)
		{
			// Each id is appended as "|ATB#id", so "P" with "Mnemo" gives "P|ATB#Mnemo". Ids that
			// are not found stay null at the same index, keeping attributes[i] in step with
			// BrickAttributes[i].
			IAttribute[] attributes = BrickAttributes.Select(id => host.Find(parameterPath + "|ATB#" + id)).ToArray();
			IAttribute any = attributes.FirstOrDefault(attribute => attribute != null);
			if (any == null)
			{
				return "no parameter at " + parameterPath;
			}
			string text = string.Empty;
			for (int i = 0; i < BrickAttributes.Length; i++)
			{
				if (attributes[i] != null)
				{
					// This cast requires every found attribute to be an IExtendedAttribute;
					// otherwise the exception reaches Main's error line.
					IAttribute modified = ((IExtendedAttribute)attributes[i]).GetProperty("ModifiedFS");
					text += BrickAttributes[i] + " = " + attributes[i].AsString() + (modified != null ? " (ModifiedFS " + modified.AsString() + ")" : string.Empty) + Environment.NewLine;
				}
			}
			// Persisted is read from the parent of the first attribute found, which must be an
			// IElement whose parent is an IParameter.
			return text + "Persisted = " + ((IParameter)((IElement)any).Parent).Persisted;
		}
	}
}
