using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

// add required for using Intel.Windows namespace
// add required for using Microsoft.ANS namespace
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
        private CimInstance     Input_Adapters;
        private String[]        szInput_TeamName;
        #endregion

        #region [PowerShell] Input Declaration
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance MemberOfTheTeam
        {
            get { return Input_Adapters; }
            set { Input_Adapters = value; }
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
            CheckForConflictingParameters();
            
            List<CimInstance> TeamList = IntelNetQueryObject.GetTeamObjects(this, true, szInput_TeamName, null, Input_Adapters);

            CimInstance[] TempArray = CommonCode.Sort(TeamList.ToArray(), "TeamName");
            WriteObject(TempArray, true);
        }
        /// <summary>
        /// Ensure pipeline exclusives ----> not both at the same time.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Will return false if more than one is specified.
            if (!CommonCode.MutuallyExclusive(false, new Object[] { szInput_TeamName, Input_Adapters }))
                throw new Exception(OutputMessages.InvalidParameterSet);

        }
        #endregion
    }
}
