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
    /// <para type="synopsis">Gets Jumbo Packet settings supported for VLAN(s) that are created on team(s) of adapters or physical adapter(s).</para>
    /// <para type="description">This cmdlet gets the setting of Jumbo Packets on specified VLAN Objects on the adapter or team of adapters. The VLAN(s) will apply to the 
    /// team or adapter to be used for all types of Virtual Functions - SR-IOV, VMQ, etc. You will be able to get access to the VLAN Jumbo Packet setting. The list of objects for input 
    /// to this setting can be passed on the command line along with the other parameter list, or from another command, or from the 'Get-IntelNetVlan' call.
    /// Execution performed as Get/Retrieval. No settings to be changed.</para>
    /// <example>
    /// <para>Get-IntelNetVLANJumboPacket</para>
    /// <para>Get all specified VLAN(s) and their current Jumbo Packet setting.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLANJumboPacket -ParentName "Team 1" -VLANID 15</para>
    /// <para>Gets the specified VLAN ID objects on the specified team name and get the Jumbo Packet setting</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLANJumboPacket -ParentName "Teaming Connection 1" -VLANID @(15, 16) </para>
    /// <para>Get multiple VLAN(s) on the specified team name and obtain the Jumbo Packet setting. </para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLANJumboPacket -ParentName @("Team 1", "Teaming Connection 2") -VLANID 15</para>
    /// <para>Get the specified VLAN(s) and the VLAN Jumbo Packet Setting.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLANJumboPacket -Parent $TeamInstance -VLANID 15</para>
    /// <para>Get the specified VLAN(s) and the VLAN Jumbo Packet Setting.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Get-IntelNetVLAN -VLANID 10</para>
    /// <para>Get access to the specified VLAN and get the Jumbo Packet setting on all team(s) in the system by 
    /// passing in all of the team objects from the Get-IntelNetTeam cmdlet.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam | Get-IntelNetVLAN | Get-IntelNetVLANJumboPacket</para>
    /// <para>Get the Jumbo Packet VLAN Setting on all team(s) in the system by passing in all of the teams that contain VLAN(s) that were enumerated from the Get-IntelNetVLAN cmdlet. This allows the user to pipe along the VLAN objects.</para>
    /// </example>
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Set-IntelNetVLANJumbopacket</para>
    /// <para type="link">(New-IntelNetVMFEX)</para>
    /// <para type="link">(Remove-IntelNetVMFEX)</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass",
        SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetVLANJumboPacket : PSCmdlet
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
        /// This holds the VLANs picked for the current record and is rebuilt on each ProcessRecord
        /// call.
        /// </summary>
        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> VLANs_to_getsettings = new List<CimInstance>();

        // =============================
        // PowerShell Parameters
        // =============================
        /// <summary>
        /// <para type="description">Specifies the input object containing the VLAN(s) of type IANet_VLAN on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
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
        /// <para type="description">Specifies the team name or adapter name to associate with the VLAN(s) to be queried.</para>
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
        /// <para type="description">Specifies the input object containing the parent(s) of type IANet_TeamOfAdapters or IANet_PhysicalAdapter on input. This allows for the cmdlet to be piped together into other cmdlets through Powershell</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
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
            // These checks run once, before any pipeline input is read.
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
            SetCommonVariablesAndCheckForConflicts();

            // Each VLAN's setting is written as soon as it is found. Unlike Set, the output is not
            // held back until EndProcessing.
            foreach (CimInstance moVlanInstanceSingle in VlanList)
            {
                // A VLAN's Jumbo Packet setting is the IANet_VLANSettingEnum whose ParentId equals
                // the VLAN's Name and whose Caption is "*JumboPacket". Settings at the hidden
                // expose level are left out. The same three-part filter is built in
                // SetIntelNetVLANJumboPacket and must stay in step with it.
                string whereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "Caption", "ExposeLevel" }, new string[] { moVlanInstanceSingle.CimInstanceProperties["Name"].Value.ToString(), "*JumboPacket", Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                CimInstance moVlanSettingInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLANSettingEnum", whereClause));
                
                WriteObject(moVlanSettingInstance, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            // ParentName, Parent and piped Vlan objects are alternative ways to pick VLANs, so
            // this check throws if they are combined.
            if (false == CommonCode.MutuallyExclusive(false, szInput_ParentName, moInput_Parent, Input_Piped_Vlans))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Check for un-acceptable parameter combinations.
            CheckForConflictingParameters();

            // Only the piped-Vlan branch appends to VlanList, and the other branches replace it.
            // Clearing keeps VLANs from an earlier piped record from being queried again.
            VlanList.Clear();
            ParentList.Clear();

            // Get the parent list if the name or object parameter is passed
            ParentList = IntelNetQueryObject.GetParentObject(this, true, szInput_ParentName, moInput_Parent);

            // If the cmdlet is NOT being used in the Vlan parameter set, use the built-in functionality in GetIntelVlan
            if (null != moInput_Parent || null != szInput_ParentName)
            {
                VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
            }
            // If so, validate the objects on input and add directly to the list
            else if (null != Input_Piped_Vlans)
            {
                foreach (CimInstance VlanInstanceSingle in Input_Piped_Vlans)
                {
                    // An object of another class is reported as a non-terminating error and
                    // skipped. The remaining piped VLANs are still queried.
                    if (false == CommonCode.ValidateClass(VlanInstanceSingle, "IANet_VLAN"))
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                        continue;
                    }

                    // Add to the list of VLANs to query
                    VlanList.Add(VlanInstanceSingle);
                }
            }
            // If none of the parameters, get all the available VLAN(s) on all the adapters
            // Use GetVlans to pull all of them.
            else
            {
                VlanList = IntelNetQueryObject.GetVlans(null, szInput_VLANIDs);
            }
        }
    }

    /// <summary>
    /// <para type="synopsis">Sets the Jumbo Packet settings on a given VLAN Object on the team of adapters or physical adapter.</para>
    /// <para type="description">This cmdlet enables Jumbo Packets on the VLAN Virtual Adapter. This must be created first through the 'Add-IntelNetVLAN' cmdlet command. You can set the Jumbo Packet on all VLANs, it varies based on the NIC. THE CHANGE IS IMMEDIATE! No binding options are allowed for the Jumbo Packet VLAN setting.
    /// The list of objects for input to the Set-IntelNetVLANJumboPacket Cmdlet can be passed on the command line along with the other parameter list, or from another command, or from the 'Get-IntelNetVlan' call.
    /// Execution performed as Set/Execution, you are changing the value to a new one.
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <para type="link">Get-IntelNetVLANJumbopacket</para>
    /// <para type="link">(New-IntelNetVMFEX)</para>
    /// <para type="link">(Remove-IntelNetVMFEX)</para>
    /// </para>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Team 1" | Get-IntelNetVLANJumboPacket | Set-IntelNetVLANJumboPacket -Reset</para>
    /// <para>Execute a reset on the Jumbo Packet setting on the specified Get-IntelNetVLAN object</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Teaming Connection 1" | Get-IntelNetVLANJumboPacket | Set-IntelNetVLANJumboPacket -DisplayValue "Jumbo 9K"</para>
    /// <para>Get the specified VLAN Object and set the display value to "Jumbo 9K". A string value must be used here.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Teaming Connection 1" | Get-IntelNetVLANJumboPacket | Set-IntelNetVLANJumboPacket -RegistryValue 9014 </para>
    /// <para>Get the specified VLAN Object and set the registry value (9014) directly</para>
    /// </example>
    /// <example>
    /// <para>$TeamInstance = Get-IntelNetTeam | select -First 1</para>
    /// <para>$VLANObjects = Get-IntelNetVlan -Parent $TeamInstance -VLANID 3</para>
    /// <para>Get-IntelNetVLANJumboPacket -Parent $TeamInstance -VLANID 3 | Set-IntelNetVLANJumboPacket -DisplayValue "Jumbo 9K"</para>
    /// <para>Set the 9k jumbo packet setting on the first team instance on the system.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetTeam -ParentName "Teaming Connection 1" | Get-IntelNetVLAN -VLANID 53 | Get-IntelNetVLANJumbopacket | Set-IntelNetVLANJumbopacket -DisplayValue "Jumbo 9K"</para>
    /// <para>Set the jumbo packet setting on the team instance.</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Teaming Connection 1" | Get-IntelNetVLANJumbopacket | Set-IntelNetVLANJumbopacket -DisplayValue $null</para>
    /// <para>Blank out the custom jumbo packet size setting on the adapter by passing $null into the RegistryValue, DisplayValue or Setting Parameter options</para>
    /// </example>
    /// <example>
    /// <para>Get-IntelNetVLAN -ParentName "Teaming Connection 1" -VLANID 53 | Get-IntelNetVLANJumboPacket | Set-IntelNetVLANJumboPacket -Reset</para>
    /// <para>Set the display value and set it to reset. Reset will default the display value to off and the underlying Registry setting to a 1.</para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass",
        SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetVLANJumboPacket : PSCmdlet
    {
        // =============================
        // Variable Declaration
        // =============================
        IntelNetWMIQuery IntelNetQueryObject;

        private CimInstance[] Input_Piped_VlanSettings;
        private string[] szInput_ParentName;
        private CimInstance[] moInput_Parent;
        private string szInput_DisplayValue;
        private object Input_CurrentValue;
        /// <summary>
        /// If the switch is not given, Reset stays off and the value path runs.
        /// </summary>
        private SwitchParameter bInput_Reset = new SwitchParameter(false);
        private string[] szInput_VLANIDs;

        /// <summary>
        /// This holds the setting instances to change for the current record. It is rebuilt on
        /// every ProcessRecord call.
        /// </summary>
        List<CimInstance> VlanJumboPacketList = new List<CimInstance>();
        List<CimInstance> ParentList = new List<CimInstance>();
        /// <summary>
        /// This collects the settings changed across all records, and EndProcessing writes them
        /// out. A setting that failed is not added.
        /// </summary>
        List<CimInstance> ModifiedSettingList = new List<CimInstance>();

        // =============================
        // PowerShell Parameters
        // =============================
        /// <summary>
        /// <para type="description">Specifies the input object containing the VLAN setting of type IANet_VLANSettingEnum on input. This can be obtained by performing a Get-IntelNetVlanJumboPacket call first.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Setting
        {
            get
            {
                return Input_Piped_VlanSettings;
            }
            set
            {
                Input_Piped_VlanSettings = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the team name or adapter name to associate with the VLAN(s).</para>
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
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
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

        /// <summary>
        /// <para type="description">Specifies the display value as supported by the setting</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayValue
        {
            get
            {
                return szInput_DisplayValue;
            }

            set
            {
                szInput_DisplayValue = value;
            }
        }

        /// <summary>
        /// <para type="description">Specifies the registry value as supported by the setting</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public object RegistryValue
        {
            get
            {
                return Input_CurrentValue;
            }

            set
            {
                Input_CurrentValue = value;
            }
        }

        /// <summary>
        /// <para type="description">Performs a reset operation on the setting. This causes the setting's registry value to be set to its default value. This is not valid on any setting which has no default value specified.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            get
            {
                return bInput_Reset;
            }

            set
            {
                bInput_Reset = value;
            }
        }

        // ======================================
        // Override begin processing section of the cmdlet
        // This code is run once at the beginning of the cmdlet
        // ======================================
        protected override void BeginProcessing()
        {
            // These checks run once, before any setting is read or changed.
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
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance VlanJumboPacketInstanceSingle in VlanJumboPacketList)
            {
                // This is reset for every setting so the catch block never reports the stop
                // message of an earlier setting.
                CimInstance moStopMessage = null;

                // CleanUp in the finally block runs after every setting, whether the change
                // succeeded or failed.
                try
                {
                    if (false == bInput_Reset)
                    {
                        // This is the reverse of the Get query. The setting's ParentID holds the
                        // Name of its IANet_VLAN, and validation is called on that VLAN rather
                        // than on the setting.
                        string whereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "Name" }, new string[] { VlanJumboPacketInstanceSingle.CimInstanceProperties["ParentID"].Value.ToString() }, new string[] { "=" }, null);
                        CimInstance moVlanInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLAN", whereClause));

                        CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                        CimMethodResult result = null;

                        // All three value properties are nulled before the one the user supplied
                        // is filled in below. SetObject then carries only that value, not the
                        // value read earlier from the instance.
                        VlanJumboPacketInstanceSingle.CimInstanceProperties["DisplayValue"].Value = null;
                        VlanJumboPacketInstanceSingle.CimInstanceProperties["CurrentValue"].Value = null;
                        VlanJumboPacketInstanceSingle.CimInstanceProperties["RegistryValue"].Value = null;

                        if (Input_CurrentValue != null)
                        {
                            // The value may arrive as a string or any number type, for example
                            // "9014" becomes 9014. A non-numeric or too-large value throws here
                            // and is reported by the catch block with the generic message, because
                            // moStopMessage is still null.
                            Int64 current_value = Convert.ToInt64(Input_CurrentValue);

                            methodParameters.Add(CimMethodParameter.Create("SettingName", "*JumboPacket", Microsoft.Management.Infrastructure.CimFlags.Parameter));
                            methodParameters.Add(CimMethodParameter.Create("Value", current_value, Microsoft.Management.Infrastructure.CimFlags.Parameter));
                            // A numeric value goes through ValidateSetting and a display string
                            // through ValidateSettingEx. Both check the value before the setting
                            // instance is changed.
                            result = IntelNetQueryObject.InvokeMethod(moVlanInstance, "ValidateSetting", methodParameters);

                            // Fill out the new instance information as the user expects
                            VlanJumboPacketInstanceSingle.CimInstanceProperties["CurrentValue"].Value = current_value;
                        }
                        else
                        {
                            methodParameters.Add(CimMethodParameter.Create("SettingName", "*JumboPacket", Microsoft.Management.Infrastructure.CimFlags.Parameter));
                            methodParameters.Add(CimMethodParameter.Create("DisplayValue", szInput_DisplayValue, Microsoft.Management.Infrastructure.CimFlags.Parameter));
                            result = IntelNetQueryObject.InvokeMethod(moVlanInstance, "ValidateSettingEx", methodParameters);

                            // Fill out the new instance information as the user expects
                            VlanJumboPacketInstanceSingle.CimInstanceProperties["DisplayValue"].Value = szInput_DisplayValue;
                        }

                        // A stop message from validation means the value is rejected. The empty
                        // exception only jumps to the catch block before SetObject runs, so
                        // nothing is written. moStopMessage must be assigned first, because the
                        // catch block uses it to choose the MessageText over the generic message.
                        moStopMessage = CommonCode.GetStopMessage(result);
                        if(null != moStopMessage)
                        {
                            throw new Exception();
                        }

                        // This is reached only when validation returned no stop message.
                        IntelNetQueryObject.SetObject(VlanJumboPacketInstanceSingle);
                    }
                    else
                    {
                        // Reset skips the lookup, the clearing and the validation. SetDefault is
                        // called on the setting instance itself.
                        IntelNetQueryObject.InvokeMethod(VlanJumboPacketInstanceSingle, "SetDefault", null);
                    }

                    // Collect the list of objects for output at the end of the cmdlet.
                    ModifiedSettingList.Add(VlanJumboPacketInstanceSingle);
                }
                catch
                {
                    // Every failure for one setting, whether from the query, the conversion,
                    // validation or the write, becomes a non-terminating error. The loop then goes
                    // on to the remaining settings.
                    if(null != moStopMessage)
                    {
                        WriteError(new ErrorRecord(new Exception((moStopMessage.CimInstanceProperties["MessageText"].Value).ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, VlanJumboPacketInstanceSingle));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToSetSettingForVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, VlanJumboPacketInstanceSingle));
                    }
                }
                finally
                {
                    // Clean up the created WMI Objects.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        /// <summary>
        /// Output is held back until all input has been processed. Each instance is passed through
        /// GetUpdatedObject rather than written as edited, because the edited copy has its other
        /// value properties set to null.
        /// </summary>
        protected override void EndProcessing()
        {
            // Iterate over all the modified default object instances in the list
            foreach (CimInstance OriginalInstance in ModifiedSettingList)
            {
                CimInstance CurrentInstance = IntelNetQueryObject.GetUpdatedObject(OriginalInstance);
                WriteObject(CurrentInstance, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            // Setting, ParentName and Parent are alternative ways to pick the settings to change.
            // This check throws if they are combined.
            if (false == CommonCode.MutuallyExclusive(true, szInput_ParentName, moInput_Parent, Input_Piped_VlanSettings))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // The switch is turned into a nullable bool so that an unset Reset counts as null,
            // like an absent RegistryValue or DisplayValue. A SwitchParameter left at false is
            // still a value and would otherwise look as if it had been given.
            bool? Reset = true ;

            if(false == bInput_Reset)
            {
                Reset = null;
            }

            // RegistryValue, DisplayValue and Reset are checked against each other here. This
            // decides which branch of ProcessRecord runs, so each setting is changed in only one
            // way per call.
            if(false == CommonCode.MutuallyExclusive(true, Input_CurrentValue, szInput_DisplayValue, Reset))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Check for un-acceptable parameter combinations.
            CheckForConflictingParameters();

            // ProcessRecord runs once per piped object and both branches below append to this
            // list. Without the clear, settings from earlier records would be changed again.
            VlanJumboPacketList.Clear();
            ParentList.Clear();

            // Get the parent list if the name or object parameter is passed
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);

            // If the cmdlet is NOT being used in the Setting parameter set, use the built-in functionality in GetIntelVlanJumboPacket to obtain the setting instances.
            if (null != szInput_ParentName || null != moInput_Parent)
            {
                // The settings are looked up one VLAN at a time. Each VLAN found for the given
                // parents and VLANID filter adds one setting instance.
                List<CimInstance> moVLANList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);

                foreach (CimInstance MoVlanInstance in moVLANList)
                {
                    // This is the same filter as in GetIntelNetVLANJumboPacket. It selects the
                    // visible "*JumboPacket" setting whose ParentId is this VLAN's Name.
                    string whereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "Caption", "ExposeLevel" }, new string[] { MoVlanInstance.CimInstanceProperties["Name"].Value.ToString(), "*JumboPacket", Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });

                    CimInstance MoJumboPacketInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLANSettingEnum", whereClause));

                    VlanJumboPacketList.Add(MoJumboPacketInstance);
                }
            }
            // Validate the JumboPacket setting instance object set on input
            else
            {
                // This is reached only when neither ParentName nor Parent was given, so the piped
                // Setting objects supply the instances.
                foreach(CimInstance moSettingInstanceLoop in Input_Piped_VlanSettings)
                {
                    // Only IANet_VLANSettingEnum instances are accepted. Others are reported and
                    // skipped without stopping the rest of the input.
                    if (false == CommonCode.ValidateClass(moSettingInstanceLoop, "IANet_VLANSettingEnum"))
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_VlanSettings));
                        continue;
                    }

                    VlanJumboPacketList.Add(moSettingInstanceLoop);
                }
            }
        }
    }
}
