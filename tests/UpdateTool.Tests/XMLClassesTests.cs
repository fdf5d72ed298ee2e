using System.Xml.Serialization;
using UpdateTool;
using Xunit;

namespace UpdateTool.Tests;

// The two XML files as XMLFunctions reads them: XmlSerializer into the tool's classes.
public class XMLClassesTests
{
    private static T Read<T>(string xml) => (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml))!;

    [Fact]
    public void ReadsTheConfigFile()
    {
        var settings = Read<LorviRioUpdateSettings>("""
            <LorviRioUpdateSettings>
              <General><Logfile>UpdateTool.log</Logfile><UpdateInfosFile>http://127.0.0.1/UpdateInfos.xml</UpdateInfosFile></General>
              <Application><Name>vSolution App</Name><Executable>dalviNo.exe</Executable><Restart>true</Restart></Application>
            </LorviRioUpdateSettings>
            """);

        Assert.Equal("UpdateTool.log", settings.General.Logfile);
        Assert.Equal("http://127.0.0.1/UpdateInfos.xml", settings.General.UpdateInfosFile);
        Assert.Equal(("vSolution App", "dalviNo.exe", true), (settings.Application.Name, settings.Application.Executable, settings.Application.Restart));
    }

    // Versions come as System.Version (compared and ordered by XMLFunctions), the platform as WIN64/WIN32 or
    // x64/x86, the download type as MSI/Standalone, and a title change's version equals its version entry's.
    [Fact]
    public void ReadsTheUpdateInformationFile()
    {
        var infos = Read<LorviRioUpdateInfos>("""
            <LorviRioUpdateInfos>
              <General>
                <Changes Language="en">
                  <Change IsTitle="true" Version="2.2.0.0">Version 2.2.0</Change>
                  <Change>New feature A</Change>
                </Changes>
              </General>
              <Versions>
                <Version Version="2.2.0.0" MinSupportedOSVersion="10.0.17763">
                  <Platforms>
                    <Platform Type="WIN64">
                      <Downloads>
                        <Download Type="MSI" Size="3670016" Url="http://127.0.0.1/app-x64.msi" />
                        <Download Type="Standalone" Size="512000" Url="http://127.0.0.1/setup.exe" />
                      </Downloads>
                    </Platform>
                    <Platform Type="x86" />
                  </Platforms>
                </Version>
              </Versions>
            </LorviRioUpdateInfos>
            """);

        var version = Assert.Single(infos.Versions);
        Assert.Equal(new Version(2, 2, 0, 0), version.Version);
        Assert.True(version.MinSupportedOSVersion <= new Version(10, 0, 19045) && version.MinSupportedOSVersion > new Version(10, 0));
        Assert.Equal([PlatformType.WIN64, PlatformType.WIN32], version.Platforms.Select(p => p.Type));
        Assert.Equal([PlatformType.x64, PlatformType.x86], version.Platforms.Select(p => p.Type));
        Assert.Equal([(FileItemType.MSI, 3670016), (FileItemType.Standalone, 512000)], version.Platforms[0].Downloads.Select(d => (d.Type, d.Size)));

        var changes = Assert.Single(infos.General.Changes);
        Assert.Equal("en", changes.Language);
        Assert.True(changes.ChangeList[0].IsTitle && changes.ChangeList[0].Version == version.Version);
        Assert.Equal((false, null, "New feature A"), (changes.ChangeList[1].IsTitle, changes.ChangeList[1].Version, changes.ChangeList[1].Text));
    }
}
