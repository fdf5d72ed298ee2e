using dalviNo.Models.SettingsManagement;
using Xunit;

namespace dalviNo.Tests;

public class CustomSettingsReaderTests : IDisposable
{
	private readonly string m_path = Path.Combine(Path.GetTempPath(), $"CustomSettings-{Guid.NewGuid():N}.json");

	public void Dispose() => File.Delete(m_path);

	private CustomSettingsFile? Load(string json)
	{
		// with a byte order mark, as Windows editors save it
		File.WriteAllText(m_path, json, System.Text.Encoding.UTF8);
		return CustomSettingsReader.Load(m_path);
	}

	[Fact]
	public void Load_GivesTheSettingsOfEachSectionWithRolloutAndValue()
	{
		CustomSettingsFile file = Load("""
			{
			  "dalviNo.Properties.Settings": [
			    { "Name": "CheckForUpdates", "Rollout": "ForcedAndNotEditable", "Value": false },
			    { "Name": "StorageLocation", "Rollout": "ForcedButEditable", "Value": "D:\\Captures" }
			  ],
			  "dalviNo.Properties.LoggingSettings": [ { "Name": "LogStreamCaptureLevel", "Rollout": "UpdateDefault", "Value": 2 } ]
			}
			""")!;

		var settings = CustomSettingsReader.GetSettingsForSection(file, "dalviNo.Properties.Settings").ToList();
		Assert.Equal(["CheckForUpdates", "StorageLocation"], settings.Select(s => s.Name));
		Assert.Equal(Rollout.ForcedAndNotEditable, settings[0].Rollout);
		Assert.True(settings[0].TryGetBoolean(out bool check) && !check);
		Assert.Null(settings[0].GetString());
		Assert.False(settings[1].TryGetBoolean(out _));
		Assert.Equal(@"D:\Captures", settings[1].GetString());

		var logging = Assert.Single(CustomSettingsReader.GetSettingsForSection(file, "dalviNo.Properties.LoggingSettings"));
		Assert.Equal(2, logging.Value.GetInt32());
		Assert.Empty(CustomSettingsReader.GetSettingsForSection(file, "Other.Section"));
	}

	[Fact]
	public void Hash_ChangesWithTheContentOnly()
	{
		const string json = """{ "dalviNo.Properties.Settings": [ { "Name": "ScreenShareUse4K", "Rollout": "UpdateDefault", "Value": true } ] }""";

		string hash = Load(json)!.Hash;

		Assert.Equal(hash, Load(json)!.Hash);
		Assert.NotEqual(hash, Load(json.Replace("true", "false"))!.Hash);
	}

	[Fact]
	public void Load_GivesNoFileForAMissingOrUnreadableFile()
	{
		Assert.Null(CustomSettingsReader.Load(m_path));
		Assert.Null(Load("""{ "dalviNo.Properties.Settings": [ { "Name": "X", "Rollout": "Sometimes", "Value": 1 } ] }"""));
		Assert.Null(Load("not json"));
	}
}
