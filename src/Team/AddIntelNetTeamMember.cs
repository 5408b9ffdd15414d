/*
 * Adds network adapters to an existing adapter team through the root\intelncs2 CIM namespace.
 * BeginProcessing runs the admin and ANS checks and creates the query object that every later step
 * shares. Each ProcessRecord call resolves the adapters and finds the team by its TeamName or Team
 * property. It then asks the team to validate the additions with ValidateAddAdaptersEx, and only
 * after that creates one IANet_TeamedMemberAdapter association per adapter. The team object is
 * re-read after each addition and kept in a field, so EndProcessing writes the state left by the
 * last record processed.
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
    /// include>ObvaLin.xml:AddIntelNetTeamMember/*</include>
    [Cmdlet(VerbsCommon.Add, "IntelNetTeamMember", DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class AddIntelNetTeamMember : PSCmdlet
    {
        #region members
        /// <summary>
        /// Adapters resolved from either the Name strings or the piped adapter objects. It is
        /// replaced on every ProcessRecord call, so it holds only the current record's adapters.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        #endregion

        #region objects
        /// <summary>
        /// Team found for the current record, then overwritten with refreshed copies as members are
        /// added; EndProcessing writes whatever it holds last.
        /// </summary>
        private CimInstance TeamDevice = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        #region input parameters
        //Adapter Objects
        /// include>ObvaLin.xml:Param_Adapter_AddIntelNetTeamMember/*</include>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter"),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return (Input_Piped_Adapter); }
            set { Input_Piped_Adapter = value; }
        }
        private CimInstance[] Input_Piped_Adapter = null;   //IANet_NetworkAdapter[]

        //TeamName
        /// include>ObvaLin.xml:Param_TeamName_AddIntelNetTeamMember/*</include>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Adapter"),
        Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public String TeamName
        {
            get { return (szInput_TeamName); }
            set { szInput_TeamName = value; }
        }
        private String szInput_TeamName;

        //AdapterName
        /// include>ObvaLin.xml:Param_AdapterName_AddIntelNetTeamMember/*</include>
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
            SetCommonVariablesAndCheckForConflicts();
            // The three arrays are parallel: property name, value and operator for a single
            // condition on the TeamName property.
            String szWQLWhere = IntelNetQueryObject.WQLWhereFormat(new String[]{"TeamName"},new String[] {szInput_TeamName},new String[] {"="});

            TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szWQLWhere));


            // When nothing matches on TeamName, the same value is tried against the Team property.
            // Only when both lookups find nothing does the cmdlet stop with a terminating error
            // naming the TeamName parameter.
            if(TeamDevice == null)
            {
                szWQLWhere = IntelNetQueryObject.WQLWhereFormat(new String[]{"Team"},new String[] {szInput_TeamName},new String[] {"="});

                TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szWQLWhere));

                if(TeamDevice == null)
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(System.String.Format(OutputMessages.InvalidString, "TeamName")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }


            CimInstance StopMessage = null;

            try
            {
                // The class definition is fetched once before the loop so that each new
                // association instance below can be built from it.
                CimInstance ClassDef = IntelNetQueryObject.GetClassDefObj("IANet_TeamedMemberAdapter");

                CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();

                // All adapters are validated together as one reference array, along with the
                // team's current TeamMode. An addition the team rejects therefore stops before any
                // association is created.
                MethodParams.Add(CimMethodParameter.Create("Adapters",
                                                            AdapterList.ToArray(),
                                                            CimType.ReferenceArray,
                                                            CimFlags.In));

                MethodParams.Add(CimMethodParameter.Create("TeamMode",
                                                            TeamDevice.CimInstanceProperties["TeamMode"].Value,
                                                            CimFlags.In));

                StopMessage = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(TeamDevice, "ValidateAddAdaptersEx", MethodParams));

                // The empty exception only moves control into the catch block, which reports the
                // stop message's MessageText instead of the generic failure text.
                if(StopMessage != null)
                {
                    throw(new Exception(""));
                }


                // Each adapter gets an association instance whose GroupComponent is the team and
                // whose PartComponent is the adapter. The team is re-read after each one. A
                // failure partway through leaves the adapters handled before it in place, since
                // nothing here removes them.
                foreach(CimInstance Adapter in AdapterList)
                {
                    CimInstance NewInstance = new CimInstance(ClassDef);
                    NewInstance.CimInstanceProperties["GroupComponent"].Value = TeamDevice;
                    NewInstance.CimInstanceProperties["PartComponent"].Value = Adapter;

                    IntelNetQueryObject.CreateObject(NewInstance);

                    //Refresh the TeamDevice object to get the updated info
                    TeamDevice = IntelNetQueryObject.GetUpdatedObject(TeamDevice);
                }
            }
            catch
            {
                // Both branches end the pipeline. A failure after validation, such as one in
                // CreateObject, has no stop message, so it gets the generic FailedToAddMember text
                // with the team name as the target.
                if(StopMessage != null)
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, AdapterList));
                }
                else
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(OutputMessages.FailedToAddMember), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }
            finally
            {
                // Runs after success and also after either terminating error, because
                // ThrowTerminatingError throws out of the catch block.
                IntelNetQueryObject.CleanUp();
            }
        }

        protected override void EndProcessing()
        {
            // Passes the team with enumeration on; a single CimInstance is written as one object.
            WriteObject(TeamDevice, true);
        }

        /// <summary>
        /// Throws a plain Exception rather than an ErrorRecord; it reaches the caller from
        /// ProcessRecord through SetCommonVariablesAndCheckForConflicts.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            //If any parameter is specified then the others can not be
            if (!CommonCode.MutuallyExclusive(true, 
                                            szInput_AdapterName,
                                            Input_Piped_Adapter))
            {
                throw(new Exception(OutputMessages.InvalidParameterSet));
            }

            //If any parameter is specified then the others can not be
            if (!CommonCode.MutuallyExclusive(true, 
                                            szInput_TeamName))
            {
                throw(new Exception(OutputMessages.InvalidParameterSet));
            }

            return;
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Parameter conflicts are checked before any adapter query runs.
            CheckForConflictingParameters();

            AdapterList = IntelNetQueryObject.GetAdapterObjects(this,
                                                                false,
                                                                szInput_AdapterName,
                                                                Input_Piped_Adapter);

            // An empty result, such as names that match no adapter, ends the record with an error
            // naming the Name parameter before the team is looked up.
            if(AdapterList.Count == 0)
            {
                throw new Exception(System.String.Format(OutputMessages.InvalidString, "Name"));
            }

            return;

        }
        #endregion
    }
}
