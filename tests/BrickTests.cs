using System;
using System.IO;

using Example;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test starts the brick the way the example does, on example/data, with a kernel log it reads.
	/// </summary>
	public class BrickTests
	{
		private const string RAM = "MDL#DeviceParameters|CFG#RAM|PRM#";
		private static readonly string DataFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "example", "data"));

		private readonly StringWriter log = new StringWriter();

		private Host Start(string storedDataFile = null)
		{
			Host host = new Host(DataFolder, storedDataFile == null ? null : Path.Combine(DataFolder, storedDataFile), this.log);
			host.Start();
			return host;
		}

		private static string Get(Host host, string path)
		{
			return host.Find(path).AsString();
		}

		[Fact]
		public void StartUpRefreshesTheBrickFromTheInterpreterAndPointsTheScopeAtTheDrive()
		{
			Host host = this.Start();

			Assert.Equal("30", Get(host, RAM + "ACC|ATB#Value"));
			Assert.Equal("3.0 s", Get(host, RAM + "ACC|ATB#DisplayedValue"));
			for (int channel = 1; channel <= 4; channel++)
			{
				Assert.Equal("DEV#DriveAtv31", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel" + channel + "|ATB#ParameterDeviceName"));
			}
			Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#FRH", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel1|ATB#ParameterPath"));
			Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#ULN", Get(host, "MDL#ExtraDataPM|CFG#SlowChannels|PRM#Channel4|ATB#ParameterPath"));
		}
	}
}
