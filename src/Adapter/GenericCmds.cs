/*
 * Two cmdlets read Intel adapter data from the root\intelncs2 CIM namespace. Each checks for admin
 * rights and creates its query object in BeginProcessing, so that object exists before
 * ProcessRecord uses it. Get-IntelNetAdapter writes the adapters that GetAdapterObjects returns
 * for the given names. Get-IntelNetAdapterSetting resolves adapters from names or piped adapter
 * objects, builds one WQL where clause per adapter, and writes the matching IANet_AdapterSetting
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Win32;
using Microsoft.Management.Infrastructure;
using System.Security.Principal;
using System.Collections.Concurrent;
using Intel.PowerShell.Network.DCB;

namespace Intel.PowerShell.Network.Adapter
{
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapter", DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None, SupportsShouldProcess = false)]
    public class GetIntelNetAdapter : PSCmdlet
    {
        #region Variables
        /// <summary>
        /// Created in BeginProcessing; every later query goes through it, so it must not be used
        /// before that method has run.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject;

        /// <summary>
        /// Replaced as a whole on each ProcessRecord call rather than appended to, so only the
        /// latest result set is written.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        #endregion

        #region Cmdlet Input
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name { get { return szInput_Name; } set { szInput_Name = value; } }

        private string[] szInput_Name;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariables();

            // The true argument enumerates the list, so each adapter reaches the pipeline as its
            // own object instead of one list object.
            WriteObject(AdapterList, true);
        }

        protected void SetCommonVariables()
        {
            // Name stays null when not given; null is also passed for adapter objects, since this
            // cmdlet has no Adapter parameter.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, null);
        }
    }

    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterSetting", DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None, SupportsShouldProcess = false)]
    public class GetIntelNetAdapterSetting : PSCmdlet
    {
        #region Variables
        private string szSettingName;

        private IntelNetWMIQuery IntelNetQueryObject;

        private List<CimInstance> AdapterList = new List<CimInstance>();
        #endregion

        #region Cmdlet Input
        /// <summary>
        /// Piped adapters bind here by value or by property name, and each piped object brings its
        /// own ProcessRecord call.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter { get { return Input_Piped_Adapters; } set { Input_Piped_Adapters = value; } }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name { get { return szInput_Name; } set { szInput_Name = value; } }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayName { get { return szInput_DisplayName; } set { szInput_DisplayName = value; } }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string RegistryKeyword { get { return szInput_RegistryKeyword; } set { szInput_RegistryKeyword = value; } }

        private CimInstance[] Input_Piped_Adapters;
        private string[] szInput_Name;
        private string szInput_DisplayName;
        private string szInput_RegistryKeyword;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance adapter in AdapterList)
            {
                string whereFilter = null;
                // RegistryKeyword is tested first, so if both names were somehow set it would
                // decide the filter and DisplayName would be ignored.
                if (szInput_RegistryKeyword != null)
                {
                    // The first three arrays match by position as field, value and operator, and
                    // the last holds the joins, one fewer than the fields; this clause keeps
                    // settings whose ParentId is this adapter's DeviceID, whose keyword matches,
                    // and whose ExposeLevel is not the hidden level.
                    whereFilter = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", 
                    "RegistryKeyword", "ExposeLevel" },
                    new string [] {adapter.CimInstanceProperties["DeviceID"].Value.ToString(),
                    szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString()}, 
                    new string[]{"=","=","!="},
                    new string []{"AND","AND"});
                }
                else if (szInput_DisplayName != null)
                {
                    whereFilter = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", 
                    "DisplayName", "ExposeLevel" },
                    new string [] {adapter.CimInstanceProperties["DeviceID"].Value.ToString(),
                    szInput_DisplayName,Constants.HIDDEN_SETTING.ToString()}, 
                    new string[]{ "=",  "=", "!="},
                    new string []{"AND","AND"});
                }
              else
               {
                    // With no setting name, all settings of the adapter except hidden ones are
                    // selected; two fields need only one AND.
                    whereFilter = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" },
                    new string [] {adapter.CimInstanceProperties["DeviceID"].Value.ToString(),
                    Constants.HIDDEN_SETTING.ToString()}, 
                    new string[]{"=","!="},
                    new string[] { "AND"});
                }

                CimInstance[] settingObjects = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", whereFilter, -1);

                // One query runs per adapter, and its settings are written at once rather than
                // collected across adapters.
                WriteObject(settingObjects, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            // A failed check throws instead of writing an error, so a bad parameter combination
            // stops the whole cmdlet rather than skipping one input.
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // The conflict check runs before any query, so a rejected combination issues no query
            // at all.
            CheckForConflictingParameters();

            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);

            // Holds whichever setting name was given, RegistryKeyword taking precedence over
            // DisplayName.
            if (szInput_RegistryKeyword != null)
            {
                szSettingName = szInput_RegistryKeyword;
            }
            else
            {
                szSettingName = szInput_DisplayName;                
            }
        }
    }
}
