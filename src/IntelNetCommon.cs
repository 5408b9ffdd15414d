using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Resources;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.PowerShell;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network
{
    /// <summary>
    /// Profile numbers 8 through 97 are unused. 98 and 99 are special markers, not selectable
    /// profiles.
    /// </summary>
    internal enum ePERFORMANCE_PROFILE
    {
        //Exists on x64 machines only (Windows & Hyper-V)
        PROFILE_UNSUPPORTED = 0,
        PROFILE_CUSTOM = 1,
        PROFILE_STD_SERVER = 2,
        PROFILE_WEB_SERVER = 3,
        PROFILE_STORAGE = 4,
        PROFILE_HYPERV = 5,
        PROFILE_LOWLATENCY = 6,
        PROFILE_STORAGE_VIRTUALIZATION = 7,

        //HyperV PPs Removed
        PROFILE_HYPER_V_REMOVED = 98,
        //This profile exists on all teams and means that there are presets of different kinds on the adapters in the team, not necessarily all the same thing
        PROFILE_TEAM_CURRENT = 99,
    };

    /// <summary>
    /// Each value is a single bit equal to 1 &lt;&lt; (profile + 9). For example,
    /// PROFILE_STD_SERVER 2 gives 1 &lt;&lt; 11 = 2048, and PROFILE_STORAGE_VIRTUALIZATION 7 gives
    /// 1 &lt;&lt; 16 = 65536.
    /// </summary>
    internal enum perfProfileFilter
    {
        StandardServer = 2048,
        WebServer = 4096,
        StorageServer = 8192,
        VirtualizationServer = 16384,
        LowLatency = 32768,
        StorageVirtualizationServer = 65536,
    }

}
