/*
 * Holds static helpers for the network cmdlets: they filter and sort CIM instances, read the
 * WarningMessages array that CIM method calls return, gate commands on registry values and the OS
 * type, and map profile filters to profile ids. The warning helpers all read the same
 * WarningMessages out-parameter of a CimMethodResult, and each picks messages by a different
 * property. IntelNetWMILockObject carries a lock session. BeginLock calls beginApply on the
 * IANet_NetService instance and keeps the returned handle. The option builders stamp that handle
 * as ClientSetId on later calls, and RemoveLock hands it to Apply. BeginLock must therefore run
 * first, or the builders send the field's default value.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management.Automation;
using System.Management;

namespace Intel.PowerShell.Network
{
    public class CommonCode
    {
        /// <summary>
        /// Returns a new array, possibly empty, holding the matches in source order. String.Compare
        /// is called with ignoreCase true, so a property value of "ENABLED" matches the argument
        /// "enabled".
        /// </summary>
        public static CimInstance[] GetObjectsByPropertyNameAndValue(CimInstance[] Source, string Name, string Value)
        {
            List<CimInstance> retList = new List<CimInstance>();
            foreach (var item in Source)
            {
                if (String.Compare(item.CimInstanceProperties[Name].Value.ToString(), Value, true) == 0)
                {
                    retList.Add(item);
                }
            }
            return retList.ToArray();
        }

        public static CimInstance[] Sort(CimInstance[] Source, string Property)
        {
            // SortedList orders the instances by the property's string value. Two instances with
            // the same value make Add throw ArgumentException, so the property must be unique
            // across Source.
            SortedList<string, CimInstance> sortedIansetList = new SortedList<string, CimInstance>();
            foreach (var item in Source)
            {
                // The sort uses the string form, not the number: values "eth2" and "eth10" come
                // out as "eth10" then "eth2".
                string name = item.CimInstanceProperties[Property].Value.ToString();
                sortedIansetList.Add(name, item);
            }
            CimInstance[] sortedIanetObject = new CimInstance[sortedIansetList.Keys.Count];
            // SortedList keeps Values in key order, so this copy is the sorted result.
            sortedIansetList.Values.CopyTo(sortedIanetObject, 0);
            return sortedIanetObject;
        }

        /// <summary>
        /// Returns the first element, or default(T) when the sequence is empty. For CimInstance
        /// that default is null, so an empty query result gives null instead of an exception, and
        /// IsLowPower tests for that.
        /// </summary>
        public static T First<T>(IEnumerable<T> items)
        {            
            foreach (var item in items)
            {
                return item;
            }
            return default(T);
        }

        public static bool ValidateClass(CimInstance obj, string ClassName)
        {
            // Compares only the instance's own class name, ignoring case. ValidateSuperClass
            // checks the immediate parent class name the same way.
            if (obj.CimSystemProperties.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase)) return true;
            else return false;
        }

        public static bool ValidateSuperClass(CimInstance obj, string SuperClassName)
        {
            if (obj.CimClass.CimSuperClassName.Equals(SuperClassName, StringComparison.OrdinalIgnoreCase)) return true;
            else return false;
        }

        public static bool ListIsNullOrEmpty<T>(IEnumerable<T> List)
        {
            bool bEmpty = false;
            if (List == null)
            {
                bEmpty = true;
            }
            else
            {
                // Emptiness is tested by asking a fresh enumerator for one element, so a lazy
                // sequence is started but not walked through. A null list also counts as empty.
                if (!List.GetEnumerator().MoveNext())
                    bEmpty = true;
            }
            return bEmpty;
        }

        public static CimInstance GetStopMessage(CimMethodResult MethodResult)
        {
            CimInstance warnMessage = null;
            // When the method returned no WarningMessages the result stays null.
            object WarningMessages = MethodResult.OutParameters["WarningMessages"].Value;
            if (WarningMessages != null)
            {
                // Scans the warnings in order and keeps the first whose MessageAction string
                // equals the string form of the stop constant.
                foreach (CimInstance iWarnMessage in (CimInstance[])WarningMessages)
                {
                    if (iWarnMessage.CimInstanceProperties["MessageAction"].Value.ToString().Equals(Constants.DMIX_MESSAGE_STOP.ToString()))
                    {
                        warnMessage = iWarnMessage;
                        break;
                    }
                }
            }
            return warnMessage;
        }

        public static string GetRebootMessage(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            // Joins the texts of the warnings whose ErrorCode is one of the three listed codes and
            // skips all others. If nothing matches, the result is "".
            string message = "";
            object WarningMessages = MethodResult.OutParameters["WarningMessages"].Value;
            if (WarningMessages != null)
            {
                foreach (CimInstance iWarnMessage in (CimInstance[])WarningMessages)
                {
                    string code = iWarnMessage.CimInstanceProperties["ErrorCode"].Value.ToString();
                    if (!(code.Equals(Constants.DMIX_MESSAGE_REBOOT_GENERIC.ToString())
                        || (code.Equals(Constants.DMIX_MESSAGE_REBOOT_SRIOV.ToString()))
                        || (code.Equals(Constants.DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING.ToString()))))
                        continue;
                    object val = iWarnMessage.CimInstanceProperties["MessageText"].Value;
                    if (val != null)
                    {
                        string messprop = val.ToString();
                        // Each text is cut at its first blank line. For the NUMA-node code the cut
                        // falls at the first "Do" instead, wherever it occurs. Example: "Restart
                        // needed.\n\nMore text" becomes "Restart needed.". Text with no cut point
                        // is kept whole.
                        int idx = messprop.IndexOf("\n\n");
                        if (code.Equals(Constants.DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING.ToString()))
                        {
                            idx = messprop.IndexOf("Do");
                        }
                        if (idx != -1)
                            messprop = messprop.Remove(idx, messprop.Length - idx);
                        // A newline goes only between entries, so the first kept text has none in
                        // front of it.
                        if (!String.IsNullOrEmpty(message))
                        {
                            message = message + "\n";
                        }
                        message = message + messprop;
                    }
                }
            }
            return message;
        }

        public static bool IsSettingUnchanged(CimMethodResult MethodResult)
        {
            bool bFound = false;
            object WarningMessages = MethodResult.OutParameters["WarningMessages"].Value;
            if (WarningMessages != null)
            {
                // The loop does not stop at a match. The result is true if any warning carries the
                // setting-unchanged code.
                foreach (CimInstance iWarnMessage in (CimInstance[])WarningMessages)
                {
                    string code = iWarnMessage.CimInstanceProperties["ErrorCode"].Value.ToString();
                    if (code.Equals(Constants.DMIX_MESSAGE_SETTING_UNCHANGED.ToString()))
                        bFound = true;
                }
            }
            return bFound;
        }

        public static void GetInformativeMessages(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            object WarningMessages = MethodResult.OutParameters["WarningMessages"].Value;
            if (WarningMessages != null)
            {
                // Every warning's MessageText is written through the cmdlet's WriteWarning in
                // array order, with no filtering by code.
                foreach (CimInstance iWarnMessage in (CimInstance[])WarningMessages)
                {
                    object val = iWarnMessage.CimInstanceProperties["MessageText"].Value;
                    cmdlet.WriteWarning(val.ToString());
                }
            }
        }

        public static void AdminCheck()
        {
            // The admin check runs only when SupportsDotNetV4 finds its registry value. Otherwise
            // this returns without checking.
            if (SupportsDotNetV4())
            {
                NetCoreUnsupportedCalls.AdminCheck();
            }
        }

        public static Boolean SupportsDotNetV4()
        {
            Boolean isNetV4 = false;
            try
            {
                // Registry.GetValue returns null when the value is absent. Any exception while
                // reading also leaves the result false.
                if (Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", null) != null)
                {
                    isNetV4 = true;
                }
            }
            catch
            {
                //Failed to find the key
            }

            return isNetV4;
        }

        public static void ANSInstallCheck()
        {
            Boolean bFound = false;
            try
            {
                // The check passes only when the value's string form is exactly "1". A missing
                // value, another value, or any exception ends with bFound false, so every case
                // other than "1" throws Exception with the ANSRequired message.
                object result = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_ANS", 0);
                bFound = result != null;
                if (!result.ToString().Equals("1"))
                {

                    bFound = false;
                }
            }
            catch
            {
                //Failed to find the key
            }
            if (!bFound)
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

        }


        public static void DCBInstallCheck()
        {
            Boolean bFound = false;
            try
            {
                // Same gate as the ANS check, read from InstalledDMIX_DCB, and it fails with the
                // DCBRequired message.
                Object result = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_DCB", 0);
                bFound = result != null;

                if (!result.ToString().Equals("1"))
                {					
					bFound = false;
                }
            }
            catch
            {
                //Failed to find the key
            }
            if (!bFound)
            {
                throw new Exception(OutputMessages.DCBRequired);
            }

        }
        public static void FCoEInstallCheck()
        {
            Boolean bFound = false;
            try
            {                
                // Same gate again, read from InstalledDMIX_FCOE, and it fails with the
                // FCoERequired message.
                object result = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_FCOE", 0);
                bFound = result != null;

                if (!result.ToString().Equals("1"))
                {                    
					bFound = false;
                }

            }
            catch
            {
                //Failed to find the key
            }
            if (!bFound)
            {
                throw new Exception(OutputMessages.FCoERequired);
            }

        }

        //MutallyExclusive filter for conditions when
        // only one condition    
        //should be set
        //item filter is not null                
        //else error            
        public static Boolean MutuallyExclusive(Boolean bReqValue, params object[] items)
        {
            // Counts the non-null arguments. The result is false as soon as a second one appears,
            // and false when none appears while bReqValue is true. Examples: (true, null, x) is
            // true, (true, x, y) is false, (false, null, null) is true.
            Boolean bOperationIsValid = true;
            Boolean bItemSpecified = false;

            foreach (object item in items)
            {
                if (item != null)
                {
                    if (bItemSpecified)
                    {
                        bOperationIsValid = false;
                        break;
                    }
                    bItemSpecified = true;
                }
            }

            // The non-short-circuit & evaluates both booleans and gives the same result as &&
            // here.
            if (!bItemSpecified & bReqValue)
            {
                bOperationIsValid = false;
            }

            return bOperationIsValid;
        }

        /// <summary>
        /// Searches the subkeys depth-first for one whose name equals the iSCSI parameters
        /// constant, ignoring case, and returns the first match still open. The caller must dispose
        /// the returned key. Visited subkeys that do not match are disposed after their subtree is
        /// searched. The result is null when nothing matches.
        /// </summary>
        public static RegistryKey GetIscsiInitiatorKey(RegistryKey parentKey, bool bWritable)
        {
            RegistryKey retKey = null;
            if (parentKey.SubKeyCount > 0)
            {
                foreach (string key in parentKey.GetSubKeyNames())
                {                    
                    // bWritable decides the access for every subkey opened on the way, including
                    // the one returned.
                    RegistryKey subKey = parentKey.OpenSubKey(key, bWritable);
                    // The match is returned without searching below it.
                    if (key.Equals(Constants.NCS2_MICROSOFT_ISCSI_PARAMETERS, StringComparison.OrdinalIgnoreCase))
                        return subKey;
                    retKey = GetIscsiInitiatorKey(subKey, bWritable);
                    subKey.Dispose();
                    if (retKey != null)
                    {
                        return retKey;
                    }
                }
            }
            return retKey;
        }

        /// <summary>
        /// Walks the tree like GetIscsiInitiatorKey, but matches on a subkey's driver description
        /// value equalling the constant value, ignoring case. Keys are opened read-only, and a
        /// subkey lacking the value is searched further.
        /// </summary>
        public static RegistryKey CheckISCSIInitiator(RegistryKey parentKey)
        {
            RegistryKey retKey = null;
            if (parentKey.SubKeyCount > 0)
            {
                foreach (string key in parentKey.GetSubKeyNames())
                {
                    RegistryKey subKey = parentKey.OpenSubKey(key);
                    object result = subKey.GetValue(Constants.NCS2_MICROSOFT_ISCSI_DRIVER_DESC);
                    if (result != null)
                    {
                        if (result.ToString().Equals(Constants.NCS2_MICROSOFT_ISCSI_DRIVER_DESC_VALUE, StringComparison.OrdinalIgnoreCase))
                        {
                            return subKey;
                        }
                    }
                    retKey = CheckISCSIInitiator(subKey);
                    subKey.Dispose();
                    if (retKey != null)
                    {
                        return retKey;
                    }
                }
            }
            return retKey;
        }

        public static Boolean isTheiSCSIOS()
        {
            Boolean bEnableIscsi = false;
            // True only when the processor architecture is not "IA64" and the OS is a server or
            // domain controller. Because && short-circuits, the IsServerOS query runs only on
            // non-IA64 machines.
            if (!(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Equals("IA64"))
                && IsServerOS(Environment.GetEnvironmentVariable("COMPUTERNAME")))
            {
                bEnableIscsi = true;
            }
            return bEnableIscsi;
        }

        public static bool IsLowPower(string ParentID, IntelNetWMIQuery IntelNetQueryObject)
        {
            try
            {
                // Selects the IANet_AdapterSetting whose ParentId equals ParentID and whose
                // Caption is "LowPowerState". The single "AND" joins the two conditions.
                IntelNetWMIQuery.WhereObject TempWhereObject = new IntelNetWMIQuery.WhereObject();
                TempWhereObject.WhereProp = new string[] { "ParentId", "Caption" };
                TempWhereObject.WhereValue = new string[] { ParentID, "LowPowerState" };
                TempWhereObject.WhereOp = new string[] { "=", "=" };
                TempWhereObject.WhereComboOp = new string[] { "AND" };
                CimInstance ciLpState = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(TempWhereObject)));
                // Low power means CurrentValue reads "1". A missing setting, any other value, or
                // any exception from the query all return false.
                if ((ciLpState != null) && ciLpState.CimInstanceProperties["CurrentValue"].Value.ToString() == "1")
                    return true;
            }
            catch { }
            return false;
        }

        static Boolean IsServerOS(string computerName)
        {
            bool bServer = false;

            IntelNetWMIQuery IntelNetQueryObject = new IntelNetWMIQuery("root\\CIMV2");

            // Reads ProductType from the first Win32_OperatingSystem instance in root\CIMV2. The
            // unboxing cast requires the value to be a UInt32.
            switch ((UInt32)(CommonCode.First(IntelNetQueryObject.WQLSelectQuery("Win32_OperatingSystem")).CimInstanceProperties["ProductType"].Value))
            {
                case 1://Desktop
                    bServer = false;
                    break;
                case 2://Domain Controller
                    bServer = true;
                    break;
                case 3://Server
                    bServer = true;
                    break;
                default:
                    bServer = false;
                    break;
            }
            return bServer;
        }

        public static int GetProfileId(int iProfileFilter)
        {
            // Maps each perfProfileFilter value to the matching ePERFORMANCE_PROFILE by comparing
            // their integer forms. An unmatched filter returns 0.
            int iProfile = 0;
            if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StandardServer))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STD_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.WebServer))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_WEB_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageServer))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.VirtualizationServer))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_HYPERV);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.LowLatency))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_LOWLATENCY);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageVirtualizationServer))
                iProfile = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE_VIRTUALIZATION);
            return iProfile;
        }

        public static bool IsCapabilityPresent(CimInstance ciAdapter, int iCapability)
        {
            // Reads Capabilities as a ushort array and tests membership. The cast to UInt16 keeps
            // only the low 16 bits, so 65537 is tested as 1.
            return ((ushort[])ciAdapter.CimInstanceProperties["Capabilities"].Value).ToList().Contains((UInt16)iCapability);
        }
    }

    /// <summary>
    /// Holds a beginApply handle together with the service instance that issued it. BeginLock, the
    /// option builders and RemoveLock share both fields.
    /// </summary>
    public class IntelNetWMILockObject
    {
        /// <summary>
        /// Set by BeginLock and read by RemoveLock and each option builder.
        /// </summary>
        uint ClientSetHandle;
        CimInstance IntelNetService;

        public IntelNetWMILockObject()
        {
        }

        public void BeginLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            // The lock is taken on the first IANet_NetService instance returned, and RemoveLock
            // calls Apply on that same instance.
            IntelNetService = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService"));
            CimMethodResult MethodResult = IntelNetQueryObject.Session.InvokeMethod(IntelNetService, "beginApply", null);
            // The handle arrives as the ClientSetHandle out-parameter, and its trimmed string is
            // parsed as a uint. A non-numeric value makes Convert throw FormatException.
            ClientSetHandle = Convert.ToUInt32(MethodResult.OutParameters["ClientSetHandle"].Value.ToString().Trim());
        }

        public void RemoveLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            CimMethodParametersCollection TempMethodParameters = new CimMethodParametersCollection();
            TempMethodParameters.Add(CimMethodParameter.Create("ClientSetHandle", ClientSetHandle, CimFlags.In));
            // BeginLock calls the session directly, but Apply goes through the query object's
            // InvokeMethod. The stored handle is not cleared afterwards.
            IntelNetQueryObject.InvokeMethod(IntelNetService, "Apply", TempMethodParameters);
        }

        public Microsoft.Management.Infrastructure.Options.CimOperationOptions GetPutOptions()
        {
            Microsoft.Management.Infrastructure.Options.CimOperationOptions putOptions =
                new Microsoft.Management.Infrastructure.Options.CimOperationOptions();
            // The false argument is mustComply, so the provider may ignore the option instead of
            // failing the call.
            putOptions.SetCustomOption("ClientSetId", ClientSetHandle, false);
            return putOptions;
        }

        public Microsoft.Management.Infrastructure.Options.CimOperationOptions GetDeleteOptions()
        {
            Microsoft.Management.Infrastructure.Options.CimOperationOptions DeleteOptions =
                new Microsoft.Management.Infrastructure.Options.CimOperationOptions();
            DeleteOptions.SetCustomOption("ClientSetId", ClientSetHandle, false);
            return DeleteOptions;
        }

        public Microsoft.Management.Infrastructure.Options.CimOperationOptions GetInvokeMethodOptions(int context = -1)
        {
            Microsoft.Management.Infrastructure.Options.CimOperationOptions InvokeMethodOptions =
                new Microsoft.Management.Infrastructure.Options.CimOperationOptions();
            InvokeMethodOptions.SetCustomOption("ClientSetId", ClientSetHandle, false);
            // With the default context of -1 only ClientSetId is set. Any other context adds both
            // extension flags and passes context as IANet_PartialData.
            if (context != -1)
            {
                InvokeMethodOptions.SetCustomOption("GET_EXT_CLIENT_REQUEST", true, false);
                InvokeMethodOptions.SetCustomOption("GET_EXTENSIONS", true, false);
                InvokeMethodOptions.SetCustomOption("IANet_PartialData", context, false);
            }
            return InvokeMethodOptions;
        }

        public Microsoft.Management.Infrastructure.Options.CimOperationOptions GetEnumerationOptions(bool bLocked, int context = -1)
        {
            Microsoft.Management.Infrastructure.Options.CimOperationOptions EnumerationOptions =
                new Microsoft.Management.Infrastructure.Options.CimOperationOptions();
            // Adds ClientSetId only when bLocked, so enumeration can run outside a lock. Unlike
            // the invoke options, GET_EXTENSIONS and IANet_PartialData are always set, even when
            // context is -1.
            if (bLocked)
                EnumerationOptions.SetCustomOption("ClientSetId", ClientSetHandle, false);
            EnumerationOptions.SetCustomOption("GET_EXTENSIONS", true, false);
            EnumerationOptions.SetCustomOption("IANet_PartialData", context, false);
            return EnumerationOptions;
        }

        public Microsoft.Management.Infrastructure.Options.CimOperationOptions GetObjectGetOptions()
        {
            Microsoft.Management.Infrastructure.Options.CimOperationOptions GetOptions =
                new Microsoft.Management.Infrastructure.Options.CimOperationOptions();

            // Get options always carry the handle, so they assume BeginLock has run.
            GetOptions.SetCustomOption("ClientSetId", ClientSetHandle, false);

            return GetOptions;
        }
    }

}
