/*
 * Renames VLANs or changes their VLAN number. VLANs come either from parent adapters, given by
 * name or instance and optionally narrowed by VLANID, or from piped instances that must be of
 * class IANet_VLAN. For each VLAN, the new name and number, or the current ones where no new value
 * is given, go to ValidateUpdate. If no stop message comes back, the edited instance is saved with
 * SetObject and re-read. The refreshed copy is collected in ModifiedVlanList and written in
 * EndProcessing. Failures for a single VLAN become non-terminating errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;


using Microsoft.Management.Infrastructure;
using Intel.PowerShell.Network;

namespace Intel.PowerShell.Network.VLAN
{
    [CmdletAttribute(VerbsCommon.Set, "IntelNetVLAN", SupportsShouldProcess = false, DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetVlan : PSCmdlet
    {
        #region Variables
        private IntelNetWMIQuery IntelNetQueryObject;
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> VlanList = new List<CimInstance>();
        /// <summary>
        /// Collects refreshed VLANs across all ProcessRecord calls; they are written only in
        /// EndProcessing.
        /// </summary>
        private List<CimInstance> ModifiedVlanList = new List<CimInstance>();
        #endregion

        #region Input_Parameters
        private CimInstance[]       Input_Piped_Vlans;
        private String[]            szInput_ParentName;
        private CimInstance[]       moInput_Parent;
        private String              szInput_VLANID;
        private Object              Input_NewVLANID;
        private String              szInput_NewVlanName;
        #endregion

        #region [PowerShell] Input Declaration

        /// <summary>
        /// Binds from the pipeline, so ProcessRecord runs once per piped value.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Vlan
        {
            get { return this.Input_Piped_Vlans; }
            set { this.Input_Piped_Vlans = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String[] ParentName
        {
            get { return this.szInput_ParentName; }
            set { this.szInput_ParentName = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return this.moInput_Parent; }
            set { this.moInput_Parent = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String VLANID
        {
            get { return this.szInput_VLANID; }
            set { this.szInput_VLANID = value; }
        }

        /// <summary>
        /// Typed as Object so either a number or a numeric string can be given; ProcessRecord
        /// converts it with Convert.ToInt64.
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public Object NewVLANID
        {
            get { return Input_NewVLANID; }
            set { this.Input_NewVLANID = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public String NewVLANName
        {
            get { return szInput_NewVlanName; }
            set { this.szInput_NewVlanName = value; }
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
            SetCommonVariablesAndCheckForConflicts();
            foreach (CimInstance Vlan in VlanList)
            {
                CimInstance ThirdPartyError = null;
                // Always holds both a name and a number for ValidateUpdate: the new values where
                // given, the current ones otherwise.
                CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();

                if (szInput_NewVlanName != null)
                {
                    // The instance is edited in memory first; the edit reaches the provider only
                    // through SetObject, after ValidateUpdate passes.
                    Vlan.CimInstanceProperties["VLANName"].Value = szInput_NewVlanName;
                    MethodParams.Add(CimMethodParameter.Create("VLANName", szInput_NewVlanName,
                                            CimFlags.In));
                }
                else
                {
                    MethodParams.Add(CimMethodParameter.Create("VLANName", Vlan.CimInstanceProperties["VLANName"].Value,
                                            CimFlags.In));
                }
                if (Input_NewVLANID != null)
                {
                    // Example: 10 and "10" both give 10. A value Convert cannot parse throws here,
                    // before the try, so it ends the cmdlet instead of becoming a per-VLAN error.
                    Int64 newId = Convert.ToInt64(Input_NewVLANID);

                    Vlan.CimInstanceProperties["VLANNumber"].Value = newId;
                    MethodParams.Add(CimMethodParameter.Create("VLANNumber", newId, CimFlags.In));
                }
                else
                {
                    // Convert.ToInt64 accepts whichever numeric type the stored property holds,
                    // matching the Int64 used for a new id.
                    MethodParams.Add(CimMethodParameter.Create("VLANNumber", Convert.ToInt64(Vlan.CimInstanceProperties["VLANNumber"].Value), 
                                            CimFlags.In));
                }
                try
                {
                    // ValidateUpdate is invoked on the VLAN instance itself; a stop message jumps
                    // to the catch through the empty exception.
                    ThirdPartyError = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(Vlan, "ValidateUpdate", MethodParams));
                    if (ThirdPartyError != null)
                        throw new Exception("");
                       
                    IntelNetQueryObject.SetObject(Vlan);
                    // Re-read after saving so the output shows the provider's state rather than
                    // the local edit.
                    CimInstance updatedVlan = IntelNetQueryObject.GetUpdatedObject(Vlan);
                    ModifiedVlanList.Add(updatedVlan);
                }
                catch
                {
                    // When validation refused the change, the stop message's MessageText becomes
                    // the error text; any other exception gets the generic FailedToModifyVlan
                    // message.
                    if (ThirdPartyError != null)
                        WriteError(new ErrorRecord(new Exception(ThirdPartyError.CimInstanceProperties["MessageText"].Value.ToString()),
                                   OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Vlan));
                    else
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToModifyVlan),
                                   OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Vlan));
                }
                finally
                {
                    // Runs after each VLAN, whether the update succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }

        }
        protected override void EndProcessing()
        {
            // Output waits until all input is processed, so nothing is written if a later record
            // throws a terminating exception.
            foreach (CimInstance Vlan in ModifiedVlanList)
                WriteObject(Vlan, true);
        }
        /// <summary>
        ///  Ensure pipeline exclusives ----> not both at the same time.
        ///  Ensure only one of the values is specified - but not both.
        ///  Will ensure that the NewVLANId or the NewName is spceified.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Will ensure that one of the 3 pipeline exclusives are specified.  Will return false if more than one is specified.
            if (!CommonCode.MutuallyExclusive(true, new Object[] { szInput_ParentName, moInput_Parent, Input_Piped_Vlans })) 
                throw new Exception(OutputMessages.InvalidParameterSet);
            
            // If the parent or name are specified, then you cannot use the vlanid
            if (szInput_ParentName != null || moInput_Parent != null)
            {
                if (!CommonCode.MutuallyExclusive(true, new Object[] { szInput_VLANID }))
                    throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // You must specify NewVLANID or NewName
            if (Input_NewVLANID == null && szInput_NewVlanName == null)
                throw new Exception(OutputMessages.InvalidParameterSet);
        }
        /// <summary>
        /// Checks for any parameter conflicts.  Sets the Vlan and parent list that will be working from.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // VlanList must be emptied because the piped path appends to it; without this, VLANs
            // from an earlier pipeline record would be updated again.
            ParentList.Clear();
            VlanList.Clear();
            
            // Called on every path; for piped VLANs both parent arguments are null.
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);
            if (szInput_ParentName != null || moInput_Parent != null)
            {
                String[] vlanIDString = null;

                // Null when VLANID is omitted, otherwise a one-element array holding that id.
                if (szInput_VLANID != null)
                    vlanIDString = new String[] { szInput_VLANID };

                VlanList = IntelNetQueryObject.GetVlans(ParentList, vlanIDString);
            }
            else
            {
                foreach (CimInstance Vlan in Input_Piped_Vlans)
                {
                    // Instances of any other class get a non-terminating error and are skipped,
                    // while the rest of the piped array is still processed.
                    if (!CommonCode.ValidateClass(Vlan, "IANet_VLAN"))
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")),
                                                   OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                        continue;
                    }
                    else
                        VlanList.Add(Vlan);
                }
            }
        }
        #endregion

    }
}
