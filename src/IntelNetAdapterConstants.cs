using System.Management.Automation;
using Microsoft.PowerShell.Commands;
using System.Management;
using Microsoft.Win32;


namespace Intel.PowerShell.Network
{
    /// <summary>
    /// Every member is a compile-time const, so each use site takes the literal when it is built,
    /// and a changed value only reaches code that is rebuilt.
    /// </summary>
    internal static class Constants
    {
        public const int DMIX_MESSAGE_STOP = 1;
        // Description: Notifies the client that it must restart the operating system to apply changes made to this feature.
        // This was added to match the ANS provider and add better feedback to the user when cloud features are changed
        public const int DMIX_MESSAGE_REBOOT_GENERIC = 872415240;
        // Description: Notifies the client that it must restart the operating system to apply changes made to SR-IOV.
        public const int DMIX_MESSAGE_REBOOT_SRIOV = 872415455;
        // Description: Notifies that the setting associated with this diagnostic did not need to be changed.
        public const int DMIX_MESSAGE_SETTING_UNCHANGED = 872415409;
        // Description: Notifies the client that it must restart the system to preferred NUMA node setting.
        public const int DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING = 872415454;
        public const int DMIX_DETAILID_NO_DEFAULT = 8;
		public const int STATUS_INFO_ENABLED = 3;
        public const int INTEL_ADAPTER = 47;
        public const int HIDDEN_SETTING = 3;
        public const int HW_MISSING = 4;
        // Applies the value while ignoring warnings. The success code can then be ignored since it is advisory in nature.
        public const uint SET_IGNORE_WARNINGS = 2;
        // Validates the value, but does not apply the setting to the adapter.
        public const uint VALIDATE_ONLY = 0;
        // >0 if Identify Adapter capability is supported by the adapter driver
        public const int SUPPORTS_IDENTIFY_ADAPTER = 41;
        // >0 if DCB capability is supported by the adapter driver
        public const int SUPPORTS_DCB = 65;
        // >0 if FCoE capability is supported by the adapter driver
        public const int SUPPORTS_FCOE = 66;
        // The NDIS.sys driver MAX value doesn't match NPAR Upper bound of 10Gbit. If present, give the user a warning and adjust the value.
        // http://msdn.microsoft.com/en-us/library/windows/hardware/ff564010(v=vs.85).aspx
        public const int SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES = 872415423;
        // The NDIS.sys driver MIN value doesn't match NPAR Lower bound of 1Gbit. If present, give the user a warning and adjust the value.
        // http://msdn.microsoft.com/en-us/library/windows/hardware/ff564011(v=vs.85).aspx
        public const int SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES = 872415442;
        // Max bandwidth value of some partition(s) adjusted.
        public const int SETTINGS_NPAR_MAX_BW_ADJUSTED = 872415427;

        //NCS2 Constants
        public const string NCS2_MICROSOFT_SCISI_CONTROLLERS = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}";
        public const string NCS2_MICROSOFT_ISCSI_PARAMETERS = "Parameters";
        /// <summary>
        /// This is the value name created under the iSCSI initiator key when crash dump is enabled.
        /// It is also the name looked up before deletion and then removed when crash dump is
        /// disabled.
        /// </summary>
        public const string NCS2_MICROSOFT_ISCSI_CRASH_DUMP = "DumpMiniPort";
        public const string NCS2_MICROSOFT_ISCSI_DRIVER_DESC = "MatchingDeviceId"; // some guarentee that it was by Microsoft or an OEM's integration of the microsoft stack.
        public const string NCS2_MICROSOFT_ISCSI_DRIVER_DESC_VALUE = @"root\iscsiprt"; // if not @ then need \\
        /// <summary>
        /// This is the data written to DumpMiniPort, a file name with no path. Disable removes the
        /// whole value rather than writing an empty string, so a present value always holds this
        /// name after the cmdlet runs.
        /// </summary>
        public const string NCS2_ISCSI_CRASH_DUMP_DRIVER = "iSCSDump.sys";

        public const string DCB_GROUP_ID = "8";
        public const string VIRTUALIZATION_GROUP_ID = "11";


        public const string MS_ISCSI_SERVICE_NAME = "MSiSCSI";

    }
}
