/*
 * Implements the Get-IntelNetFcoeSetting cmdlet, which writes adapter FCoE settings read through
 * the root\intelncs2 WMI namespace. BeginProcessing checks for administrator rights and an FCoE
 * install, then creates the query object that the other steps use. On each ProcessRecord call the
 * cmdlet checks the parameter combination and resolves the adapter list. For each FCoE-capable
 * adapter it then queries IANet_FCoESetting with a WQL filter on the adapter's DeviceID,
 * optionally narrowed by registry keyword or display name, and leaves out hidden settings. The
 * settings it finds are written straight to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB {
    /// <summary>
    /// Used to query adapter FCoE configuration.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetFcoeSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeSetting : PSCmdlet {
        /// <summary>
        /// Replaced on every ProcessRecord call by SetCommonVariablesAndCheckForConflicts, so each
        /// piped record is matched against its own adapter set rather than an accumulated one.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();

        private string szSettingName;

        /// <summary>
        /// Created in BeginProcessing and dereferenced by ProcessRecord and
        /// SetCommonVariablesAndCheckForConflicts, so those steps depend on BeginProcessing having
        /// run first.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private CimInstance[] Input_Adapter = null;
        private string[] szInput_Name = null;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;


        #region "Setting Parameters"

        /// <summary>
        /// <para type="description">Adapter object to gather info on.  Negates the Name parameter</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter {
            get { return Input_Adapter; }
            set { Input_Adapter = value; }
        }

        /// <summary>
        /// <para type="description">Name of adapter to gather info on.  Negates the Adapter Parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        /// <summary>
        /// <para type="description">DisplayName of the setting we are querying.  Negates the RegistryKeyword Parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string DisplayName {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }

        /// <summary>
        /// <para type="description">Registry keyword of the setting we are querying.  Negates the DisplayName Parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string RegistryKeyword {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }
        #endregion

        #region Power Shell cmdlet virtual functions

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.FCoEInstallCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // Processes the arguments and writes the matching settings.
        protected override void ProcessRecord() {
            // Conflicts are checked and adapters resolved before the loop, so a bad parameter set
            // throws before any query is sent.
            SetCommonVariablesAndCheckForConflicts();

            // Go through the list and dump the configs.
            foreach (CimInstance moAdapter in AdapterList) {
                if (!CommonCode.IsCapabilityPresent(moAdapter, Constants.SUPPORTS_FCOE)) {
                    // An adapter without FCoE is reported only when adapters were chosen
                    // explicitly by Name or Adapter. When neither was given, such adapters are
                    // passed over without an error.
                    if (szInput_Name != null || Input_Adapter != null) {
                        WriteError(new ErrorRecord(new System.Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, moAdapter));
                    }
                    continue;
                }
                string szWQLString;
                // The registry keyword is tested first, so it wins over the display name. With
                // keyword X on device D, the filter has three terms: ParentID = D AND
                // RegistryKeyword = X AND ExposeLevel != the hidden-setting constant.
                if (szInput_RegistryKeyword != null) {
                    szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentID", "RegistryKeyword", "ExposeLevel" }, new string[] { moAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                } else if (szInput_DisplayName != null) {
                    szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentID", "DisplayName", "ExposeLevel" }, new string[] { moAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                } else {
                    // With no setting name, every non-hidden FCoE setting of the adapter matches.
                    // There are two terms, so one comparison list has two entries and the joiner
                    // list has one.
                    szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentID", "ExposeLevel" }, new string[] { moAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "!=" }, new string[] { "AND" });
                }
                // WriteObject with enumeration on writes each returned setting as its own pipeline
                // object. An empty result writes nothing and raises no error.
                CimInstance[] DcbSettingObj = IntelNetQueryObject.WQLSelectQuery("IANet_FCoESetting", szWQLString);
                //Output
                WriteObject(DcbSettingObj, true);
            }
        }

        #endregion

        /// <summary>
        /// Checks the Name/Adapter pair and the DisplayName/RegistryKeyword pair. A failing pair
        /// throws, which stops the cmdlet rather than writing a per-adapter error.
        /// </summary>
        protected void CheckForConflictingParameters() {
            // Check for conflicting receiving parameters
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Adapter))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword))
                throw new System.Exception(OutputMessages.InvalidParameterSet);
        }

        /// <summary>
        /// Runs at the start of every ProcessRecord. It validates parameters first, so no adapter
        /// lookup is made for a rejected combination, and then fills AdapterList for the loop.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts() {
            CheckForConflictingParameters();

            // Set up the adapter list
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);

            // Grab our setting name
            if (szInput_RegistryKeyword != null) {
                // Keeps the same keyword-over-display-name priority as the query branches in
                // ProcessRecord.
                szSettingName = szInput_RegistryKeyword;
            } else {
                szSettingName = szInput_DisplayName;
            }
        }
    }
}
