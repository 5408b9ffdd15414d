using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

// ===============================================
// Intel PROSetDX Powershell Cmdlets Documentation
// ===============================================
// Expose functionality of PROSetDX through Powershell Command Line Interface
// The following Cmdlets are provided:
// Get-IntelNetVLAN
// Add-IntelNetVLAN
// Remove-IntelNetVLAN
// 
// Get-IntelNetVLANJumboPacket
// Set-IntelNetVLANJumboPacket
// ================================================

namespace Intel.PowerShell.Network.VLAN
{
    /// <summary>
    /// <para type="synopsis">Gets VLAN(s) that are created on team(s) of adapters or physical adapter(s).</para>
    /// <para type="description">This cmdlet gets all possible VLAN configurations for the NetQueue Maximum VFs setting on an adapter or team of adapters.
    /// The VLAN will apply to the team or adapter to be used for all types of Virtual Functions SR-IOV, VMQ, etc. 
    /// You will be able to get access to only the VLAN objects on the Team of Adapters or Adapters that are managed by PROSetDX. 
    /// Execution performed as Get/Retrieval. No settings to be changed.</para>
    /// <example>
    /// <para>Get-IntelNetVLAN</para>
    /// <para>Get VLAN(s) that are created on all team(s) of adapters and physical adapter(s) in the system that are managed by PROSetDX.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Team 1"</para>
    /// <para>Gets all VLAN(s) that are created on specified team name. This can be the team name or the underlying 
    /// physical adapter name.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Intel(R) Ethernet 10G 4P X550" -VLANID 10</para>
    /// <para>Gets the specified VLAN ID object on the specified team name. This can be the team name or the underlying 
    /// physical adapter name.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName @("Team1", "Team 2")</para>
    /// <para>Gets all VLAN(s) that are created on multiple specified team name(s). This can be the team name(s) 
    /// or underlying physical adapter name(s).</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Get-IntelNetVLAN -VLANID 10</para>
    /// <para>Gets the specifed VLAN ID on all team(s) in the system by passing in all of the team objects 
    /// from the Get-IntelNetTeam cmdlet.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Get-IntelNetVLAN</para>
    /// <para>Get VLAN(s) that are created on all team(s) of adapters and physical adapter(s) in the system that are managed by PROSetDX.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Get-IntelNetVLAN | Get-IntelNetVLANJumbopacket</para>
    /// <para>Get the Jumbo Packet VLAN Setting on all team(s) in the system by passing in all of the teams that contain VLAN(s) that were enumerated from the Get-IntelNetVLAN cmdlet. This allows the user to pipe along the VLAN objects.</para>
    /// </example>
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLANJumbopacket</para>
    /// <para type="link">Set-IntelNetVLANJumbopacket</para>
    /// <para type="link">(New-IntelNetVMFEX)</para>
    /// <para type="link">(Remove-IntelNetVMFEX)</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetVLAN", DefaultParameterSetName = "NameAndPass",
        SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetVlan : PSCmdlet
    {
        // =============================
        // Variable Declaration
        // =============================
        IntelNetWMIQuery IntelNetQueryObject;

        private string[] szInput_ParentName;
        private CimInstance[] Input_Parent;
        private string[] szInput_VLANIDs;

        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();

        // =============================
        // PowerShell Parameters
        // =============================
        /// <summary>
        /// <para type="description">Specifies the team name or adapter name associated with the VLAN(s).</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] ParentName
        {
            get
            {
                return szInput_ParentName;
            }

            set
            {
                szInput_ParentName = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the input object containing the team(s) on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            get
            {
                return Input_Parent;
            }

            set
            {
                Input_Parent = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the VLAN ID(s) as an integer from 1 to 4094. Multiple VLAN's can be created at a time. </para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] VLANID
        {
            get
            {
                return szInput_VLANIDs;
            }

            set
            {
                szInput_VLANIDs = value;
            }
        }

        // ======================================
        // Override begin processing section of the cmdlet
        // This code is run once at the beginning of the cmdlet
        // ======================================
        protected override void BeginProcessing()
        {
            // Admin rights and the ANS install are checked once per invocation, before any WMI
            // namespace is opened.
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();

            // Create WMI Query instance at beginning of cmdlet execution
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        // ======================================================
        // Override method. This code is run for each object piped into the cmdlet
        // ======================================================
        protected override void ProcessRecord()
        {
            // This runs for every pipeline record. A plain exception thrown from ProcessRecord
            // stops the whole cmdlet instead of writing a per-record error.
            CheckForConflictingParameters();

            // Execute common commands and code for validation.
            ParentList = IntelNetQueryObject.GetParentObject(this, true, szInput_ParentName, Input_Parent);

            // When neither ParentName nor Parent is given, GetVlans runs on whatever parent list
            // was resolved, which lists VLANs on all parents. When a parent was given but none
            // resolved, nothing is written.
            if ((null == szInput_ParentName && null == Input_Parent) || 0 != ParentList.Count)
            {
                VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
                // Passing true enumerates the list, so each VLAN reaches the pipeline as a
                // separate object rather than as one list.
                WriteObject(VlanList, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            // ParentName and Parent are both optional on this cmdlet, so the exclusivity rule is
            // enforced here instead of through parameter sets.
            if (false == CommonCode.MutuallyExclusive(false, szInput_ParentName, Input_Parent))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
    }

    /// <summary>
    /// <para type="synopsis">Creates VLAN(s) on team(s) of adapters or physical adapter(s) on the server.</para>
    /// <para type="description">This cmdlet creates new VLAN(s) for the NetQueue Maximum VFs setting on an adapter or team of adapters. The VLAN(s) will apply to the 
    /// team or adapter to be used for all types of Virtual Functions - SR-IOV, VMQ, VMFex, etc. You can create multiple VLANs (a range of VLANs) per call by passing in 
    /// multiple values to the VLANID parameter. You will be able to create the VLAN objects on the Team of Adapters or Adapters that are managed by PROSetDX. No binding to be 
    /// changed for DCB_VNIC. Execution performed as Create/Provisioning.
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLANJumbopacket</para>
    /// <para type="link">Set-IntelNetVLANJumbopacket</para>
    /// <para type="link">(New-IntelNetVMFEX)</para>
    /// </para>
    /// <para type="link">(Remove-IntelNetVMFEX)</para>
    /// <example>
    /// <para>Add-IntelNetVLAN -ParentName "Team 1" -VLANID 15</para>
    /// <para>Create a VLAN on the specified team name. This can be the team name or the underlying 
    /// physical adapter name.</para>
    /// </example>
    /// <example>
    /// <para>Add-IntelNetVLAN -ParentName "Teaming Connection 1" -VLANID @(15, 16) </para>
    /// <para>Create multiple VLAN(s) on the specified team name. This can be the team name or the underlying 
    /// physical adapter name.</para>
    /// </example>
    /// <example>
    /// <para>Add-IntelNetVLAN -ParentName @("Team 1", "Teaming Connection 2") -VLANID 15</para>
    /// <para>Create VLAN(s) on multiple teams by specifying multiple team name(s). This can be the team name 
    /// or the underlying physical adapter name</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Add-IntelNetVLAN -VLANID 15</para>
    /// <para>Create a single VLAN on all team(s) in the system by passing in all of the team objects from the Get-IntelNetTeam cmdlet.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Add-IntelNetVLAN -VLANID @(8, 9, 10)</para>
    /// <para>Create VLAN(s) on all team(s) in the system by passing in all of the team objects from the Get-IntelNetTeam cmdlet.</para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "IntelNetVLAN", DefaultParameterSetName = "ParentName",
        SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class AddIntelNetVlan : PSCmdlet
    {
        // =============================
        // Variable Declaration
        // =============================
        IntelNetWMIQuery IntelNetQueryObject;

        private string[] szInput_ParentName;
        private CimInstance[] Input_Parent;
        private string[] szInput_VLANIDs;

        private List<CimInstance> ParentList = new List<CimInstance>();
        /// <summary>
        /// Collects created VLANs across all ProcessRecord calls; it is emptied only when the
        /// cmdlet instance ends.
        /// </summary>
        private List<CimInstance> NewVlanList = new List<CimInstance>();

        // =============================
        // PowerShell Parameters
        // =============================

        /// <summary>
        /// <para type="description">Specifies the team name or adapter name to associate with the VLAN(s) to be created.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty()]
        public string[] ParentName
        {
            get
            {
                return szInput_ParentName;
            }

            set
            {
                szInput_ParentName = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the input object containing the parent(s) of type IANet_TeamOfAdapters or IANet_PhysicalAdapter on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            get
            {
                return Input_Parent;
            }

            set
            {
                Input_Parent = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the VLAN ID(s) as an integer from 1 to 4094. Multiple VLAN's can be created at a time. </para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Parent")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]

        [ValidateNotNullOrEmpty()]
        public string[] VLANID
        {
            get
            {
                return szInput_VLANIDs;
            }

            set
            {
                szInput_VLANIDs = value;
            }
        }

        // ======================================
        // Override begin processing section of the cmdlet
        // This code is run once at the beginning of the cmdlet
        // ======================================
        protected override void BeginProcessing()
        {
            // Both checks run before the WMI query object exists, so a failing check stops the
            // cmdlet before any adapter is touched.
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();

            // Create WMI Query instance at beginning of cmdlet execution
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        // ======================================================
        // Override method. This code is run for each object piped into the cmdlet
        // ======================================================
        protected override void ProcessRecord()
        {
            // Execute common commands and code for validation.
            SetCommonVariables();

            // VLANID is mandatory and validated as not empty, so index 0 always exists. The IDs
            // are comma-joined into one string that is sent unchanged to every parent, so @(8, 9,
            // 10) becomes "8,9,10".
            string szVlansOnCmd = szInput_VLANIDs[0];
            for (int i = 1; i < szInput_VLANIDs.Length; i++)
            {
                szVlansOnCmd += ",";
                szVlansOnCmd += szInput_VLANIDs[i];
            }

            // Iterate over all the objects on input from the parameter or from the pipeline
            foreach (CimInstance ParentObjectSingle in ParentList)
            {
                CimInstance moAdapterObject = null;
                CimInstance moServiceInstance = null;
                CimInstance moStopMessage = null;
                CimMethodParametersCollection methodParameters = null;

                try
                {
                    methodParameters = new CimMethodParametersCollection();
                    // VLANNumbers holds the comma-joined IDs built above. The Name value is passed
                    // only to ValidateCreateVLAN.
                    methodParameters.Add(CimMethodParameter.Create("VLANNumbers", szVlansOnCmd, Microsoft.Management.Infrastructure.CimFlags.Parameter));
                    methodParameters.Add(CimMethodParameter.Create("Name", "AutoGenerateVlanNames", Microsoft.Management.Infrastructure.CimFlags.Parameter));

                    // Teams and physical adapters follow different paths. For a team, the logical
                    // ethernet adapter whose DeviceID equals the team's Name is looked up, and
                    // validation runs on that adapter's VLAN service. For a physical adapter,
                    // validation runs on the adapter itself before its service is fetched.
                    if (true == CommonCode.ValidateClass(ParentObjectSingle, "IANet_TeamOfAdapters"))
                    {
                        // Builds a WQL where clause of the form DeviceID = team Name. For example,
                        // a team named "Team 1" selects the IANet_LogicalEthernetAdapter whose
                        // DeviceID is "Team 1".
                        string keyMatchString = IntelNetQueryObject.WQLWhereFormat(new string[] { "DeviceID"}, new string[] { ParentObjectSingle.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "="});
                        moAdapterObject = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_LogicalEthernetAdapter", keyMatchString));

                        CimInstance[] associationList = IntelNetQueryObject.AssociationQuery(moAdapterObject, "IANet_802dot1QVLANService");
                        moServiceInstance = CommonCode.First(associationList);
                        {
                            // An empty association list means the adapter has no 802.1Q VLAN
                            // service. The bare exception only routes control to the catch block,
                            // which reports FailedToAddVlan because no stop message was set.
                            if (0 == associationList.Length)
                            {
                                // These bare exceptions carry no text of their own. The catch
                                // block chooses the message from moStopMessage.
                                throw new Exception();
                            }
                        }

                        // ValidateCreateVLAN receives the full comma-joined ID list and the
                        // AutoGenerateVlanNames name. A non-null stop message means the provider
                        // rejected the request, and its MessageText becomes the reported error.
                        moStopMessage = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(moServiceInstance, "ValidateCreateVLAN", methodParameters));

                        if (null != moStopMessage)
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        // Physical Adapter case
                        moAdapterObject = ParentObjectSingle;
                        moStopMessage = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(moAdapterObject, "ValidateCreateVLAN", methodParameters));

                        if(null != moStopMessage)
                        {
                            // moStopMessage is set here, so the catch block reports the provider's
                            // MessageText instead of the generic failure.
                            throw new Exception();
                        }

                        CimInstance[] associationList = IntelNetQueryObject.AssociationQuery(moAdapterObject, "IANet_802dot1QVLANService");
                        moServiceInstance = CommonCode.First(associationList);
                        {
                            if (0 == associationList.Length)
                            {
                                throw new Exception();
                            }
                        }
                    }

                    // The create call takes only VLANNumbers, so the validation collection, which
                    // also carries the Name value, is disposed and rebuilt rather than reused. The
                    // finally block disposes whichever collection is current.
                    methodParameters.Dispose();
                    methodParameters = new CimMethodParametersCollection();
                    methodParameters.Add(CimMethodParameter.Create("VLANNumbers", szVlansOnCmd, Microsoft.Management.Infrastructure.CimFlags.Parameter));
                    // CreateMultipleVLANs returns the new VLANs as the VLANpath out parameter.
                    // They are cast to CimInstance[] and re-read through GetUpdatedObject, so the
                    // objects written later carry current property values.
                    CimInstance[] CreateVlanResult = (CimInstance[])(IntelNetQueryObject.InvokeMethod(moServiceInstance, "CreateMultipleVLANs", methodParameters)).OutParameters["VLANpath"].Value;

                    foreach (CimInstance moVlanInstanceLoop in CreateVlanResult)
                    {
                        NewVlanList.Add(IntelNetQueryObject.GetUpdatedObject(moVlanInstanceLoop));
                    }
                }
                catch
                {
                    if(null != moStopMessage)
                    {
                        // The provider's own MessageText is surfaced so the user sees why
                        // validation refused the VLANs.
                        WriteError(new ErrorRecord(new Exception((moStopMessage.CimInstanceProperties["MessageText"].Value).ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapterObject));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToAddVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapterObject));
                    }
                }
                
                finally
                {
                    if (null != methodParameters)
                    {
                        methodParameters.Dispose();
                    }
                    // WMI objects created for this parent are released whether the parent
                    // succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        /// <summary>
        /// New VLANs from every pipeline record are collected in NewVlanList and written only here.
        /// If the pipeline is stopped early, none are output even though they were already created.
        /// </summary>
        protected override void EndProcessing()
        {
            foreach(CimInstance moNewVlanObject in NewVlanList)
            {
                WriteObject(moNewVlanObject, true);
            }
        }

        // Common setup code for ProcessRecord() method
        protected void SetCommonVariables()
        {
            ParentList.Clear();

            // The list is replaced on each record, so only the parents from the current pipeline
            // object are processed. Passing false here, unlike the Get cmdlet, is what
            // distinguishes this lookup.
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, Input_Parent);
        }
    }

    /// <summary>
    /// <para type="synopsis">Removes a specified VLAN associated with the team of adapters or physical adapter on the server.</para>
    /// <para type="description">This cmdlet removes the VLAN binding to the NetQueue Maximum VFs setting on an adapter or team of adapters. You can remove based on the parameter list of 
    /// ParentName, VLANID or an array of input objects. If a VLANID passed on the command line that does not exist, it is ignored. You will be able to remove the VLAN objects on the team 
    /// of adapters or adapter that are managed by PROSetDX. Execution performed as Remove/Destroy.
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLANJumbopacket</para>
    /// <para type="link">Set-IntelNetVLANJumbopacket</para>
    /// <para type="link">(Remove-IntelNetVMFEX)</para>
    /// </para>
    /// <example>
    /// <para>Remove-IntelNetVLAN -ParentName "Team 1" -VLANID 15</para>
    /// <para>Remove the specified VLAN on the specified team name. This can be the team name or the underlying 
    /// physical adapter name.</para>
    /// </example>
    /// <example>
    /// <para>Remove-IntelNetVLAN -ParentName "Teaming Connection 1" -VLANID @(15, 16)</para>
    /// <para>Remove multiple VLAN(s) on the specified team name. This can be the team name or the underlying 
    /// physical adapter name. The parameter takes an array of values.</para>
    /// </example>
    /// <example>
    /// <para>Remove-IntelNetVLAN -ParentName @("Team 1", "Teaming Connection 2") -VLANID 15</para>
    /// <para>Remove one VLAN ID on multiple teams. This can be the team name or the underlying 
    /// physical adapter name. The parameter takes an array of values.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam -ParentName "Teaming Connection 1" | Remove-IntelNetVLAN -VLANID 53</para>
    /// <para>Remove one VLAN on the team.</para>
    /// </example>
    /// <example>
    /// <para>Remove-IntelNetVLAN -ParentName "Teaming Connection 1" -VLANID @(15, 16)</para>
    /// <para>Remove multiple VLAN(s) on the team of adapters.</para>
    /// </example>
    /// 
    /// <example>
    /// <para>Get-IntelNetTeam | Remove-IntelNetVLAN -VLANID 3</para>
    /// <para>Remove a specific VLAN ID on all team(s) in the system by passing in all of the team objects from the Get-IntelNetTeam cmdlet.</para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "IntelNetVLAN", DefaultParameterSetName = "ParentName",
        SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class RemoveIntelNetVlan : PSCmdlet
    {
        // =============================
        // Variable Declaration
        // =============================
        IntelNetWMIQuery IntelNetQueryObject;

        private CimInstance[] Input_Piped_Vlans;
        private string[] szInput_ParentName;
        private CimInstance[] moInput_Parent;
        private string[] szInput_VLANIDs;

        /// <summary>
        /// VLANs queued for removal across all records; they are consumed only in EndProcessing.
        /// </summary>
        private List<CimInstance> RemoveVlanArray = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();

        // =============================
        // PowerShell Parameters
        // =============================
        /// <summary>
        /// <para type="description">Specifies the input object containing the VLAN(s) of type IANet_VLAN on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Vlan")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Vlan
        {
            get
            {
                return Input_Piped_Vlans;
            }
            set
            {
                Input_Piped_Vlans = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the team name or adapter name for VLAN(s) for removal.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty()]
        public string[] ParentName
        {
            get
            {
                return szInput_ParentName;
            }

            set
            {
                szInput_ParentName = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the input object containing the team(s) on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            get
            {
                return moInput_Parent;
            }

            set
            {
                moInput_Parent = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the VLAN ID(s) as an integer from 1 to 4094 for removal.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Parent")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty()]
        public string[] VLANID
        {
            get
            {
                return szInput_VLANIDs;
            }

            set
            {
                szInput_VLANIDs = value;
            }
        }

        // ======================================
        // Override begin processing section of the cmdlet
        // This code is run once at the beginning of the cmdlet
        // ======================================
        protected override void BeginProcessing()
        {
            // Both checks run before the WMI query object exists, so a failing check stops the
            // cmdlet before anything is queued or removed.
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();

            // Create WMI Query instance at beginning of cmdlet execution
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        // ======================================================
        // Override method. This code is run for each object piped into the cmdlet
        // ======================================================
        protected override void ProcessRecord()
        {
            // Execute common commands and code for validation.
            SetCommonVariables();

            // If the cmdlet is NOT being used in the Vlan parameter set, use the built-in functionality in GetIntelVlan
            if (null != moInput_Parent || null != szInput_ParentName)
            {
                // Matching VLANs are only queued here and removed in EndProcessing. Across several
                // piped parents the queue grows; it is never cleared.
                RemoveVlanArray.AddRange(IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs));
            }
            // If so, validate the objects on input and add directly to the removal list
            else
            {
                // In the Vlan parameter set the parent inputs are null, and this array holds the
                // piped VLAN objects for the current record.
                foreach (CimInstance VlanInstanceSingle in Input_Piped_Vlans)
                {
                    // Only IANet_VLAN instances are queued. Any other object writes a
                    // non-terminating error and is skipped, and the whole input array is reported
                    // as the target.
                    if (false == CommonCode.ValidateClass(VlanInstanceSingle, "IANet_VLAN"))
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                        continue;
                    }

                    // Add to the list of objects to remove
                    RemoveVlanArray.Add(VlanInstanceSingle);
                }
            }
        }

        protected override void EndProcessing()
        {
            // Nothing is removed until all input has been read. If the pipeline is stopped before
            // EndProcessing, no VLAN is removed. The queue is not de-duplicated, so a VLAN matched
            // twice is attempted twice.
            foreach (CimInstance VlanSingle in RemoveVlanArray)
            {
                // Try to remove the object and do the operation.
                // catch if unable to remove the object - as there is nothing
                // to remove. In this case, continues on with the next object.
                try
                {
                     IntelNetQueryObject.RemoveObject(VlanSingle);
                }
                catch
                {
                    // A failed removal writes a non-terminating error, and the loop continues with
                    // the remaining VLANs.
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                }
                // Clean up the created WMI Objects.
                finally
                {
                    // WMI objects are released after every removal attempt, whether it succeeded
                    // or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }
        // Common setup code for ProcessRecord() method
        protected void SetCommonVariables()
        {
            ParentList.Clear();

            // The list is replaced on each record, so GetVlans in ProcessRecord only sees the
            // parents from the current pipeline object.
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);
        }
    }
}
