using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

using Intel.PowerShell.Network;


namespace Intel.PowerShell.Network.Adapter
{
    /// <summary>
    /// Each instance is one output row, for either one VMQ queue or one SR-IOV virtual function of
    /// an adapter.
    /// </summary>
    internal class VirtualizationStats
    {
        /// <summary>
        /// Description: Object containing all the class members that will make up the results of Get-IntelNetAdapterStatus -Status Virtualization
        /// </summary>
        public object AdapterName;
        public object Type;
        public object VportID;
        public object CPUID;
        public object RxPackets;
        public object TxPackets;        
    }

    internal class DcbSetting
    {
        /// <summary>
        /// Description: Object containing all the class members that will make up the results of Get-IntelNetAdapterStatus -Status DCB
        /// </summary>
        public object Name;
        public object DisplayName;
        public object DisplayValue;
    }

    internal class AdapterStats
    {
        /// <summary>
        /// Description: Object containing all the class members that will make up the results of Get-IntelNetAdapterStatus
        /// </summary>
        public object Name;
        public object LinkStatus;
        public object MediaType;
        public object MediaTypeString;
        public object DeviceStatus;
        public object DeviceStatusString;
        public object Temperature;
        public object TemperatureString;
        public object EEE;
        public object EEEString;
    }


    //Summary: Powershell command should possess the noun: IntelNetAdapterStatus
    //Description: Gets the basic information of a particular adapter
    //input parameter
    //none
    //return parameter
    //Basic information of the adapters.
    [
        Cmdlet(VerbsCommon.Get, "IntelNetAdapterStatus", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)
    ]
    public class GetIntelNetAdapterStatus : PSCmdlet
    {
        // ***** CLASS VARIABLES *****
        private IntelNetWMIQuery IntelNetQueryObject;	// WMI Query Object

		/// <summary>
		/// Summary: Input Parameters for Cmdlet
		/// </summary>
		CimInstance[]   Input_Adapter;
        string[]        szInput_Name;
        string          szInput_Status;

        // *****  CLASS PROPERTIES *****
        // Request NIC(s) by CIM instance, typically fed from Get-IntelNetAdapter.  This parameter can accept an array of adapter objects via pipeline.
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter { get { return Input_Adapter; } set { Input_Adapter = value; } }

		/// <summary>
		/// Function : ParamSet_Name_AND_Pass : Request array of Intel NIC(s) via [string] description
		/// </summary>
		[Parameter( Mandatory=false, ValueFromPipeline=false)]
        [ValidateNotNullOrEmpty()]
		public string[] Name { get { return szInput_Name; } set { szInput_Name = value; } }

        // Request status by string, one of four provided options
        [Parameter(Mandatory = true, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("FCoE", "DCB", "Virtualization", "General")]
        public string Status { get { return szInput_Status; } set { szInput_Status = value; } }

        // ***** OVERRIDE FUNCTIONS ***

        /// <summary>
        /// Function : Override the BeginProcessing method to run the Administrator pre-check and set up the WMI query object
        /// </summary>
        protected override void BeginProcessing()
        {
            // check admin
            CommonCode.AdminCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2"); // Instantiate the WMI Query class

        } // end of BeginProcessing()
/// <summary>
        /// Function : Override the ProcessRecord method to process the cmdlet's functionality and write the resulting object to the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            // populate list of adapters to act on
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance TempAdapterInst in AdapterList)
            {
                // ValidateSet matches without regard to case by default, so "dcb" passes
                // validation. The value is upper-cased here so that it still hits a case label.
                switch (szInput_Status.ToUpper())
                {
                    case "FCOE":
                        FCoEStatus(TempAdapterInst);
                        break;
                    case "DCB":
                        DCBStatus(TempAdapterInst);
                        break;
                    case "VIRTUALIZATION":
                        VirtualizationStatus(TempAdapterInst);
                        break;
                    case "GENERAL":
                        AdapterStatus(TempAdapterInst);
                        break;
                }
            }
        } // End of ProcessRecord()

        /// <summary>
        /// Function : Shows the general status of a specified adapter
        /// </summary>
        protected void AdapterStatus(CimInstance Adapter)
        {
            AdapterStats AS = new AdapterStats();

            AS.Name = Adapter.CimInstanceProperties["Name"].Value;
            AS.LinkStatus = Adapter.CimInstanceProperties["SpeedString"].Value;
            AS.MediaType = Adapter.CimInstanceProperties["MediaType"].Value;
            AS.MediaTypeString = Adapter.CimInstanceProperties["MediaTypeString"].Value;
            AS.DeviceStatus = Adapter.CimInstanceProperties["DeviceStatus"].Value;
            AS.DeviceStatusString = Adapter.CimInstanceProperties["DeviceStatusString"].Value;
            AS.Temperature = Adapter.CimInstanceProperties["Temperature"].Value;
            AS.TemperatureString = Adapter.CimInstanceProperties["Temperaturestring"].Value;
            AS.EEE = Adapter.CimInstanceProperties["EEE"].Value;
            AS.EEEString = Adapter.CimInstanceProperties["EEEString"].Value;

            WriteObject(AS, true);
        } // End of AdapterStatus()
        /// <summary>
        /// Function : Shows the FCoE status for each FCoE adapter
        /// </summary>
        protected void FCoEStatus(CimInstance Adapter)
        {

            // The install check runs for every adapter, and it runs before the capability test.
            CommonCode.FCoEInstallCheck();

            // An adapter without FCoE raises an error only when the user named adapters, by Name
            // or through the pipeline. When all adapters are being listed, such an adapter is
            // skipped silently. The DCB and SR-IOV paths follow the same rule.
            if (CommonCode.IsCapabilityPresent(Adapter, Constants.SUPPORTS_FCOE) == false)
            {
                if ((szInput_Name != null) || (Input_Adapter != null))
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }

            // get FCoE information
            string WhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "DeviceID" }, new string[]{Adapter.CimInstanceProperties["DeviceID"].Value.ToString()}, new string[] { "=" }, null);
            CimInstance[] returnObject = IntelNetQueryObject.WQLSelectQuery("IANet_FCoEStatistics", WhereClause, -1);

            WriteObject(returnObject, true);
        } // End of FCoEStatus

        /// <summary>
        /// Function : Shows the DCB status for each DCB-Capable adapter
        /// </summary>
        protected void DCBStatus(CimInstance Adapter)
        {
            CommonCode.DCBInstallCheck();

            if (CommonCode.IsCapabilityPresent(Adapter, Constants.SUPPORTS_DCB) == false)
            {
                if ((szInput_Name != null) || (Input_Adapter != null))
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.DCBRequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }

            // get DCB information
            string WhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId","GroupId" }, new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.DCB_GROUP_ID }, new string[] { "=", "=" }, new string[] { "AND" });
            CimInstance[] returnObject = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", WhereClause, -1);

            // loop thru the results
            foreach (CimInstance tempInstance in returnObject)
            {
                DcbSetting DS = new DcbSetting();

                DS.Name = tempInstance.CimInstanceProperties["Name"].Value;
                DS.DisplayName = tempInstance.CimInstanceProperties["DisplayName"].Value;
                DS.DisplayValue = tempInstance.CimInstanceProperties["DisplayValue"].Value;

                WriteObject(DS, true);
            }
        } // End of DCBStatus

        /// <summary>
        /// Function : Shows the Virtualization status for each Virtualization-Capable adapter
        /// </summary>
        protected void VirtualizationStatus(CimInstance Adapter)
        {
	            
            // check if there is support for SR-IOV (Is option available)
            IntelNetWMIQuery.WhereObject tempWhereObj = new IntelNetWMIQuery.WhereObject();
            tempWhereObj.WhereProp = new string[] { "ParentId", "RegistryKeyword"};
            tempWhereObj.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), "*SRIOV"};
            tempWhereObj.WhereOp = new string[] { "=", "="};
            tempWhereObj.WhereComboOp = new string[] { "AND" };
			
            // A missing *SRIOV setting gives null here, and it is handled the same way as a
            // CurrentValue of "0": no virtualization rows are written for the adapter.
            CimInstance TempInstanceObject = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(tempWhereObj), -1));

            if ((TempInstanceObject == null) || (TempInstanceObject.CimInstanceProperties["CurrentValue"].Value.ToString() == "0"))
            {
                if ((szInput_Name != null) || (Input_Adapter != null))
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.SRIOVRequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                }
                return;
            }

            // set Where clause for our Virtualization status query
            string WhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId" }, new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() }, new string[] { "=" }, null);

            // get all adapter settings of this NIC
            CimInstance[] returnObject = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", WhereClause, -1);
            // The arrays start out empty, so a missing caption produces no rows instead of a null
            // reference.
            string[] QueueID = new string[0];
            string[] CPUID = new string[0];
            string[] RxPackets = new string[0];
            string[] TxPackets = new string[0];

            
            // VMQ variables
            foreach (CimInstance tempInstance in returnObject)
            {
                // If more than one setting carries this caption, the last one wins.
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_QueueID"))
                {
                    QueueID = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // QueueID
                }
            }
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_CPUID"))
                {
                    CPUID = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // CPUID
                }
            }            
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_RxPackets"))
                {
                    RxPackets = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // RxPackets
                }
            }
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_TxPackets"))
                {
                    TxPackets = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // TxPackets
                }
            }

            if (QueueID != null)
            {
                // CPUID, RxPackets and TxPackets are read at the same index as QueueID. Each must
                // therefore be at least as long as QueueID, or the indexing throws.
                for (int i = 0; i < QueueID.Length; i++)
                {
                    VirtualizationStats VmqStats  = new VirtualizationStats();
                    VmqStats.AdapterName = Adapter.CimInstanceProperties["Name"].Value; 
                    VmqStats.VportID = QueueID[i];
                    // An entry whose queue ID is "0" is labelled as the default queue rather than
                    // as VMQ.
                    if (VmqStats.VportID.Equals("0"))
                    {
                        VmqStats.Type = OutputMessages.Default;
                    }
                    else
                    {
                        VmqStats.Type = "VMQ";
                    }
                    VmqStats.CPUID = CPUID[i];
                    VmqStats.RxPackets = RxPackets[i];
                    VmqStats.TxPackets = TxPackets[i];

                    WriteObject(VmqStats, true);
                }
            }



            // SR-IOV specific variables
            string[] VfIndex = new string[0];
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_QueueID"))
                {
                    VfIndex = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // QueueID
                }
            }
            // The counters are reset so that VMQ values are never reused for SR-IOV rows when the
            // SR-IOV captions are absent.
            RxPackets = new string[0];
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_RxPackets"))
                {
                    RxPackets = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // RxPackets
                }
            }
            TxPackets = new string[0];
            foreach (CimInstance tempInstance in returnObject)
            {
                if (tempInstance.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_TxPackets"))
                {
                    TxPackets = (System.String[])tempInstance.CimInstanceProperties["CurrentValues"].Value; // TxPackets
                }
            }

            if (VfIndex != null)
            {
                // The loop starts at index 1, so the first SRIOV_QueueID entry is never written.
                // For example, {"0","1","2"} yields two rows, one for "1" and one for "2".
                for (int i = 1; i < VfIndex.Length; i++)
                {
                    VirtualizationStats SriovStats = new VirtualizationStats();
                    SriovStats.AdapterName = Adapter.CimInstanceProperties["Name"].Value;
                    SriovStats.VportID = VfIndex[i];
                    if (SriovStats.VportID.Equals("0"))
                    {
                        SriovStats.Type =  OutputMessages.Default;
                    }
                    else
                    {
                        SriovStats.Type = "SR-IOV";
                    }
                    // SR-IOV rows carry no per-queue CPU number, so a fixed "VCPU" label is shown.
                    SriovStats.CPUID = "VCPU";
                    SriovStats.RxPackets = RxPackets[i];
                    SriovStats.TxPackets = TxPackets[i];

                    WriteObject(SriovStats, true);
                }
            }
        }

        /// <summary>
        /// Function : Method to check for mutually exclusive parameters.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Name and Adapter cannot be used together.
            if (CommonCode.MutuallyExclusive(false, szInput_Name, Input_Adapter) == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }

        /// <summary>
        /// Function : Method to call before any ProcessRecord() so formal parameters can be checked and adapter lists can be made
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // make sure the right formal parameters where passed in
            CheckForConflictingParameters();

            // set list of Adapters to INPUT or ALL
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }

        // ***** VARIABLES *****
        List<CimInstance> AdapterList = new List<CimInstance>();

    }
} //namespace Intel.PowerShell.Network.Adapter
