using System;
using System.Management.Automation;
using Microsoft.Win32;

namespace Intel.PowerShell.Network.Adapter
{
    /// <summary>
    /// This cmdlet reports whether the iSCSI crash dump driver is configured, by writing an enabled
    /// or a disabled message string.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetIscsiBootCrashDump", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetIscsiBootCrashDump : PSCmdlet
    {
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
        }

        protected override void ProcessRecord()
        {
            bool enabled = false;

            //Check if iscsi boot is enabled at all
            if (!CommonCode.isTheiSCSIOS())
            {
                throw new Exception(OutputMessages.FailedGetISCSICrashDump);
            }

            //Get a handle to the registry
            RegistryKey netKey = null;
            RegistryKey iscsiKey = null;

            // This value must be set to the following:
            // HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}
            // \DumpMiniPort = iSCSDump.sys
            
            try
            {
                netKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Constants.NCS2_MICROSOFT_SCISI_CONTROLLERS, false);
                iscsiKey = CommonCode.GetIscsiInitiatorKey(netKey, false);

                //The goal is to check if this "class" is the type of registry file where iscsi is installed
                if (iscsiKey != null)
                {
                    //if there is already a crash dump
                    Object regValue = iscsiKey.GetValue(Constants.NCS2_MICROSOFT_ISCSI_CRASH_DUMP);
                    // The value counts as enabled only when it matches the driver name exactly.
                    // The comparison is ordinal and case-sensitive.
                    if (regValue != null && regValue.ToString().Equals(Constants.NCS2_ISCSI_CRASH_DUMP_DRIVER))
                    {
                        enabled = true;
                    }
                }

                if (enabled)
                {
                    WriteObject(OutputMessages.SucessGetISCSICrashDump_Enable, true);
                }
                else
                {
                    WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable, true);
                }
            }
            catch
            {
                WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable, true);
            }
            finally
            {
                // The two keys are separate handles, so each is disposed on its own.
                if (netKey != null)
                {
                    netKey.Dispose();
                }

                if (iscsiKey != null)
                {
                    iscsiKey.Dispose();
                }
            }
        }
    } //end cmdlet

} //end namespace
