/*
 * AdminCheck is an empty static method; calling it checks nothing and returns at once.
 */
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using System.Management.Automation;

namespace Intel.PowerShell.Network
{
    class NetCoreUnsupportedCalls
    {
        public static void AdminCheck()
        {
        }
    }
}
