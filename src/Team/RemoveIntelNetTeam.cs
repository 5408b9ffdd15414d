/*
 * Removes teams identified by name or by piped team instance. For each team resolved through
 * GetTeamObjects, it looks up the IANet_LogicalEthernetAdapter whose DeviceID equals the team's
 * Name and removes the first match. A failure for one team writes a non-terminating error and the
 * loop moves on. The query object's CleanUp runs after every team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management;

using Microsoft.Management.Infrastructure;
using Intel.PowerShell.Network;

namespace Intel.PowerShell.Network.Team
{
    [CmdletAttribute(VerbsCommon.Remove, "IntelNetTeam", SupportsShouldProcess = false, DefaultParameterSetName = "TeamName", ConfirmImpact = ConfirmImpact.None)]
    public class RemoveIntelNetTeam : PSCmdlet
    {
        # region Variables
        IntelNetWMIQuery IntelNetQueryObject;
        List<CimInstance> TeamList = new List<CimInstance>();
        #endregion
        #region Input_Parameters
        // Parameters
        private CimInstance[]   Input_Piped_Teams;
        private String[]        szInput_TeamName;
        #endregion

        #region [PowerShell] Input Declaration
        /// <summary>
        /// Team and TeamName are mandatory in separate parameter sets, so each call identifies
        /// teams one way. Team also binds from the pipeline, which runs ProcessRecord once per
        /// piped value.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "Team")]
        [ValidateNotNullOrEmpty]
        public CimInstance[]  Team
        {
            get { return this.Input_Piped_Teams; }
            set { this.Input_Piped_Teams = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "TeamName")]
        [ValidateNotNullOrEmpty]
        public String[] TeamName
        {
            get { return this.szInput_TeamName; }
            set { this.szInput_TeamName = value; }
        }
        #endregion

        #region Help Functions
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        protected override void ProcessRecord()
        {
            SetCommonVariables();

            foreach (CimInstance Team in TeamList)
            {
                try
                {
                    // Example: a team whose Name is "T" gives the single condition DeviceID = T,
                    // so no joiners are needed and null is passed for them.
                    String MemberFilter = IntelNetQueryObject.WQLWhereFormat(new String[] { "DeviceID" },
                                                                  new String[] { Team.CimInstanceProperties["Name"].Value.ToString() },
                                                                  new String[] { "=" },
                                                                  null);

                    CimInstance[] Adapter = IntelNetQueryObject.WQLSelectQuery("IANet_LogicalEthernetAdapter", MemberFilter);
                    // Removes the first matching logical adapter; any exception in the lookup or
                    // the removal goes to the catch.
                    IntelNetQueryObject.RemoveObject(CommonCode.First<CimInstance>(Adapter));
                }
                catch
                {
                    // The error is non-terminating, so the remaining teams are still processed;
                    // its target object is the whole TeamList.
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeam),
                               OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, TeamList));

                }
                finally
                {
                    // Runs after each team, whether its removal succeeded or not.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }
        protected void SetCommonVariables()
        {
            TeamList = IntelNetQueryObject.GetTeamObjects(this, false, szInput_TeamName, Input_Piped_Teams, null);

        }
        #endregion
    }
}
