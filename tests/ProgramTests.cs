/*
 * Tests the toast program end to end by running its entry point in the test process against the
 * real current-user and local-machine registry, the common application data folder and a temporary
 * queue folder. Each test sets up registry values, machine-information XML or a plugin file, runs
 * the program once or more, then checks the queued message files and the counters recorded under
 * the toast key. Dispose clears all of these, so every test starts from an empty state.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using PinVantageToolbarToast;
using Xunit;

// The tests share the current user's registry and the common application data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for each test, so the constructor and Dispose wrap every single
/// test.
/// </summary>
public class ProgramTests : IDisposable
{
    private const string ToastPath = @"Software\Lenovo\BatteryGaugeToast";
    private const string NewOs = "<OSVersionString>10.0.22631</OSVersionString>";
    private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static readonly string PackageDir = Path.Combine(CommonData, "Lenovo", "ImController", "Plugins", "LenovoBatteryGaugePackage");
    /// <summary>
    /// A fresh folder name per test keeps one test's queued messages out of another's count.
    /// </summary>
    private readonly string _QueueDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public ProgramTests()
    {
        // With this setting, the broker client writes each queued request as a file here. Tests
        // that clear it can check what happens when the broker can't be reached.
        Environment.SetEnvironmentVariable("MESSAGE_QUEUE_DIR", _QueueDir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MESSAGE_QUEUE_DIR", null);
        Environment.SetEnvironmentVariable("QUIET_PERIOD_END", null);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Lenovo", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
        // The queue folder may never be created if nothing was queued, so each folder is checked
        // before it is deleted.
        foreach (string dir in new[] { Path.Combine(CommonData, "Lenovo"), _QueueDir })
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
    }

    private static void RunProgram()
    {
        // Calling the entry point by reflection, with an empty argument array, runs the program in
        // this process. That way it sees the environment variables and registry values that the
        // test has just set.
        typeof(QuietPeriodResponse).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
    }

    private string[] Queued()
    {
        // Queue file names begin with UTC ticks, so sorting by name puts messages in the order
        // they were written. Returns an empty array when nothing was ever queued.
        return Directory.Exists(_QueueDir) ? Directory.GetFiles(_QueueDir).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
    }

    private void AssertSingleToast(string messageId, string imageSource)
    {
        // Assert.Single fails unless exactly one message was queued since the test began.
        string message = Assert.Single(Queued());
        Assert.Contains("<Id>" + messageId + "</Id>", message);
        Assert.Contains("<Value>" + imageSource + "</Value>", message);
    }

    private static RegistryKey ToastKey()
    {
        return Registry.CurrentUser.CreateSubKey(ToastPath);
    }

    private static string ImagePath(string fileName)
    {
        // Built as a literal string rather than with Path.Combine, because it must match the text
        // in the queued XML character for character.
        return CommonData + @"\Lenovo\ImController\Plugins\LenovoBatteryGaugePackage\data\" + fileName;
    }

    private static void MachineInfo(string elements)
    {
        string dir = Path.Combine(CommonData, "Lenovo", "ImController", "shared");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "MachineInformation.xml"), "<MachineInformation>" + elements + "</MachineInformation>");
    }

    private static string SetupFinished(double hoursAgo)
    {
        // Gives a UTC time in the format yyyy-MM-ddTHH:mm:ss.fff with no zone suffix. For example,
        // hoursAgo 2 gives a time two hours before now.
        return "<FirstRunDate>" + DateTime.UtcNow.AddHours(-hoursAgo).ToString("yyyy-MM-ddTHH:mm:ss.fff") + "</FirstRunDate>";
    }

    private static void PluginDll(string sourcePath)
    {
        Directory.CreateDirectory(Path.Combine(PackageDir, "x64"));
        // An existing assembly is copied in as the plugin file, so the program reads that
        // assembly's version.
        File.Copy(sourcePath, Path.Combine(PackageDir, "x64", "LenovoBatteryGaugePackage.dll"), true);
    }

    private static void ShownBefore(int displayTimes, double daysAgo)
    {
        using (RegistryKey key = ToastKey())
        {
            key.SetValue("DisplayTimes", displayTimes, RegistryValueKind.DWord);
            key.SetValue("LastDisplayTime", DateTime.Now.AddDays(-daysAgo).ToFileTime(), RegistryValueKind.QWord);
        }
    }

    private static void ShowInTaskbar(int value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lenovo\BatteryGauge"))
        {
            key.SetValue("ShowInTaskbar", value, RegistryValueKind.DWord);
        }
    }

    [Fact]
    public void OlderWindows_QueuesOnlineNotebookToastAndRecordsShowing()
    {
        RunProgram();

        AssertSingleToast("B5E6ED0C-3AE8-4435-B6F1-596F946450B6", ImagePath("NotebookToast.png"));
        using (RegistryKey key = ToastKey())
        {
            Assert.Equal(1, key.GetValue("DisplayTimes"));
            Assert.InRange(DateTime.FromFileTime((long)key.GetValue("LastDisplayTime")), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }

    [Fact]
    public void OlderWindows_OfflineDesktopImageWhenItsFileExists()
    {
        MachineInfo("<EnclosureType>Tower</EnclosureType>");
        Directory.CreateDirectory(Path.Combine(PackageDir, "data"));
        File.WriteAllText(Path.Combine(PackageDir, "data", "AioDesktopToast.png"), "");

        RunProgram();

        AssertSingleToast("529387D9-83A2-418E-90A7-3FBBF6E0A12D", "file:///" + ImagePath("AioDesktopToast.png"));
    }

    [Fact]
    public void OlderWindows_NoToastWithinSevenDaysNorAfterThreeShowings()
    {
        // Two earlier showings, the last one six days ago: nothing is queued.
        ShownBefore(2, 6);
        RunProgram();
        Assert.Empty(Queued());

        // Eight days ago passes the gap, so one message is queued.
        ShownBefore(2, 8);
        RunProgram();
        Assert.Single(Queued());
        using (RegistryKey key = ToastKey())
        {
            Assert.Equal(4, key.GetValue("DisplayTimes"));
        }

        // With four recorded showings, no new message is queued, so the queue still holds only the
        // file from the previous run.
        ShownBefore(4, 8);
        RunProgram();
        Assert.Single(Queued());
    }

    [Fact]
    public void NewerWindows_FirstNewOsToastIgnoresTheSevenDayGapAndResetsTheTaskbarFlag()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            key.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
            // Marks the OS as newer through the registry alone, since the machine information here
            // has no OS version element.
            key.SetValue("CurrentBuildNumber", "22621");
        }
        MachineInfo(SetupFinished(2));
        PluginDll(typeof(JsonConvert).Assembly.Location);
        ShowInTaskbar(1);
        // One showing a day ago would block the older-OS toast, yet a message is still expected
        // here.
        ShownBefore(1, 1);

        RunProgram();

        AssertSingleToast("7CC4E9F6-3753-5150-969D-242F57861FE6", ImagePath("NewOsToast.png"));
        using (RegistryKey key = ToastKey())
        {
            Assert.Equal(1, key.GetValue("SkipOOBEFirstRun"));
            Assert.Equal(1, key.GetValue("NewOsUpdateFlag"));
            Assert.Equal(1, key.GetValue("NewOsDisplayTimes"));
            Assert.Equal(2, key.GetValue("DisplayTimes"));
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Lenovo\BatteryGauge"))
        {
            Assert.Equal(0, key.GetValue("ShowInTaskbar"));
        }

        // The second new-OS showing keeps the gap.
        RunProgram();
        Assert.Single(Queued());
    }

    [Fact]
    public void NewerWindows_ToastOnlyForAPluginOfAtLeast_1_1_1_163()
    {
        MachineInfo(NewOs + SetupFinished(2));
        ShowInTaskbar(1);

        RunProgram();

        // Without a plugin file, the new-OS flag is still set and the taskbar flag is still
        // cleared, but no message is queued.
        Assert.Empty(Queued());
        using (RegistryKey key = ToastKey())
        {
            Assert.Equal(1, key.GetValue("NewOsUpdateFlag"));
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Lenovo\BatteryGauge"))
        {
            Assert.Equal(0, key.GetValue("ShowInTaskbar"));
        }

        PluginDll(typeof(ProgramTests).Assembly.Location);
        RunProgram();
        AssertSingleToast("7CC4E9F6-3753-5150-969D-242F57861FE6", ImagePath("NewOsToast.png"));
    }

    [Fact]
    public void NewerWindows_WaitsForTheQuietPeriodThatTheSettingsServiceReports()
    {
        MachineInfo(NewOs + SetupFinished(2));
        PluginDll(typeof(JsonConvert).Assembly.Location);
        DateTimeOffset end = DateTimeOffset.Now.AddSeconds(30);
        Environment.SetEnvironmentVariable("QUIET_PERIOD_END", end.ToString("o"));

        RunProgram();

        // The quiet period ends 30 seconds from now, so the run must last beyond 50 seconds for
        // this assertion to pass.
        Assert.True(DateTimeOffset.Now > end.AddSeconds(20));
        Assert.Single(Queued());
        using (RegistryKey key = ToastKey())
        {
            Assert.Equal(0, key.GetValue("SkipOOBEFirstRun"));
        }
    }

    [Fact]
    public void BrokerNotReachable_RecordsNoShowing()
    {
        Environment.SetEnvironmentVariable("MESSAGE_QUEUE_DIR", null);

        RunProgram();

        // The broker call fails, and the toast key must not even be created.
        Assert.Null(Registry.CurrentUser.OpenSubKey(ToastPath));
    }
}
