/*
 * Implements Set-IntelNetTeam, which renames existing teams, changes their mode, or sets their
 * primary and secondary adapters through the root\intelncs2 WMI namespace. Each ProcessRecord call
 * checks the parameters, then resolves the target teams and any primary or secondary adapter. For
 * each team, every requested change is validated by a WMI method before it is applied. Name and
 * mode are written to the local team instance and committed together by one SetObject call, while
 * adapter priority goes through its own method. Teams that pass every step are collected and
 * written in refreshed form by EndProcessing.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team {
    /// <summary>
    /// Used to set the configuration of existing teams.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetTeam", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetTeam : PSCmdlet {
        /// <summary>
        /// Replaced on each ProcessRecord call with the teams chosen by Team or TeamName.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        /// <summary>
        /// Accumulates over the whole pipeline and is read only in EndProcessing.
        /// </summary>
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();
        /// <summary>
        /// The resolved primary and secondary adapters. When they are null, ProcessRecord makes no
        /// priority call.
        /// </summary>
        private CimInstance Primary = null;
        private CimInstance Secondary = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private CimInstance[] Input_Piped_Team = null;
        private string[] szInput_TeamName = null;
        private string szInput_NewTeamName = null;
        private string szInput_NewTeamMode = null;
        private string szInput_PrimaryName = null;
        private CimInstance Input_Primary = null;
        private string szInput_SecondaryName = null;
        private CimInstance Input_Secondary = null;

        #region Parameters

        /// <summary>
        /// <para type="description">Teams to modify.  Default is all teams on the system.  Negates the TeamName parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Team {
            get { return Input_Piped_Team; }
            set { Input_Piped_Team = value; }
        }

        /// <summary>
        /// <para type="description">Names of the teams to modify.  Default is all teams in the system.  Negates the Team parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] TeamName {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        /// <summary>
        /// <para type="description">New name for the team.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string NewTeamName {
            get { return szInput_NewTeamName; }
            set { szInput_NewTeamName = value; }
        }

        /// <summary>
        /// <para type="description">Name of the new team mode.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        [ValidateSet("AdapterFaultTolerance", "AdaptiveLoadBalancing", "StaticLinkAggregation", "IEEE802_3adDynamicLinkAggregation", "SwitchFaultTolerance", "VirtualMachineLoadBalancing")]
        public string NewTeamMode {
            get { return szInput_NewTeamMode; }
            set { szInput_NewTeamMode = value; }
        }

        /// <summary>
        /// <para type="description">Name of the primary adapter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string PrimaryAdapterName {
            get { return szInput_PrimaryName; }
            set { szInput_PrimaryName = value; }
        }

        /// <summary>
        /// <para type="description">Primary adapter.  Use this if you are going to pipe the input.  Negates the PrimaryAdapterName parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance PrimaryAdapter {
            get { return Input_Primary; }
            set { Input_Primary = value; }
        }

        /// <summary>
        /// <para type="description">Name of the secondary adapter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string SecondaryAdapterName {
            get { return szInput_SecondaryName; }
            set { szInput_SecondaryName = value; }
        }

        /// <summary>
        /// <para type="description">Secondary adapter.  Use this if you are going to pipe the input.  Negates the SecondaryAdapterName parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance SecondaryAdapter {
            get { return Input_Secondary; }
            set { Input_Secondary = value; }
        }
        #endregion

        #region Power Shell cmdlet virtual functions

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // Processes the arguments and applies the changes to each team.
        protected override void ProcessRecord() {
            SetCommonVariablesAndCheckForConflicts();

            // Loop through the teams
            foreach (CimInstance Team in TeamList) {
                CimMethodParametersCollection Args;
                CimInstance ReturnObject = null;

                try {
                    // Tracks whether a local property was changed, so that SetObject runs only
                    // when there is something to commit.
                    bool bChanged = false;

                    // Set name
                    if (szInput_NewTeamName != null) {
                        // ValidateTeamName runs before Caption is assigned, so a rejected name
                        // leaves the instance unchanged. The empty exception jumps to the catch
                        // block, which reports ReturnObject's MessageText.
                        Args = new CimMethodParametersCollection();
                        Args.Add(CimMethodParameter.Create("TeamName", szInput_NewTeamName, CimFlags.In));
                        ReturnObject = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(Team, "ValidateTeamName", Args));
                        if (ReturnObject != null) {
                            throw new System.Exception();
                        }
                        // The new name goes into the Caption property and is stored only by the
                        // SetObject call below.
                        Team.CimInstanceProperties["Caption"].Value = szInput_NewTeamName;
                        bChanged = true;
                    }

                    // Set mode
                    if (szInput_NewTeamMode != null) {
                        Args = new CimMethodParametersCollection();
                        Args.Add(CimMethodParameter.Create("TeamMode", szInput_NewTeamMode, CimFlags.In));
                        // Mode uses the same validate-then-assign pattern through
                        // ValidateTeamModeEx. If a new name was already assigned and the mode is
                        // rejected, SetObject is never reached, so neither change is committed.
                        ReturnObject = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(Team, "ValidateTeamModeEx", Args));
                        if (ReturnObject != null) {
                            throw new System.Exception();
                        }
                        Team.CimInstanceProperties["TeamMode"].Value = szInput_NewTeamMode;
                        bChanged = true;
                    }

                    // Set Primary and Secondary
                    if (Primary != null || Secondary != null) {
                        // Either adapter may be null when only one was given. Both are created
                        // with the type Reference so that a null value still has a type.
                        Args = new CimMethodParametersCollection();
                        Args.Add(CimMethodParameter.Create("PrimaryAdapter", Primary, CimType.Reference, CimFlags.In));
                        Args.Add(CimMethodParameter.Create("SecondaryAdapter", Secondary, CimType.Reference, CimFlags.In));

                        // This call does not set bChanged. If only priority was requested,
                        // SetObject is skipped and the method call is the only write.
                        Args.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                        ReturnObject = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(Team, "ValidateAndSetAdapterPriority", Args));
                        if (ReturnObject != null) {
                            throw new System.Exception();
                        }
                    }
                    // SetObject commits the name and mode together, once per team.
                    if (bChanged) {
                        IntelNetQueryObject.SetObject(Team);
                    }
                    // A team is collected only when every requested step completed without
                    // throwing.
                    ModifiedTeamList.Add(Team);
                }
                catch {
                    // A non-null ReturnObject means a validation method stopped the change, and
                    // its text is shown. Otherwise the failure came from an exception, for example
                    // in SetObject, and a generic message is used.
                    if (ReturnObject != null) {
                        WriteError(new ErrorRecord(new System.Exception(ReturnObject.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Team));
                    } else {
                        WriteError(new ErrorRecord(new System.Exception(OutputMessages.FailedToModifyTeam), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Team));
                    }
                }
                finally {
                    // Runs after each team whatever the outcome.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        // Last of the three virtual functions to get that actual useful information.  Final cleanup and utility.
        protected override void EndProcessing() {
            // GetUpdatedObject is called on each modified team, so the output comes from that call
            // rather than from the locally edited instance.
            foreach (CimInstance Team in ModifiedTeamList) {
                CimInstance UpdatedObj = IntelNetQueryObject.GetUpdatedObject(Team);

                WriteObject(UpdatedObj, true);
            }
        }

        #endregion

        /// <summary>
        /// Checks Team against TeamName and each adapter name against its object form, then
        /// requires that at least one change was requested.
        /// </summary>
        protected void CheckForConflictingParameters() {
            // Check for conflicting receiving/sending parameters
            if (!CommonCode.MutuallyExclusive(true, Input_Piped_Team, szInput_TeamName))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            // Check for conflicting receiving parameters
            if (!CommonCode.MutuallyExclusive(false, szInput_PrimaryName, Input_Primary))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            // Check for conflicting receiving parameters
            if (!CommonCode.MutuallyExclusive(false, szInput_SecondaryName, Input_Secondary))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            // With no new name, no new mode and no adapter, the cmdlet throws instead of writing
            // teams back unchanged.
            if (szInput_NewTeamMode == null && szInput_NewTeamName == null && szInput_PrimaryName == null && szInput_SecondaryName == null && Input_Primary == null && Input_Secondary == null) {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts() {
            CheckForConflictingParameters();

            // Teams are resolved before the adapter lookups, so an invalid team selection fails
            // before any adapter query runs.
            TeamList = IntelNetQueryObject.GetTeamObjects(this, false, szInput_TeamName, Input_Piped_Team);

            // Get the primary
            if (szInput_PrimaryName != null) {
                // The given name matches either the Name or the OriginalDisplayName property. For
                // example, PrimaryAdapterName X builds Name = X OR OriginalDisplayName = X against
                // IANet_PhysicalEthernetAdapter.
                string szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { szInput_PrimaryName, szInput_PrimaryName }, new string[] { "=", "=" }, new string[] { "OR" });
                Primary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szWQLString));
                // A name with no match throws, ending the cmdlet before any team is changed for
                // this record.
                if (Primary == null) {
                    throw new System.Exception(string.Format(OutputMessages.InvalidString, "PrimaryAdapterName"));
                }
            }
            else if (Input_Primary != null) {
                // A passed adapter object must be of class IANet_PhysicalEthernetAdapter, the same
                // class the name lookup queries.
                if (!CommonCode.ValidateClass(Input_Primary, "IANet_PhysicalEthernetAdapter")) {
                    throw new System.Exception(string.Format(OutputMessages.InvalidObject, "Primary", "Adapter[]"));
                }
                Primary = Input_Primary;
            }

            // Get the secondary
            if (szInput_SecondaryName != null) {
                // The secondary adapter is resolved the same way as the primary, with the same OR
                // match on Name and OriginalDisplayName.
                string szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { szInput_SecondaryName, szInput_SecondaryName }, new string[] { "=", "=" }, new string[] { "OR" });
                Secondary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szWQLString));
                if (Secondary == null) {
                    throw new System.Exception(string.Format(OutputMessages.InvalidString, "SecondaryAdapterName"));
                }
            }
            else if (Input_Secondary != null) {
                // Applies the same class check as for the primary adapter object.
                if (!CommonCode.ValidateClass(Input_Secondary, "IANet_PhysicalEthernetAdapter")) {
                    throw new System.Exception(string.Format(OutputMessages.InvalidObject, "Secondary", "Adapter[]"));
                }
                Secondary = Input_Secondary;
            }
        }
    }
}
