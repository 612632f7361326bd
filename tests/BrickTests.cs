/*
 * Runs the example host on the shared data folder and checks, through the paths of model
 * attributes, how the brick, its port and the PAM-file interpreter keep values, limits, flags and
 * logs in step. Each test builds its own Host with the per-test StringWriter log, which lets the
 * log be asserted. Start runs the full start-up. Set writes a value through the attribute and then
 * reads it back, so a rejected edit shows up as the old value. Values trace through the
 * interpreter's rules: a real value times Scale with Scale's decimals plus the unit, and a Min or
 * Max that names another mnemonic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Example;
using ParametersManager.Valorizations.Attributes;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test starts the brick the way the example does, on example/data, with a kernel log it reads.
	/// </summary>
	public class BrickTests
	{
		private const string RAM = "MDL#DeviceParameters|CFG#RAM|PRM#";
		private const string PERSIST = "MDL#ExtraDataPM|CFG#ErrorStaus|ATB#Persist";
		/// <summary>
		/// Four levels up from the test output directory, then into example/data, so the tests read
		/// the same files as the example.
		/// </summary>
		private static readonly string DataFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "example", "data"));
		private static readonly string StoredDataFile = Path.Combine(DataFolder, "Stored.data.xml");

		private readonly StringWriter log = new StringWriter();

		/// <summary>
		/// With no stored data file, start-up leaves every parameter at the values the interpreter
		/// gives it.
		/// </summary>
		private Host Start(string storedDataFile = null)
		{
			Host host = new Host(DataFolder, storedDataFile, this.log);
			host.Start();
			return host;
		}

		private static string Get(Host host, string path)
		{
			return host.Find(path).AsString();
		}

		private static string Set(Host host, string path, string value)
		{
			// The host is passed as the one making the change; the read-back afterwards is what
			// the tests compare.
			host.Find(path).ChangeFromString(host, value);
			return Get(host, path);
		}

		private static bool Persisted(Host host, string configuration, string parameter)
		{
			// Reads the flag straight from the DeviceParameters model, not through an attribute
			// path.
			return host.Port.GetModel("DeviceParameters").GetConfiguration(configuration).GetParameter(parameter).Persisted;
		}

		[Fact]
		public void StartUpRefreshesTheBrickFromTheInterpreterAndPointsTheScopeAtTheDrive()
		{
			Host host = this.Start();

			// ACC's real 30 shows as "3.0 s", so its Scale is 0.1 with one decimal: 30 × 0.1 =
			// 3.0.
			Assert.Equal("30", Get(host, RAM + "ACC|ATB#Value"));
			Assert.Equal("3.0 s", Get(host, RAM + "ACC|ATB#DisplayedValue"));
			Assert.Equal("5", Get(host, RAM + "NCV|ATB#Value"));
			for (int channel = 1; channel <= 4; channel++)
			{
				Assert.Equal("DEV#DriveAtv31", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel" + channel + "|ATB#ParameterDeviceName"));
			}
			Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#FRH", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel1|ATB#ParameterPath"));
			Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#ULN", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel4|ATB#ParameterPath"));
			Assert.Contains("scope reloaded", this.log.ToString());
			Assert.Contains("function SystemFunctions.SelectPrintableData Status.hidden = true", this.log.ToString());

			// An identification text that is no number leaves the ones after it as they are.
			Set(host, "MDL#Topology|CFG#System_New|CFG#DriveAtv31_New|PRM#DriveAtv31_Identification|ATB#DriveAtv31_NCV", "V5");
			host.SystemDevice.ApplyTopology();
			Assert.Equal("0", Get(host, RAM + "NCV|ATB#Value"));
			Assert.Equal("2", Get(host, RAM + "VCAL|ATB#Value"));

			// A topology that gives only the ATV312's mode.
			string folder = Directory.CreateTempSubdirectory().FullName;
			foreach (string file in Directory.GetFiles(DataFolder))
			{
				File.WriteAllText(Path.Combine(folder, Path.GetFileName(file)), File.ReadAllText(file)
					.Replace("DriveAtv31_IsStandardMode", "DriveAtv31_Unused").Replace("IsStandardMode\" Type=\"String\" Value=\"\"", "IsStandardMode\" Type=\"String\" Value=\"YES\""));
			}
			// Cleared so that the check below sees only the second host's output.
			this.log.GetStringBuilder().Clear();
			new Host(folder, null, this.log).Start();
			Directory.Delete(folder, true);
			Assert.Contains("function SystemFunctions.SelectPrintableData Status.hidden = true", this.log.ToString());
		}

		[Fact]
		public void AnUnreadablePamFileShowsTheCriticalDialog()
		{
			string configFile = Path.GetTempFileName();
			File.WriteAllText(configFile, "<Ps2ParametersManager><Ps2PamFile file=\"missing.pam.xml\" /></Ps2ParametersManager>");

			// The constructor alone is enough here; the PAM file is already read during
			// construction, before Start.
			new Host(DataFolder, null, this.log, configFile);
			File.Delete(configFile);

			Assert.Contains("dialog Msg_Ico_Critical Msg_Bt_OK \"Invalid library file\": The drive library could not be loaded.", this.log.ToString());
		}

		[Fact]
		public void StoredDataReachesTheInterpreterUncheckedThroughEveryLoad()
		{
			// Start and the two LoadModelFromResource overloads each load stored data, so the same
			// checks run once for each.
			List<Action<Host>> loads = new List<Action<Host>>
			{
				host => host.Start(),
				host => host.Brick.LoadModelFromResource(File.ReadAllText(Host.ModelFile), host.StoredData[0]),
				host => host.Brick.LoadModelFromResource("DriveAtv31", Host.ModelFile, host.StoredData[0]),
			};
			foreach (Action<Host> load in loads)
			{
				Host host = new Host(DataFolder, StoredDataFile, this.log);
				load(host);
				host.SystemDevice.ApplyTopology();

				// LSP 55.0 Hz was above HSP's 50.0 Hz until HSP's stored 60.0 Hz came after it.
				Assert.Equal("55.0 Hz", Get(host, RAM + "LSP|ATB#DisplayedValue"));
				// ACC's stored value is flagged as changed from factory settings, while TLS's
				// displayed value is not flagged.
				Assert.Equal("True", ((IExtendedAttribute)host.Find(RAM + "ACC|ATB#Value")).GetProperty("ModifiedFS").AsString());
				Assert.Equal("False", ((IExtendedAttribute)host.Find(RAM + "TLS|ATB#DisplayedValue")).GetProperty("ModifiedFS").AsString());
			}
		}

		[Fact]
		public void AnAcceptedEditRefreshesTheParameterAndTheLimitsThatDependOnIt()
		{
			Host host = this.Start();

			// Setting HSP to 580 passes HSP's own range check while consistency is on.
			Assert.Equal("580", Set(host, RAM + "HSP|ATB#Value", "580"));

			Assert.Equal("58.0 Hz", Get(host, RAM + "HSP|ATB#DisplayedValue"));
			Assert.Equal("True", ((IExtendedAttribute)host.Find(RAM + "HSP|ATB#DisplayedValue")).GetProperty("ModifiedFS").AsString());
			// LSP's Max names HSP, so the interpreter's Limit returns HSP's current value, 580,
			// and LSP's max attributes must be read again after the edit.
			Assert.Equal("580", Get(host, RAM + "LSP|ATB#MaxValue"));
			Assert.Equal("58.0 Hz", Get(host, RAM + "LSP|ATB#DisplayedMaxValue"));
		}

		[Fact]
		public void RejectedListedAndSpdEditsLeaveTheInterpreterAsItWas()
		{
			Host host = this.Start();

			// 20000 lies above ACC's Max, so the interpreter refuses it and the read-back is still
			// 30.
			Assert.Equal("30", Set(host, RAM + "ACC|ATB#Value", "20000"));
			Assert.Equal("1", Set(host, RAM + "LI1A|ATB#Value", "1"));
			Assert.Equal("0", Get(host, RAM + "SPD|ATB#Value"));

			// The brick shows LI1A as 1 until it is read again from the interpreter, which kept 0.
			host.Port.UpdateParameterAfterDisconnect();
			Assert.Equal("0", Get(host, RAM + "LI1A|ATB#Value"));
		}

		[Fact]
		public void AFactoryValueChangeIsReadAgainFromTheInterpreter()
		{
			Host host = this.Start();
			IAttribute modified = ((IExtendedAttribute)host.Find(RAM + "ACC|ATB#Value")).GetProperty("ModifiedFS");
			// Set to true first, so the assert below shows that the factory-value edit clears it.
			modified.ChangeFrom(host, true);

			// The edit is not kept: the factory value is read again as 30 and not 99.
			Assert.Equal("30", Set(host, RAM + "ACC|ATB#FactoryValue", "99"));

			Assert.Equal("3.0 s", Get(host, RAM + "ACC|ATB#DisplayedFactoryValue"));
			Assert.False(modified.AsBoolean());
		}

		[Fact]
		public void ThePortResetsSwitchesConsistencyAndRefreshes()
		{
			Host host = this.Start();

			Assert.True(host.Port.DisableConsistency());
			// With consistency off, the interpreter stores out-of-range values, and 20000 × 0.1
			// shows as "2000.0 s".
			Assert.Equal("20000", Set(host, RAM + "ACC|ATB#Value", "20000"));
			Set(host, RAM + "ACC|ATB#DisplayedValue", "edited");
			// Turning consistency back on refreshes the brick, which writes over the hand-edited
			// display text.
			Assert.True(host.Port.EnableConsistency());
			Assert.Equal("2000.0 s", Get(host, RAM + "ACC|ATB#DisplayedValue"));

			// The interpreter sets every current value back to its Default, 30 for ACC.
			host.Port.ResetToFactorySettings();
			Assert.Equal("30", Get(host, RAM + "ACC|ATB#Value"));

			Set(host, RAM + "ACC|ATB#DisplayedValue", "edited");
			host.Port.UpdateParameterAfterDisconnect();
			Assert.Equal("3.0 s", Get(host, RAM + "ACC|ATB#DisplayedValue"));
		}

		[Fact]
		public void ThePortConvertsValuesAndAnswersUnitsAndTypes()
		{
			Host host = this.Start();
			IAttribute acc = host.Find(RAM + "ACC|ATB#Value");

			Assert.Equal("5.0 s", host.Port.TransformRealValueToDisplayedValue(acc, "50"));
			// The unit "s" is cut off, then 5.0 / 0.1 rounds to 50.
			Assert.Equal("50", host.Port.TransformDisplayedValueToRealValue(acc, "5.0 s"));
			// The interpreter throws FormatException on "fast"; the port answers null.
			Assert.Null(host.Port.TransformDisplayedValueToRealValue(acc, "fast"));
			// A value with its own text in the possible-value list shows that text instead of a
			// scaled number.
			Assert.Equal("3 wire", host.Port.TransformRealValueToDisplayedValue(host.Find(RAM + "TCC|ATB#Value"), "1"));
			Assert.Equal("s", host.Port.GetParameterUnitID("ACC"));
			// TLS is T_MIXED in the PAM file and ACC is not.
			Assert.True(host.Port.IsMixedTypeParameter("TLS"));
			Assert.False(host.Port.IsMixedTypeParameter("ACC"));
		}

		[Fact]
		public void ReadOnlyAndProtectionFollowTheInterpreterButForRp()
		{
			Host host = this.Start();

			Assert.Equal("True", Get(host, RAM + "SFR|ATB#ReadOnly"));
			Assert.Equal("False", Get(host, RAM + "ACC|ATB#ReadOnly"));
			// RP does not follow the interpreter's read-only answer the way SFR and ACC do.
			Assert.Equal("False", Get(host, RAM + "RP|ATB#ReadOnly"));
			Assert.Equal("True", Get(host, RAM + "COD|ATB#Protection"));
			Assert.Equal("False", Get(host, RAM + "ACC|ATB#Protection"));
		}

		[Fact]
		public void GatingMakesGattingOffParametersReadOnlyWhileTheMotorRunsOnline()
		{
			Host host = this.Start();
			Set(host, "MDL#Environment|CFG#DeviceStates|PRM#MotorRunning|ATB#value", "true");

			// The motor running alone is not enough: while not online, TCC stays writable.
			host.Port.UpdateParameterAfterDisconnect();
			Assert.Equal("False", Get(host, RAM + "TCC|ATB#ReadOnly"));

			Set(host, "MDL#Environment|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value", "ONLINE");
			host.Port.UpdateParameterAfterDisconnect();
			Assert.Equal("True", Get(host, RAM + "TCC|ATB#ReadOnly"));
			// Only the gated parameters turn read-only; COD stays writable.
			Assert.Equal("False", Get(host, RAM + "COD|ATB#ReadOnly"));

			Set(host, "MDL#Environment|CFG#DeviceStates|PRM#MotorRunning|ATB#value", "false");
			host.Port.UpdateParameterAfterDisconnect();
			Assert.Equal("False", Get(host, RAM + "TCC|ATB#ReadOnly"));
		}

		[Fact]
		public void PersistIsForcedByTheDriveModeFollowedByTheFaultsAndPutBackByLaterData()
		{
			Host host = this.Start(StoredDataFile);
			// The stored data leaves Persist off, but the checkbox for it is shown.
			Assert.Equal("False", Get(host, PERSIST));
			Assert.Equal("True", Get(host, "MDL#Environment|CFG#ApplicativeStates|ATB#ShowPersistCheckbox"));
			Assert.False(Persisted(host, "Faults", "LFT"));

			Set(host, PERSIST, "true");
			// A single Persist switch marks parameters in the Faults, HistoryFaults and RAM
			// configurations, and it also asks for an immediate save.
			Assert.True(Persisted(host, "Faults", "LFT") && Persisted(host, "HistoryFaults", "DP1") && Persisted(host, "RAM", "RFR")
				&& Persisted(host, "RAM", "ETA") && Persisted(host, "RAM", "ETI"));
			Assert.Contains("event SaveRequest: <SaveRequest saveNow=\"True\" />", this.log.ToString());

			Set(host, PERSIST, "false");
			// Loading the stored data again sets Persist back to true even after it was switched
			// off.
			host.Brick.LoadData(host.StoredData[0]);
			Assert.Equal("True", Get(host, PERSIST));
			Assert.True(Persisted(host, "Faults", "LFT"));
		}

		[Fact]
		public void IdentificationValuesComeFromTheDriveModuleThatIsLoaded()
		{
			Host host = new Host(DataFolder, null, this.log);
			Dictionary<string, ushort> values;

			// Read from the host before Start, so the values come straight from the drive module
			// being loaded.
			host.Brick.retrieveExtendedValues(out values);
			Assert.Equal("NCV=5 VCAL=2 SPN=1234 ZON=1 SFE1=0 SFE2=0", string.Join(" ", values.Select(v => v.Key + "=" + v.Value)));

			// Pointing DeviceModuleToLoad at another module changes both the set of keys and their
			// values.
			Set(host, "MDL#Topology|CFG#System_New|CFG#DriveAtv31_New|ATB#DeviceModuleToLoad", "{}");
			host.Brick.retrieveExtendedValues(out values);
			Assert.Equal("NCV=7 VCAL=4 SPN=4321 ARE=0 SFE1=1 SFE2=2 O1CT=3 GPRX=6", string.Join(" ", values.Select(v => v.Key + "=" + v.Value)));
		}

		[Fact]
		public void ReleaseDetachesTheBrickFromTheTopology()
		{
			Host host = this.Start();

			host.Brick.Release();
			host.SystemDevice.ApplyTopology();

			Assert.True(host.Port.Released());
			// After Release, applying the topology again does not reload the scope, so the log has
			// only the line from start-up.
			Assert.Single(this.log.ToString().Split('\n'), line => line == "scope reloaded");
		}
	}
}
