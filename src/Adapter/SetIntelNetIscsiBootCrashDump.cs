using System;
using System.Management.Automation;
using Microsoft.Win32;


namespace Intel.PowerShell.Network.Adapter
{
    //Summary: Powershell command should possess the noun: IntelNetIscsiBootCrashDump
    //Description: Sets or removes the iSCSDump.sys miniport entry necessary to use iSCSI Crash Dump feature in Windows
    [Cmdlet(VerbsCommon.Set, "IntelNetIscsiBootCrashDump", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetIscsiBootCrashDump : PSCmdlet
    {
        //Summary: Input Parameters for Cmdlet
        bool bInput_Enable;
        /// <summary>
        /// Neither switch is mandatory and no parameter set keeps them apart, so
        /// CheckForConflictingParameters has to enforce that exactly one of them is given.
        /// </summary>
        bool bInput_Disable;

        //Summary: Function sets/resets the ability to send iSCSI kernel miniport driver information to the iSCSI boot firmware before a Stop 0x7B bug check occurs.
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Enable
        {
            get { return bInput_Enable; }
            set { bInput_Enable = value; }
        }

        //Summary: Function sets/resets the ability to send iSCSI kernel miniport driver information to the iSCSI boot firmware before a Stop 0x7B bug check occurs.
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Disable
        {
            get { return bInput_Disable; }
            set { bInput_Disable = value; }
        }

        // Override the BeginProcessing method to run the Administrator pre-check
        protected override void BeginProcessing()
        {
            // check admin
            CommonCode.AdminCheck();
        }

        // Override the ProcessRecord method to process the cmdlet's functionality and write the resulting object to the pipeline.
        protected override void ProcessRecord()
        {
            // check if enable and disable are both present
            CheckForConflictingParameters();

            // quick check to see if the iSCSI OS is installed
            if (CommonCode.isTheiSCSIOS() == false)
            {
                // This is raised before any registry key is opened, so there is nothing to dispose
                // on this path.
                throw new System.Exception(OutputMessages.FailedGetISCSICrashDump);
            }

            // OpenSubKey yields null when the class path is absent, and the finally block disposes
            // only the keys that are non-null.
            RegistryKey HKLM_SCSIEnumurationKey = Registry.LocalMachine.OpenSubKey(Constants.NCS2_MICROSOFT_SCISI_CONTROLLERS, true);
            RegistryKey HKLM_iSCSIInitiatorKey = null;
            RegistryKey HKLM_MicrosoftISCSIKey = null;

            // Any failure inside, including the bare exception for a missing initiator key, is
            // replaced by FailedSetISCSICrashDump, so the original message and exception type are
            // not passed on.
            try
            {
                HKLM_iSCSIInitiatorKey = CommonCode.GetIscsiInitiatorKey(HKLM_SCSIEnumurationKey, true);

                if (HKLM_iSCSIInitiatorKey != null)
                {
                    // time to get to work setting the key
                    if (bInput_Enable == true)
                    {
                        // make sure that the miniport driver actually exists
                        HKLM_MicrosoftISCSIKey = CommonCode.CheckISCSIInitiator(HKLM_SCSIEnumurationKey);

                        // set the miniport name
                        HKLM_iSCSIInitiatorKey.SetValue(Constants.NCS2_MICROSOFT_ISCSI_CRASH_DUMP, Constants.NCS2_ISCSI_CRASH_DUMP_DRIVER);
                    }
                    else if (bInput_Disable == true)
                    {
                        // only remove if present
                        if (HKLM_iSCSIInitiatorKey.GetValue(Constants.NCS2_MICROSOFT_ISCSI_CRASH_DUMP) != null)
                        {
                            // DeleteValue throws when the value is absent, so this check lets
                            // Disable succeed, and report success, when crash dump is already off.
                            HKLM_iSCSIInitiatorKey.DeleteValue(Constants.NCS2_MICROSOFT_ISCSI_CRASH_DUMP);
                        }
                    }

                    WriteObject(OutputMessages.SuccessSetISCSICrashDump, true);
                }
                else
                {
                    throw new System.Exception();
                }
            }
            catch
            {
                throw new System.Exception(OutputMessages.FailedSetISCSICrashDump);
            }
            finally
            {
                if (HKLM_SCSIEnumurationKey != null)
                {
                    HKLM_SCSIEnumurationKey.Dispose();
                }

                if (HKLM_iSCSIInitiatorKey != null)
                {
                    HKLM_iSCSIInitiatorKey.Dispose();
                }

                if (HKLM_MicrosoftISCSIKey != null)
                {
                    HKLM_MicrosoftISCSIKey.Dispose();
                }
            }
        } // End of ProcessRecord()

        // Summary: Function will check if more than one action is being asked of it and is a comprehensive list
        protected void CheckForConflictingParameters()
        {
            // fail if enable and disable present
            if ((bInput_Enable == true) && (bInput_Disable == true))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }

            // fail if nothing present
            if ((bInput_Enable == false) && (bInput_Disable == false))
            {
                // With neither switch, ProcessRecord would change nothing yet still write the
                // success message, so this case is rejected as well.
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        } // End of CheckForConflictingParameters()

    } // End of Class
}
