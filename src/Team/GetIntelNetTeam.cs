/*
 * Lists teams from the root\intelncs2 management namespace, optionally filtered by team name or by
 * a member adapter instance. BeginProcessing runs CommonCode's AdminCheck and ANSInstallCheck once
 * and then creates the query object that ProcessRecord uses. ProcessRecord rejects a call that
 * gives both filters, fetches the matching team instances, sorts them by TeamName and writes them
 * to the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Microsoft.Management.Infrastructure;
using Intel.PowerShell.Network;

namespace Intel.PowerShell.Network.Team
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetTeam", SupportsShouldProcess = false, DefaultParameterSetName= "NameAndPass", ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetTeam : PSCmdlet
    {
        # region Variables
        IntelNetWMIQuery IntelNetQueryObject;
        #endregion
        #region Input_Parameters
        // Parameters
        private CimInstance     Input_MemberOfTheTeam;
        private String[]        szInput_TeamName;
        #endregion

        #region [PowerShell] Input Declaration
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance MemberOfTheTeam
        {
            get { return Input_MemberOfTheTeam; }
            set { Input_MemberOfTheTeam = value; }
        }
        [Parameter(Mandatory = false)]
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
            // Runs before the query, so a call with both TeamName and MemberOfTheTeam ends with a
            // terminating exception instead of reaching GetTeamObjects.
            CheckForConflictingParameters();
            
            // The argument that the other team cmdlets fill with piped teams is null here, because
            // this cmdlet binds nothing from the pipeline.
            List<CimInstance> TeamList = IntelNetQueryObject.GetTeamObjects(this, true, szInput_TeamName, null, Input_MemberOfTheTeam);

            CimInstance[] TempArray = CommonCode.Sort(TeamList.ToArray(), "TeamName");
            // With enumerateCollection set to true, each sorted team is written as its own
            // pipeline object, and an empty result writes nothing.
            WriteObject(TempArray, true);
        }
        /// <summary>
        /// Ensure pipeline exclusives ----> not both at the same time.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Will return false if more than one is specified.
            if (!CommonCode.MutuallyExclusive(false, new Object[] { szInput_TeamName, Input_MemberOfTheTeam }))
                throw new Exception(OutputMessages.InvalidParameterSet);

        }
        #endregion
    }
}
