/*
 * Removes adapters from the team they belong to in the root\intelncs2 CIM namespace. Each
 * ProcessRecord call resolves the adapters and, for each one, finds the IANet_TeamedMemberAdapter
 * associations that reference it. The association is deleted only when there is exactly one.
 * Failures are written as non-terminating errors, so the remaining adapters are still processed,
 * and the refreshed teams collected along the way are written in EndProcessing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Resources;
using System.Management.Automation;

using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Intel.PowerShell.Network.Team
{
    /// include>ObvaLin.xml:RemoveIntelNetTeamMember/*</include>
    [Cmdlet(VerbsCommon.Remove, "IntelNetTeamMember", DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class RemoveIntelNetTeamMember : PSCmdlet
    {
        #region members
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Refreshed team objects, one entry per removed adapter. Removing two members of the same
        /// team therefore adds that team twice, each copy read at a different moment.
        /// </summary>
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();
        #endregion

        #region objects
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        #region input parameters
        //Adapter Objects
        /// include>ObvaLin.xml:Param_Adapter_RemoveIntelNetTeamMember/*</include>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter"),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return (Input_Piped_Adapter); }
            set { Input_Piped_Adapter = value; }
        }
        private CimInstance[] Input_Piped_Adapter = null;   //IANet_NetworkAdapter[]

        //AdapterName
        /// include>ObvaLin.xml:Param_AdapterName_RemoveIntelNetTeamMember/*</include>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public String[] Name
        {
            get { return (szInput_AdapterName); }
            set { szInput_AdapterName = value; }
        }
        private String[] szInput_AdapterName = null;
        #endregion

        #region helper functions
        //Call CommonCode function to check if user has sufficient rights <paramref name="AdminCheck"/>
        //Call CommonCode function to check if ANS has been inistalled <paramref name="ANSInstallCheck"/>
        //Determine which name space to use <paramref name="IntelNetWMIQuery"/>
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }//END BeginProcessing

        protected override void ProcessRecord()
        {
            // Throws when no adapters match, which ends this record before any removal is
            // attempted.
            SetCommonVariables();

            foreach(CimInstance Adapter in AdapterList)
            {
                try
                {
                    CimInstance[] Teams = IntelNetQueryObject.ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter");

                    // Zero matches and several matches both fall through to the same
                    // FailedToRemoveTeamMember error; only a single association is ever removed.
                    if(Teams.Length == 1)
                    {
                        CimInstance NetAdapter = CommonCode.First(Teams);

                        // The local association instance still holds its GroupComponent after
                        // removal, so the next line uses it to re-read the team that lost the
                        // member.
                        IntelNetQueryObject.RemoveObject(NetAdapter);
                        //Refresh the TeamDevice object to get the updated info
                        CimInstance temp = IntelNetQueryObject.GetUpdatedObject((CimInstance)NetAdapter.CimInstanceProperties["GroupComponent"].Value);
                        ModifiedTeamList.Add(temp);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeamMember), OutputMessages.FailedToRemoveTeamMember, ErrorCategory.InvalidOperation, Adapter));
                    }
                }
                catch
                {
                    // Any exception from the query, the removal or the refresh is reported the
                    // same way, with the adapter as the target, and the loop moves on to the next
                    // adapter.
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeamMember), OutputMessages.FailedToRemoveTeamMember, ErrorCategory.InvalidOperation, Adapter));
                }
                finally
                {
                    // Runs once per adapter, after success or failure.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        protected override void EndProcessing()
        {
            // Teams are written in removal order, and duplicates are not merged.
            foreach(CimInstance Team in ModifiedTeamList)
            {
                WriteObject(Team, true);
            }
        }

        protected void SetCommonVariables()
        {
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this,
                                                                false,
                                                                szInput_AdapterName,
                                                                Input_Piped_Adapter);
            // An empty adapter list ends the record with an error naming the Name parameter.
            if(AdapterList.Count == 0)
            {
                throw new Exception(System.String.Format(OutputMessages.InvalidString, "Name"));
            }

            return;

        }
        #endregion
    }
}
