/*
 * Creates one adapter team from member adapters given by name or by instance. ProcessRecord
 * resolves the members and stops if any are missing. It then validates in a fixed order on
 * IANet_TeamOfAdapters: members and mode, then the team name, then an optional performance profile
 * checked on the first member adapter. After that it calls CreateTeam2Ex and re-reads the new team
 * from the returned TeamPath. A stop message from any validation ends the cmdlet with that
 * message. Other failures produce a non-terminating error. The team is kept in NewTeam and written
 * in EndProcessing.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Intel.PowerShell.Network.Team
{
    [Cmdlet(VerbsCommon.New, "IntelNetTeam", SupportsShouldProcess = false, DefaultParameterSetName = "MemberName", ConfirmImpact = ConfirmImpact.None)]
    public class NewIntelNetTeam : PSCmdlet
    {
        # region Variables
        CimInstance NewTeam;
        IntelNetWMIQuery IntelNetQueryObject;
        List<CimInstance> NewTeamList = new List<CimInstance>();
        #endregion

        #region Input_Parameters
        // Parameters
        private String[]        szInput_TeamMemberNames;
        private CimInstance[]   Input_TeamMembers;
        private String          szInput_TeamMode;
        private String          szInput_TeamName;
        private String          szInput_ProfileName;
        #endregion

        #region [PowerShell] Input Declaration
        /// <summary>
        /// MemberName and Member are the two parameter sets; exactly one of TeamMemberNames or
        /// TeamMembers is bound, so the other stays null in ProcessRecord.
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "MemberName")]
        public String[] TeamMemberNames
        {
            get { return this.szInput_TeamMemberNames; }
            set { this.szInput_TeamMemberNames = value; }
        }
        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName= "Member")]
        public CimInstance[] TeamMembers
        {
            get { return this.Input_TeamMembers; }
            set { this.Input_TeamMembers = value; }
        }

        /// <summary>
        /// The chosen value is passed unchanged as NewTeamMode to validation and as TeamMode to
        /// CreateTeam2Ex.
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "MemberName")]
        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "Member")]
        [ValidateNotNullOrEmpty]
        [ValidateSet("AdapterFaultTolerance",
                     "AdaptiveLoadBalancing",
                     "StaticLinkAggregation",
                     "IEEE802_3adDynamicLinkAggregation",
                     "SwitchFaultTolerance",
                     "VirtualMachineLoadBalancing")]
        public String TeamMode
        {
            get { return this.szInput_TeamMode; }
            set { this.szInput_TeamMode = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "MemberName")]
        [Parameter(ValueFromPipeline = false, Mandatory = true, ParameterSetName = "Member")]
        public String TeamName
        {
            get { return this.szInput_TeamName; }
            set { this.szInput_TeamName = value; }
        }

        /// <summary>
        /// Values are mapped to perfProfileFilter in ProcessRecord after "+" is removed, so
        /// "Storage+VirtualizationServer" is parsed as "StorageVirtualizationServer".
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = false, ParameterSetName = "MemberName")]
        [Parameter(ValueFromPipeline = false, Mandatory = false, ParameterSetName = "Member")]
        [ValidateNotNullOrEmpty]
        [ValidateSet("StandardServer",
                     "WebServer",
                     "VirtualizationServer",
                     "StorageServer",
                     "Storage+VirtualizationServer",
					 "LowLatency"
            )]
        public String ProfileName
        {
            get { return this.szInput_ProfileName; }
            set { this.szInput_ProfileName = value; }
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
            // Only the argument for the bound parameter set is non-null, so the list holds
            // adapters found either from names or from instances.
            List<CimInstance> TeamMemberList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_TeamMemberNames, Input_TeamMembers);
            
            // Check that we have the number of members desired
            if ((szInput_TeamMemberNames != null && TeamMemberList.Count != szInput_TeamMemberNames.Length)
                || (Input_TeamMembers != null && TeamMemberList.Count != Input_TeamMembers.Length))
            {
                // Example: three names given but only two adapters found gives Count 2 against
                // Length 3. The cmdlet then returns here, outside the try, without calling any
                // provider method or writing an error, and NewTeam stays null.
                return;
            }

            // Declared outside the try so the catch can tell a validation stop message apart from
            // any other exception.
            CimInstance ThirdPartyError = null;
            // Declared outside the try so finally disposes whichever collection is current when
            // the block exits.
            CimMethodParametersCollection MethodParams = null;
            try
            {
                // Create the new teams
                MethodParams = new CimMethodParametersCollection();
                // Members are passed as a reference array so the provider receives the adapter
                // instances themselves.
                MethodParams.Add(CimMethodParameter.Create("NewAdapters", TeamMemberList.ToArray(), CimType.ReferenceArray, CimFlags.In));
                MethodParams.Add(CimMethodParameter.Create("NewTeamMode", szInput_TeamMode, CimFlags.In));
                
                // Check for ValidateNewTeamMembersEx error
                CimMethodResult OutParms = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters", "ValidateNewTeamMembersEx", MethodParams);
                // The empty-message exception only jumps to the catch, which rethrows
                // ThirdPartyError's MessageText instead.
                ThirdPartyError = CommonCode.GetStopMessage(OutParms);
                if (ThirdPartyError != null)
                    throw new Exception("");

                // Each method call gets a fresh collection, and the previous one is disposed
                // first.
                MethodParams.Dispose();
                MethodParams = new CimMethodParametersCollection();
                // Check for ValidateTeamName error
                MethodParams.Add(CimMethodParameter.Create("TeamName", szInput_TeamName, CimFlags.In));
                OutParms = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters", 
                                                            "ValidateTeamName", 
                                                            MethodParams);
                ThirdPartyError = CommonCode.GetStopMessage(OutParms);
                if (ThirdPartyError != null)
                    throw new Exception("");

                // Zero means no profile. filter stays 0 without ProfileName, and perfId stays 0
                // unless GetProfileId returns a nonzero id; while it is 0, both profile steps
                // below are skipped.
                int filter = 0;
                int perfId = 0;

                if (szInput_ProfileName != null)
                {
                    szInput_ProfileName = szInput_ProfileName.Replace("+", String.Empty);
                    // Enum.Parse with ignoreCase set to true accepts any casing; the enum value is
                    // converted to an int and then mapped to a profile id by GetProfileId.
                    filter = Convert.ToInt32(Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));
                }

                if (filter != 0)
                    perfId = CommonCode.GetProfileId(filter);

                if (perfId != 0)
                {
                    IntelNetQueryObject.GetClassDefObj("IANet_PhysicalEthernetAdapter");

                    MethodParams.Dispose();
                    MethodParams = new CimMethodParametersCollection();
                    MethodParams.Add(CimMethodParameter.Create("Adapters",
                                                                        TeamMemberList.ToArray(),
                                                                        CimType.ReferenceArray,
                                                                        CimFlags.In));

                    MethodParams.Add(CimMethodParameter.Create("PerformanceProfile",
                                                                        perfId,
                                                                        CimFlags.In));

                    // Profile validation is invoked on the first member adapter's instance rather
                    // than on a class.
                    CimInstance memberAdapter = CommonCode.First(TeamMemberList);
                    OutParms = IntelNetQueryObject.InvokeMethod(memberAdapter,
                                                                "ValidateSettingOnNewTeamEx",
                                                                MethodParams);

                    // Throws with the message text directly; the catch sees ThirdPartyError set
                    // and throws the same text again as a terminating error.
                    ThirdPartyError = CommonCode.GetStopMessage(OutParms);
                    if (ThirdPartyError != null)
                        throw new System.Exception(ThirdPartyError.CimInstanceProperties["MessageText"].Value.ToString());
                }

                MethodParams.Dispose();
                MethodParams = new CimMethodParametersCollection();
                MethodParams.Add(CimMethodParameter.Create("Adapters", TeamMemberList.ToArray(), CimType.ReferenceArray, CimFlags.In));

                MethodParams.Add(CimMethodParameter.Create("TeamMode", szInput_TeamMode, CimFlags.In));

                MethodParams.Add(CimMethodParameter.Create("TeamName", szInput_TeamName, CimFlags.In));
                
                // PerformanceProfile is added only when a profile id was resolved, matching the
                // validation step above.
                if (perfId != 0)
                {
                    MethodParams.Add(CimMethodParameter.Create("PerformanceProfile",
                                                                        perfId,
                                                                        CimFlags.In));
                }

                // CreateTeam2Ex's output is not passed to GetStopMessage. A failed creation shows
                // up as an exception here or when TeamPath is read, and the catch reports it as
                // FailedToCreateTeam.
                OutParms = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters",
                                                                        "CreateTeam2Ex", 
                                                                        MethodParams);

                // Re-reads the team from the returned TeamPath reference so the written object
                // carries the provider's current values.
                NewTeam = IntelNetQueryObject.GetUpdatedObject((CimInstance)OutParms.OutParameters["TeamPath"].Value);
            }
            catch
            {
                // A stop message from any validation step ends the cmdlet with that text as a
                // terminating error.
                if (ThirdPartyError != null)
                    throw new System.Exception(ThirdPartyError.CimInstanceProperties["MessageText"].Value.ToString());

                // Other failures become a non-terminating error whose target is the TeamMembers
                // value, which is null when names were given.
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToCreateTeam),
                                OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, TeamMembers));
            }
            finally
            {
                if (MethodParams != null)
                    MethodParams.Dispose();
                // Runs after the try block, whether it succeeded or threw.
                IntelNetQueryObject.CleanUp();
            }
        }
        protected override void EndProcessing()
        {
            // Runs once after all input and writes the created team, or NewTeam's initial null
            // when creation did not succeed.
            WriteObject(NewTeam, true);
        }

        #endregion
    }

}
