/*
 * Lists the settings of teams chosen by name or by piped team instances, optionally narrowed to
 * one registry keyword or one display name. Each ProcessRecord call checks parameter conflicts and
 * rebuilds TeamList through the query object created in BeginProcessing. It then visits the teams
 * in TeamName order. For each team it builds a WQL WHERE clause that ties settings to the team's
 * Name through ParentId and excludes the hidden exposure level, runs one query against
 * IANet_TeamSetting and streams the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Intel.PowerShell.Network;

namespace Intel.PowerShell.Network.Team
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetTeamSetting", SupportsShouldProcess = false, DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetTeamSetting : PSCmdlet
    {

        #region Variables
        private IntelNetWMIQuery    IntelNetQueryObject;
        /// <summary>
        /// Replaced on every ProcessRecord call by SetCommonVariablesAndCheckForConflicts, so each
        /// call works only on the teams resolved from that call's input.
        /// </summary>
        private List<CimInstance>   TeamList = new List<CimInstance>();
        /// <summary>
        /// Receives RegistryKeyword when it is given, otherwise DisplayName.
        /// </summary>
        private String szSettingName;
        #endregion

        #region Input_Parameters
        private CimInstance[]    Input_Piped_Teams;
        private String[]         szInput_TeamName;
        private String           szInput_DisplayName;
        private String           szInput_RegistryKeyword;
        #endregion

        #region [PowerShell] Input Declaration
        /// <summary>
        /// Because Team binds from the pipeline, ProcessRecord runs once per piped value and
        /// queries only that value's teams.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Team
        {
            get { return this.Input_Piped_Teams; }
            set { this.Input_Piped_Teams = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String[] TeamName
        {
            get { return this.szInput_TeamName; }
            set { this.szInput_TeamName = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String DisplayName
        {
            get { return this.szInput_DisplayName; }
            set { this.szInput_DisplayName = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String RegistryKeyword
        {
            get { return this.szInput_RegistryKeyword; }
            set { this.szInput_RegistryKeyword = value; }
        }

        #endregion

        #region Helper Functions
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            // Sorting by TeamName fixes the output order: settings arrive grouped by team, with
            // the teams in name order.
            CimInstance[] Teams = CommonCode.Sort(TeamList.ToArray(), "TeamName");
            foreach (var Team in Teams)
            {
                String teamFilter = null;
                // Each branch builds the filter from four parallel arrays: property names, values,
                // operators, and the joiners placed between consecutive conditions, so there is
                // always one joiner fewer than there are conditions. Every branch keeps ParentId
                // equal to the team's Name and ExposeLevel not equal to Constants.HIDDEN_SETTING.
                if (szInput_RegistryKeyword != null)
                {   // If registry keyword specified, only perform a single query
                    // Example: for a team named "T" and keyword K, the arrays pair up index by
                    // index as ParentId = T AND RegistryKeyword = K AND ExposeLevel !=
                    // HIDDEN_SETTING.
                    teamFilter = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", 
                                                                                   "RegistryKeyword", 
                                                                                   "ExposeLevel" },

                                                                          new String[] { Team.CimInstanceProperties["Name"].Value.ToString(),
                                                                                         szInput_RegistryKeyword,
                                                                                         Constants.HIDDEN_SETTING.ToString() },

                                                                          new String[] { "=",
                                                                                         "=",
                                                                                         "!=" },

                                                                          new String[] { "AND",
                                                                                         "AND"});
                }
                else if (szInput_DisplayName != null)
                { // If display name specified, only perform a single query
                        // This branch is reached only when no RegistryKeyword is given, so the
                        // keyword would win if both were set. CheckForConflictingParameters
                        // rejects that combination earlier.
                        teamFilter = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", 
                                                                                   "DisplayName", 
                                                                                   "ExposeLevel" },

                                                                          new String[] { Team.CimInstanceProperties["Name"].Value.ToString(),
                                                                                         szInput_DisplayName,
                                                                                         Constants.HIDDEN_SETTING.ToString() },

                                                                          new String[] { "=",
                                                                                         "=",
                                                                                         "!=" },

                                                                          new String[] { "AND",
                                                                                         "AND" });
                }
                else
                { // perform a query to filter out settings that are meant to be hidden

                 // With no name filter there are two conditions and one joiner, so the query
                 // returns every non-hidden setting of the team.
                 teamFilter = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", 
                                                                                   "ExposeLevel" },

                                                                          new String[] { Team.CimInstanceProperties["Name"].Value.ToString(),
                                                                                         Constants.HIDDEN_SETTING.ToString() },

                                                                          new String[] { "=",
                                                                                         "!=" },

                                                                          new String[] { "AND" });
                }

                // One query runs per team, so the number of provider round trips equals the number
                // of resolved teams.
                CimInstance[] settingList = IntelNetQueryObject.WQLSelectQuery("IANet_TeamSetting",
                                                                          teamFilter);

                // Settings are written as soon as each team's query returns, and a team with no
                // matching setting writes nothing.
                WriteObject(settingList, true);
            }
        }
        /// <summary>
        /// Ensure pipeline exclusives ----> not both at the same time.
        /// Ensure only one of the values is specified - but not both.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Will return false if more than one is specified.
            if (!CommonCode.MutuallyExclusive(false, new Object[] { szInput_TeamName, Input_Piped_Teams }))
                throw new Exception(OutputMessages.InvalidParameterSet);

            // Rejecting DisplayName together with RegistryKeyword stops the else-if chain in
            // ProcessRecord from silently dropping DisplayName.
            if (!CommonCode.MutuallyExclusive(false, new Object[] { szInput_DisplayName, szInput_RegistryKeyword }))
                throw new Exception(OutputMessages.InvalidParameterSet);
        }
        /// <summary>
        /// Checks for any parameter conflicts.  Sets the Teams setting list list that will be working from.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Conflicts are checked before any query, so an invalid combination throws before
            // anything is written.
            CheckForConflictingParameters();

            // The member-adapter filter is null here, so only team names or piped teams narrow the
            // list.
            TeamList = IntelNetQueryObject.GetTeamObjects(this, true, szInput_TeamName, Input_Piped_Teams, null);
            if (szInput_RegistryKeyword != null)
                szSettingName = szInput_RegistryKeyword;
            else
                szSettingName = szInput_DisplayName;
         }
        #endregion
    }
}
