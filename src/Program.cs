/*
 * Decides whether to show a one-off toast notification, sends it through a message broker, and
 * records each display in the current user's registry. Main first sets _IsNewWindowsOS from the
 * registry build number or the shared MachineInformation.xml, and the gating, registry and toast
 * helpers branch on it, so it must be set first. On the new OS, Main may block for up to about an
 * hour while an RPC contract reports a quiet period. It also sets ShowInTaskbar to 0 until a toast
 * has shown there, and it requires a minimum plugin DLL version. After that, display counters and
 * a seven-day gap gate the toast, and the counters are bumped only after the broker request
 * returns.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;

//system util csharp
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO.Compression;

//LenovoRPCSettingClientCS
using Lenovo.Vantage;

//Related with Contracts
using Lenovo.Modern.CoreTypes.Contracts;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Events;
using Lenovo.Modern.CoreTypes.Models.Components.Basic;
using Lenovo.Modern.Utilities.Services;
using Lenovo.Modern.ImController.ImClient.Services;
using Lenovo.Modern.ImController.ImClient.Models;
using System.Threading;
using Lenovo.VantageService.Utilities;
using Lenovo.VantageService.Utilities.Contract;
using SerializeUtil = Lenovo.VantageService.Utilities.SerializeUtil;

namespace PinVantageToolbarToast
{
    /// <summary>
    /// Shape of the Calc-QuietPeriod reply payload. IsNewWindowsQuietTimeByContract deserializes
    /// the response's Payload into it and reads only IsQuietPeriod, which is bound to the JSON
    /// field isQuietPeriod.
    /// </summary>
    public class QuietPeriodResponse : SerializeUtil.Serialization<QuietPeriodResponse>
    {
        [JsonProperty("isQuietPeriod")]
        public bool IsQuietPeriod { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Toast message ids. ShowToastMessage starts from the online id and switches to the
        /// offline id when the local image file exists. On the new OS it ends on the new-OS id
        /// either way.
        /// </summary>
        private static readonly String _OnlineToastMessageId = "B5E6ED0C-3AE8-4435-B6F1-596F946450B6";
        private static readonly String _OfflineToastMessageId = "529387D9-83A2-418E-90A7-3FBBF6E0A12D";
        private static readonly String _NewOsToastMessageId = "7CC4E9F6-3753-5150-969D-242F57861FE6";
        private static readonly String _ToastFriendName = "HardwareSettings.PinVantageToolbarToast";
        /// <summary>
        /// Sent as AssociatedApp and RequestingComponent in the MessageQueueRequest that
        /// ShowToastMessage builds.
        /// </summary>
        private static readonly String _AssociatedAppId = "E046963F.LenovoCompanion_k1h2ywk1493x8";
        private static readonly String _RequestingComponentName = "LenovoCompanionAppPlugin";

        /// <summary>
        /// Registry path under HKEY_CLASSES_ROOT whose mere presence IsBGInstalled tests.
        /// </summary>
        private static readonly String _BatteryGaugeClsID = @"CLSID\{E303DE81-073F-438A-B0D3-11C27526F607}";
        /// <summary>
        /// Per-user key holding the toast state. It stores the DisplayTimes and NewOsDisplayTimes
        /// counters (stored as 1, 2, then capped at 4) and LastDisplayTime as a FILETIME QWORD. On
        /// the new OS it also holds the SkipOOBEFirstRun and NewOsUpdateFlag markers.
        /// </summary>
        private static readonly String _BatteryGaugeToastPath = @"Software\Lenovo\BatteryGaugeToast";
        private static readonly String _DisplayTimes = @"DisplayTimes";
        private static readonly String _NewOsDisplayTimes = @"NewOsDisplayTimes";
        private static readonly String _SkipOOBEFirstRun = @"SkipOOBEFirstRun";
        private static readonly String _LastDisplayTime = @"LastDisplayTime";
        private static readonly String _NewOsUpdateFlag = @"NewOsUpdateFlag";

        /// <summary>
        /// Separate per-user key. Main writes 0 to its ShowInTaskbar value while no toast has yet
        /// been counted on the new OS, and UpdateRegShowStatus opens this key but never creates it.
        /// </summary>
        private static readonly String _BatteryGaugePath = @"Software\Lenovo\BatteryGauge";
        private static readonly String _ShowInTaskbar = @"ShowInTaskbar";

        /// <summary>
        /// Computed once at the top of Main and read afterwards by the gating, registry and toast
        /// helpers. Calling those helpers before it is set makes them behave as on the older OS.
        /// </summary>
        private static bool _IsNewWindowsOS = false;

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first one that fails. Any exception
        /// escaping a helper is traced and ends the run without a toast, although registry markers
        /// written earlier in the run stay in place.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Trace.WriteLine(@"BGXX PinToast #1");

                _IsNewWindowsOS = IsNewWindowsOS();

                // Blocks here, for up to about an hour, only while SkipOOBEForNewOS reports that
                // the first run is too close to setup or inside a quiet period.
                if (SkipOOBEForNewOS())
                {
                    Trace.WriteLine(@"BGXX PinToast #1 -- SkipOOBEForNewOS = true, wait for OOBE finish");
                    WaitNewOSQuietTimeEnd();
                }

                // SetNewOsUpdateFlag returns true on every run until NewOsDisplayTimes becomes
                // non-zero, which happens only after a toast is counted on the new OS. Until then,
                // ShowInTaskbar is rewritten to 0 on each run.
                if (SetNewOsUpdateFlag())
                {
                    UpdateRegShowStatus(0);
                }

                // On the new OS, a missing or too old plugin DLL ends the run here, before any
                // display checks.
                if (!IsValidPluginVersionForNewOS())
                {
                    Trace.WriteLine(@"BGXX PinToast -- IsValidPluginVersionForNewOS = false");
                    return;
                }

                // Check Toast Message is valid or not
                if (!IsValidToShowToast())
                {
                    return;
                }

                // Counters advance only when the broker request returned without throwing, so a
                // failed send leaves the toast eligible on the next run.
                Trace.WriteLine(@"BGXX PinToast #2 ---> Send Command");
                // Show Toast Message
                if (ShowToastMessage())
                {
                    Trace.WriteLine(@"BGXX PinToast #3 ---> update registry info");
                    // Update Registry info
                    UpdateRegDisplayInfo();
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(@"BGXX PinToast #4 Error!! Exception Msg: " + exception.Message);
            }
        }

        /// <summary>
        /// Reports whether the HKEY_CLASSES_ROOT subkey at _BatteryGaugeClsID exists. Only its
        /// presence matters; nothing inside the key is read.
        /// </summary>
        private static bool IsBGInstalled()
        {
            bool bInstalled = false;
            RegistryKey ClassesRootRegKey = Registry.ClassesRoot;
            RegistryKey BatteryGaugeClsID = ClassesRootRegKey.OpenSubKey(_BatteryGaugeClsID);

            if (BatteryGaugeClsID != null)
            {
                BatteryGaugeClsID.Close();
                bInstalled = true;
            }
            ClassesRootRegKey.Close();
            return bInstalled;
        }
        /// <summary>
        /// Decides eligibility from the per-user counters, and a missing key returns true at once.
        /// Otherwise the toast is allowed while DisplayTimes is below 3, or on the new OS while
        /// NewOsDisplayTimes is below 3, and then only if more than 7 days have passed. Example: on
        /// the new OS with DisplayTimes 4 and NewOsDisplayTimes 0, the first test fails and the
        /// second passes. The zero count then forces true even if the last display was yesterday.
        /// </summary>
        private static bool IsValidToShowToast()
        {
            bool bResult = false;
            RegistryKey CurrentUserKey = Registry.CurrentUser;
            RegistryKey BatteryGaugeToastKey = CurrentUserKey.OpenSubKey(_BatteryGaugeToastPath);

            if (BatteryGaugeToastKey != null)
            {
                // Missing values default to 0. A LastDisplayTime of 0 becomes the FILETIME epoch,
                // centuries ago, so the 7-day test passes.
                Int32 intDisplayTimes = 0;
                Int64 lastDisplayTime = 0;

                Object valueDisplayTimes = BatteryGaugeToastKey.GetValue(_DisplayTimes);
                if (valueDisplayTimes != null)
                {
                    intDisplayTimes = Convert.ToInt32(valueDisplayTimes);
                }

                Object valueLastDisplayTime = BatteryGaugeToastKey.GetValue(_LastDisplayTime);
                if (valueLastDisplayTime != null)
                {
                    lastDisplayTime = Convert.ToInt64(valueLastDisplayTime);
                }

                Int32 intNewOsDisplayTimes = 0;
                if (_IsNewWindowsOS)
                {
                    Object valueNewOsDisplayTimes = BatteryGaugeToastKey.GetValue(_NewOsDisplayTimes);
                    if (valueNewOsDisplayTimes != null)
                    {
                        intNewOsDisplayTimes = Convert.ToInt32(valueNewOsDisplayTimes);
                    }
                }

                if ((intDisplayTimes < 3) || (_IsNewWindowsOS && intNewOsDisplayTimes < 3))
                {
                    //Compare the last displayTime, should be at least 7 days later
                    DateTime today = DateTime.Now;
                    // LastDisplayTime was written by DateTime.ToFileTime, so FromFileTime converts
                    // it back to local time for comparison with DateTime.Now.
                    DateTime dateLastDisplayTime = DateTime.FromFileTime(lastDisplayTime);

                    bResult = (today.Subtract(dateLastDisplayTime).TotalDays > 7);

                    // The first display on the new OS ignores the 7-day gap, so a toast shown
                    // recently on the older OS does not delay it.
                    if (_IsNewWindowsOS && intNewOsDisplayTimes == 0)
                    {
                        bResult = true;
                    }
                }
                BatteryGaugeToastKey.Close();
            }
            else
            {
                return true;
            }

            CurrentUserKey.Close();

            return bResult;
        }

        /// <summary>
        /// Records a display after a successful send. It opens the key for writing, creating it if
        /// absent, increments DisplayTimes and stamps LastDisplayTime. On the new OS it also
        /// increments NewOsDisplayTimes.
        /// </summary>
        private static void UpdateRegDisplayInfo()
        {
            RegistryKey CurrentUserKey = Registry.CurrentUser;
            RegistryKey BatteryGaugeToastKey = CurrentUserKey.OpenSubKey(_BatteryGaugeToastPath, true);
            if (BatteryGaugeToastKey == null)
            {
                BatteryGaugeToastKey = CurrentUserKey.CreateSubKey(_BatteryGaugeToastPath);
            }
            if (BatteryGaugeToastKey == null)
            {
                return;
            }
            // Write DisplayTimes
            Int32 intDisplayTimes = 0;
            Object valueDisplayTimes = BatteryGaugeToastKey.GetValue(_DisplayTimes);
            if (valueDisplayTimes != null)
            {
                intDisplayTimes = Convert.ToInt32(valueDisplayTimes);
            }
            // A count reaching 3 is stored as 4, so stored values run 0, 1, 2, 4 and never 3.
            // IsValidToShowToast's test for below 3 therefore stops further toasts after the third
            // display. Example: 2 + 1 = 3, which is written as 4.
            intDisplayTimes = intDisplayTimes + 1;
            if (intDisplayTimes >= 3)
            {
                intDisplayTimes = 4;
            }
            // Written as a DWORD. The following LastDisplayTime write stores DateTime.Now as a UTC
            // FILETIME QWORD, which IsValidToShowToast reads back.
            BatteryGaugeToastKey.SetValue(_DisplayTimes, intDisplayTimes, RegistryValueKind.DWord);

            // Write LastDisplayTime
            BatteryGaugeToastKey.SetValue(_LastDisplayTime, DateTime.Now.ToFileTime(), RegistryValueKind.QWord);

            // The new-OS counter uses the same cap, so it reaches its own limit of three displays
            // independently of DisplayTimes.
            if (_IsNewWindowsOS)
            {
                // Write NewOsDisplayTimes
                Int32 intNewOsDisplayTimes = 0;
                Object valueNewOsDisplayTimes = BatteryGaugeToastKey.GetValue(_NewOsDisplayTimes);
                if (valueNewOsDisplayTimes != null)
                {
                    intNewOsDisplayTimes = Convert.ToInt32(valueNewOsDisplayTimes);
                }
                intNewOsDisplayTimes = intNewOsDisplayTimes + 1;
                if (intNewOsDisplayTimes >= 3)
                {
                    intNewOsDisplayTimes = 4;
                }
                BatteryGaugeToastKey.SetValue(_NewOsDisplayTimes, intNewOsDisplayTimes, RegistryValueKind.DWord);
            }

            BatteryGaugeToastKey.Close();

            CurrentUserKey.Close();
        }

        /// <summary>
        /// Classifies the machine by EnclosureType in the shared MachineInformation.xml. The value
        /// comes from a child element or, failing that, from an attribute of the root
        /// MachineInformation element. A lowercase substring match on allinone, desktop, tower or
        /// workstation gives true. A missing file, a missing attribute (the lookup throws and is
        /// caught) or any other text gives false.
        /// </summary>
        private static bool IsAioDesktopDevice()
        {
            string enclosureTypeString = "";

            try
            {
                string machineInfoFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\ImController\shared\MachineInformation.xml";
                if (File.Exists(machineInfoFilePath))
                {
                    string content = File.ReadAllText(machineInfoFilePath);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(content);

                    XmlNode enclosureTypeNode = xmlDoc.SelectSingleNode("MachineInformation/EnclosureType");

                    if (enclosureTypeNode == null)
                    {
                        XmlNode machineInformationNode = xmlDoc.SelectSingleNode("MachineInformation");
                        if (machineInformationNode != null)
                        {
                            enclosureTypeString = machineInformationNode.Attributes["EnclosureType"].Value;
                        }
                    }
                    else
                    {
                        enclosureTypeString = enclosureTypeNode.InnerText;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            string lowerCase = enclosureTypeString.ToLower();

            if (lowerCase.Contains("allinone") || lowerCase.Contains("desktop") || lowerCase.Contains("tower") || lowerCase.Contains("workstation"))
            {
                return true;
            }

            // Notebook or others
            return false;
        }

        /// <summary>
        /// Sends the OOBE contract's Calc-QuietPeriod command, with a null payload, to a local RPC
        /// endpoint through RpcClient. It then deserializes the reply envelope and, from its
        /// Payload, the quiet-period flag.
        /// </summary>
        private static bool IsNewWindowsQuietTimeByContract()
        {
            try
            {
                RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                string contractName = "VantageService.OOBE";
                string commandName = @"Calc-QuietPeriod";
                // Doubled braces in the interpolated string emit literal braces, giving a JSON
                // object with contract, command and payload fields.
                string request = $"{{\"contract\":\"{contractName}\",\"command\":\"{commandName}\",\"payload\":null}}";
                var response = SerializeUtil.Serialization<Response>.FromJson(client.MakeRequest(request, null, null));
                // A non-zero ErrorCode is thrown into the local catch. Error replies, transport
                // failures and bad JSON therefore all read as not quiet.
                if (response.ErrorCode != 0)
                    throw new Exception(string.Format("ErrCode: {0}, ErrDesc: {1}", response.ErrorCode, response.ErrorDesc));

                var contractResponse = SerializeUtil.Serialization<QuietPeriodResponse>.FromJson(response.Payload);
                return contractResponse.IsQuietPeriod;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Wrapper whose outer catch turns anything escaping the contract call into false, so
        /// callers treat an unknown state as the quiet period having ended.
        /// </summary>
        private static bool IsNewWindowsQuietTime()
        {
            bool bIsQuietTime = false;

            // try by contract
            try
            {
                bIsQuietTime = IsNewWindowsQuietTimeByContract();
            }
            catch (Exception)
            {
            }

            return bIsQuietTime;
        }

        /// <summary>
        /// Polls once a minute until the quiet period ends, up to a ceiling. The counter is bumped
        /// before the test, so at most 60 sleeps run before the 61st pass breaks, about 60 minutes
        /// in all. The first query happens only after the first sleep, and the calling thread is
        /// blocked throughout.
        /// </summary>
        private static void WaitNewOSQuietTimeEnd()
        {
            // Get end of QuietTime
            int nRetryCount = 0;
            while (true)
            {
                nRetryCount++;
                if (nRetryCount >= 61)  // only ck 60 miniutes
                {
                    break;
                }

                Thread.Sleep(60000);    // 60 seconds
                if (!IsNewWindowsQuietTime())
                {
                    break;
                }
            }
            // Wait 20 seconds more, to wait for feature plugins callback
            Thread.Sleep(20000);
        }

        /// <summary>
        /// Returns true when at least one hour has passed since FirstRunDate in
        /// MachineInformation.xml, read as an element or else as a root attribute. An absent or
        /// empty value, or one with fewer than six parts, counts as past the hour. A read or XML
        /// failure returns false.
        /// </summary>
        private static bool IsOneHourAfterOOBE()
        {
            string firstRunDate = "";
            try
            {
                string machineInfoFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\ImController\shared\MachineInformation.xml";
                if (File.Exists(machineInfoFilePath))
                {
                    string content = File.ReadAllText(machineInfoFilePath);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(content);

                    XmlNode firstRunDateNode = xmlDoc.SelectSingleNode("MachineInformation/FirstRunDate");

                    if (firstRunDateNode == null)
                    {
                        XmlNode machineInformationNode = xmlDoc.SelectSingleNode("MachineInformation");
                        if (machineInformationNode != null)
                        {
                            firstRunDate = machineInformationNode.Attributes["FirstRunDate"].Value;
                        }
                    }
                    else
                    {
                        firstRunDate = firstRunDateNode.InnerText;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            // UTC         2023-07-28T06:21:22.423
            //             0    1  2T3  4  5  6
            if ("" == firstRunDate)
            {
                return true;
            }

            // Splitting on these separators yields year, month, day, hour, minute, second and
            // fraction. The fraction is ignored, and a value without it still has the six parts
            // required.
            char[] delimiters = { '-', 'T', ':', '.' };
            string[] dateTimeParts = firstRunDate.Split(delimiters);
            if (dateTimeParts.Length < 6)
            {
                return true;
            }

            // The parts are effectively taken as UTC because the result is compared with
            // DateTime.UtcNow. A non-numeric or out-of-range part throws here, outside the try,
            // and reaches the caller's catch.
            DateTime oobeFinishTime = new DateTime(Convert.ToInt16(dateTimeParts[0]), Convert.ToInt16(dateTimeParts[1]), Convert.ToInt16(dateTimeParts[2]), Convert.ToInt16(dateTimeParts[3]), Convert.ToInt16(dateTimeParts[4]), Convert.ToInt16(dateTimeParts[5]));
            DateTime today = DateTime.UtcNow;
            TimeSpan elapsedTime = today.Subtract(oobeFinishTime);

            return (elapsedTime.TotalHours >= 1);
        }

        /// <summary>
        /// On the new OS, decides whether Main must wait for setup to settle. While
        /// SkipOOBEFirstRun is 0 or absent, it skips when less than an hour has passed since first
        /// run or a quiet period is active. It writes 0 when skipping, so the test repeats next
        /// run, and 1 otherwise, so later runs return false without checking. Any exception,
        /// including a bad FirstRunDate, returns false and so means no wait.
        /// </summary>
        private static bool SkipOOBEForNewOS()
        {
            if (!_IsNewWindowsOS)
            {
                return false;
            }

            bool bSkip = false;

            try
            {
                RegistryKey CurrentUserKey = Registry.CurrentUser;
                // Opened writable, and created if absent, because the SkipOOBEFirstRun marker is
                // written below.
                RegistryKey BatteryGaugeToastKey = CurrentUserKey.OpenSubKey(_BatteryGaugeToastPath, true);
                if (BatteryGaugeToastKey == null)
                {
                    BatteryGaugeToastKey = CurrentUserKey.CreateSubKey(_BatteryGaugeToastPath);
                }
                if (BatteryGaugeToastKey == null)
                {
                    return bSkip;
                }

                // Check if SkipOOBEFirstRun has ever been set, if not set it.
                Int32 intSkipOOBEFirstRun = 0;
                Object valueSkipOOBEFirstRun = BatteryGaugeToastKey.GetValue(_SkipOOBEFirstRun);
                if (valueSkipOOBEFirstRun != null)
                {
                    intSkipOOBEFirstRun = Convert.ToInt32(valueSkipOOBEFirstRun);
                }
                if (intSkipOOBEFirstRun == 0)
                {
                    bSkip = (!IsOneHourAfterOOBE() || IsNewWindowsQuietTime());
                    BatteryGaugeToastKey.SetValue(_SkipOOBEFirstRun, (bSkip ? 0 : 1), RegistryValueKind.DWord);
                }

                BatteryGaugeToastKey.Close();
                CurrentUserKey.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return bSkip;
        }

        /// <summary>
        /// On the new OS, writes NewOsUpdateFlag = 1 and returns true when the toast key exists but
        /// NewOsDisplayTimes is 0 or missing. It opens but never creates the key, and returns false
        /// when the key is absent or on any exception.
        /// </summary>
        private static bool SetNewOsUpdateFlag()
        {
            if (!_IsNewWindowsOS)
            {
                return false;
            }

            bool bSetNewOsUpdateFlag = false;

            try
            {
                RegistryKey CurrentUserKey = Registry.CurrentUser;
                RegistryKey BatteryGaugeToastKey = CurrentUserKey.OpenSubKey(_BatteryGaugeToastPath, true);
                if (BatteryGaugeToastKey == null)
                {
                    return bSetNewOsUpdateFlag;
                }

                // Check if have been displayed on new OS. if not then set new OS update flag.
                Int32 intNewOsDisplayTimes = 0;
                Object valueNewOsDisplayTimes = BatteryGaugeToastKey.GetValue(_NewOsDisplayTimes);
                if (valueNewOsDisplayTimes != null)
                {
                    intNewOsDisplayTimes = Convert.ToInt32(valueNewOsDisplayTimes);
                }
                if (intNewOsDisplayTimes == 0)
                {
                    bSetNewOsUpdateFlag = true;
                    BatteryGaugeToastKey.SetValue(_NewOsUpdateFlag, 1, RegistryValueKind.DWord);
                }

                BatteryGaugeToastKey.Close();
                CurrentUserKey.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return bSetNewOsUpdateFlag;
        }

        /// <summary>
        /// Writes nShow to ShowInTaskbar as a DWORD under _BatteryGaugePath. It returns false when
        /// that key does not exist or the write throws, and true otherwise.
        /// </summary>
        private static bool UpdateRegShowStatus(int nShow)
        {
            try
            {
                RegistryKey CurrentUserKey = Registry.CurrentUser;
                RegistryKey BatteryGaugeKey = CurrentUserKey.OpenSubKey(_BatteryGaugePath, true);
                if (BatteryGaugeKey == null)
                {
                    return false;
                }

                BatteryGaugeKey.SetValue(_ShowInTaskbar, nShow, RegistryValueKind.DWord);

                BatteryGaugeKey.Close();
                CurrentUserKey.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the Windows version from HKEY_LOCAL_MACHINE, and CurrentMajorVersionNumber must be
        /// at least 10. The build comes from CurrentBuildNumber, or from CurrentBuild if that is
        /// absent, and Convert.ToInt64 parses the string value. A missing key, a missing major
        /// value or any exception gives false.
        /// </summary>
        private static bool IsNewOSInReg()
        {
            bool bNewOs = false;

            try
            {
                RegistryKey LocalMachineRegKey = Registry.LocalMachine;
                RegistryKey currentVersionKey = LocalMachineRegKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (currentVersionKey == null)
                {
                    return bNewOs;
                }

                long currentMajorVersionNumber = 0;
                long currentBuildNumber = 0;
                Object valueMajorVersionNumber = currentVersionKey.GetValue("CurrentMajorVersionNumber");
                if (valueMajorVersionNumber != null)
                {
                    currentMajorVersionNumber = Convert.ToInt64(valueMajorVersionNumber);
                }
                Object valueBuildNumber = currentVersionKey.GetValue("CurrentBuildNumber");
                if (valueBuildNumber != null)
                {
                    currentBuildNumber = Convert.ToInt64(valueBuildNumber);
                }
                else
                {
                    Object valueBuild = currentVersionKey.GetValue("CurrentBuild");
                    if (valueBuild != null)
                    {
                        currentBuildNumber = Convert.ToInt64(valueBuild);
                    }
                }

                // build number is for example 22621
                if (currentMajorVersionNumber >= 10)
                {
                    // Repeated division leaves the leading two digits of a five-digit build, which
                    // are then compared with 21. Example: 19045 becomes 1904, 190, then 19, which
                    // is below 21, so the result is false.
                    while (currentBuildNumber > 100)
                    {
                        currentBuildNumber = currentBuildNumber / 10;
                    }
                    bNewOs = (currentBuildNumber >= 21);
                }

                currentVersionKey.Close();
                LocalMachineRegKey.Close();
            }
            catch (Exception)
            {
                return false;
            }

            // Reached only without an exception, so this trace line is absent when the registry
            // read fails.
            Trace.WriteLine(string.Format(@"BGXX PinToast #1 -- IsNewOSInReg bNewOs= {0}", bNewOs));
            return bNewOs;
        }
        /// <summary>
        /// Uses the registry answer first. Only when that says no does it parse OSVersionString
        /// from MachineInformation.xml, as an element or root attribute. Unlike IsNewOSInReg, this
        /// path does not check the major version, only the third dot-separated part.
        /// </summary>
        private static bool IsNewWindowsOS()
        {
            if (IsNewOSInReg())
            {
                return true;
            }

            // backup, if not found in Registry
            string osVersionString = "";
            try
            {
                string machineInfoFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\ImController\shared\MachineInformation.xml";
                if (File.Exists(machineInfoFilePath))
                {
                    string content = File.ReadAllText(machineInfoFilePath);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(content);

                    XmlNode osVersionStringNode = xmlDoc.SelectSingleNode("MachineInformation/OSVersionString");

                    if (osVersionStringNode == null)
                    {
                        XmlNode machineInformationNode = xmlDoc.SelectSingleNode("MachineInformation");
                        if (machineInformationNode != null)
                        {
                            osVersionString = machineInformationNode.Attributes["OSVersionString"].Value;
                        }
                    }
                    else
                    {
                        osVersionString = osVersionStringNode.InnerText;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Version number is 10.0.22621 for example
            char[] delimiters = { '.' };
            string[] versionParts = osVersionString.Split(delimiters);
            if (versionParts.Length >= 3)
            {
                // Applies the same two-digit reduction as IsNewOSInReg. Convert.ToInt64 sits
                // outside the try, so a non-numeric part throws to Main, whose catch ends the run.
                long buildNumber = Convert.ToInt64(versionParts[2]);

                while (buildNumber > 100)
                {
                    buildNumber = buildNumber / 10;
                }
                return (buildNumber >= 21);
            }
            return false;
        }

        /// <summary>
        /// Returns the FileVersion of strPackageName.dll from the plugin's x64 folder, or from its
        /// x86 folder when the x64 file is absent, under the common application data folder. With
        /// neither file present, or on an exception before FileVersion is read, it returns the
        /// default 1.0.0.0.
        /// </summary>
        private static string GetDllFileVersion(string strPackageName)
        {
            string strVersion = "1.0.0.0";

            try
            {
                string programDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // A null folder path falls back to the usual ProgramData location.
                string basePath = (null == programDataFolderPath) ? @"C:\ProgramData" : programDataFolderPath;
                basePath = basePath + @"\Lenovo\ImController\Plugins\"
                    + strPackageName + @"\";

                // try x64
                string dllPath = basePath + "x64" + @"\" + strPackageName + ".dll";

                // if x64 failed, try x86
                if (!File.Exists(dllPath))
                {
                    dllPath = basePath + "x86" + @"\" + strPackageName + ".dll";
                }
                if (!File.Exists(dllPath))
                {
                    return strVersion;
                }

                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(dllPath);
                // FileVersion may be null. Split then throws and the catch keeps the null. The
                // Version constructor in IsValidPluginVersionForNewOS then throws, and that method
                // reports the plugin as invalid.
                strVersion = fileVersionInfo.FileVersion;

                // expand a two-part version
                String[] versionParts = strVersion.Split('.');
                // A two-part version such as "2.5" becomes "2.5.0.0", so the Version parse in
                // the caller compares it as a four-part version.
                if (versionParts.Length == 2)
                {
                    strVersion = versionParts[0] + "." + versionParts[1] + ".0.0";
                }
            }
            catch (Exception)
            {
            }

            return strVersion;
        }

        private static bool IsValidPluginVersionForNewOS()
        {
            if (!_IsNewWindowsOS)
            {
                return true;
            }

            bool bValid = false;

            try
            {
                Version versionMinimum = new Version("1.1.1.163");

                Version versionOfDll = new Version(GetDllFileVersion(@"LenovoBatteryGaugePackage"));

                if (versionOfDll >= versionMinimum)
                {
                    bValid = true;
                }
            }
            catch (Exception)
            {
            }

            return bValid;
        }

        /// <summary>
        /// Builds the image path in the plugin's data folder without checking that the file exists.
        /// The new-OS image takes precedence; otherwise the enclosure type picks the
        /// all-in-one/desktop image or the notebook image. IsAioDesktopDevice reads the XML file
        /// only when not on the new OS.
        /// </summary>
        private static string GetOfflineImagePathByEnclosureType()
        {
            String offlineImagePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\ImController\Plugins\LenovoBatteryGaugePackage\data\";
            String specificImageFileName = "";

            if (_IsNewWindowsOS)
            {
                specificImageFileName = offlineImagePath + @"NewOsToast.png";
            }
            else if (IsAioDesktopDevice())
            {
                specificImageFileName = offlineImagePath + @"AioDesktopToast.png";
            }
            else
            {
                // Notebook or others
                specificImageFileName = offlineImagePath + @"NotebookToast.png";
            }

            return specificImageFileName;
        }

        /// <summary>
        /// Chooses a message id and an image source, posts a queue-message request to the broker
        /// and blocks until it completes. Returns true when the request finishes without throwing;
        /// the broker's response is not examined.
        /// </summary>
        private static bool ShowToastMessage()
        {
            try
            {
                String strMsgId = _OnlineToastMessageId;
                if (_IsNewWindowsOS)
                {
                    strMsgId = _NewOsToastMessageId;
                }

                String offlineImageFileName = GetOfflineImagePathByEnclosureType();

                if (File.Exists(offlineImageFileName))
                {
                    strMsgId = _OfflineToastMessageId;
                    if (_IsNewWindowsOS)
                    {
                        strMsgId = _NewOsToastMessageId;
                    }

                    offlineImageFileName = @"file:///" + offlineImageFileName;
                }

                Trace.WriteLine(@"BGXX PinToast ShowToastMessage MsgId=" + strMsgId + @", path=" + offlineImageFileName);

                var substitutions = new List<Substitution>();
                substitutions.Add(new Substitution
                {
                    Key = "%_IMAGE_SOURCE_LOCATION_%",
                    Value = offlineImageFileName
                });

                // The async request runs on a pool thread, and Wait blocks Main until it ends; a
                // failure surfaces as an AggregateException caught below. The 300-second token
                // bounds the request only as far as MakeRequestAsync observes it.
                Task.Run(async () =>
                {
                    var brokerAgent = new BrokerRequestAgent();
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(300)))
                    {
                        var commandData = new MessageQueueRequest
                        {
                            Id = strMsgId,
                            AssociatedApp = _AssociatedAppId,
                            RequestingComponent = _RequestingComponentName,
                            Resources = substitutions.ToArray()
                        };
                        // The message is serialized into the contract request's payload, with
                        // contract and command names taken from ContractConstants.Get.
                        var cmdContractRequest = new ContractRequest(ContractConstants.Get.ContractName, ContractConstants.Get.CommandNameQueueMessageAction, Serializer.Serialize(commandData));
                        await brokerAgent.MakeRequestAsync(cmdContractRequest, null, cts.Token);
                    }

                }).Wait();
            }
            catch (Exception exception)
            {
                Trace.WriteLine(@"BGXX PinToast ShowToastMessage Error!! Exception Msg: " + exception.Message);
                return false;
            }
            return true;
        }
    }
}
