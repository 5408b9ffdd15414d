/*
 * Implements the Get-IntelNetFcoePort cmdlet, which returns IANet_FCoEPort instances for
 * FCoE-capable adapters. Setup in BeginProcessing does the admin and FCoE install checks and
 * creates the root\intelncs2 query object. Each ProcessRecord call runs the Name/Adapter/Fabric
 * exclusivity check and rebuilds the adapter list. For each adapter it queries ports by DeviceID,
 * optionally narrowed by WorldWidePortName with like. Supplied Fabric objects then restrict the
 * ports in memory by FabricName, and the ports are written one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PowerShell;
using Microsoft.Management.Infrastructure;
using System.Management.Automation;

namespace Intel.PowerShell.Network.DCB
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetFcoePort", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoePort : PSCmdlet
    {
        /// <summary>
        /// Created once in BeginProcessing and reused for every adapter query and for resolving
        /// adapters in SetCommonVariablesAndCheckForConflicts.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject;
        List<CimInstance> AdapterList = new List<CimInstance>();
        private CimInstance[] _Adapter;
        private CimInstance[] Input_Adapter
        {
            get { return _Adapter; }
            set { _Adapter = value; }
        }

        /// <summary>
        /// Because this is pipeline-bound, the adapter list is resolved again on every
        /// ProcessRecord call. A null value means the parameter was not given, since
        /// ValidateNotNullOrEmpty rejects null and empty arrays.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return Input_Adapter; }
            set { Input_Adapter = value; }
        }

        private string[] _Name;
        private string[] szInput_Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        private string[] _WWPN;
        private string[] szInput_WWPN
        {
            get { return _WWPN; }
            set { _WWPN = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] WorldWidePortName
        {
            get { return szInput_WWPN; }
            set { szInput_WWPN = value; }
        }

        private CimInstance[] _Fabric;
        private CimInstance[] Input_Fabric
        {
            get { return _Fabric; }
            set { _Fabric = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Fabric
        {
            get { return Input_Fabric; }
            set { Input_Fabric = value; }
        }

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.FCoEInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();
            foreach (CimInstance Adapter in AdapterList)
            {
                if (!CommonCode.IsCapabilityPresent(Adapter, Constants.SUPPORTS_FCOE))
                {
                    // FCoERequired is reported only for adapters the caller selected explicitly.
                    // Unselected adapters without FCoE are skipped.
                    if (szInput_Name != null || Input_Adapter != null)
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    }
                }
                else
                {
                    List<CimInstance> Output = new List<CimInstance>();
                    IntelNetWMIQuery.WhereObject WhereClause = new IntelNetWMIQuery.WhereObject();
                    WhereClause.WhereProp = new string[] { "DeviceID" };
                    WhereClause.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() };
                    WhereClause.WhereOp = new string[] { "=" };
                    // The WorldWidePortName values are handed to WQLWhereFormat as an array filter
                    // with the like operator, alongside the DeviceID term.
                    if (szInput_WWPN != null)
                    {
                        WhereClause.WhereValueArrayProp = "WorldWidePortName";
                        WhereClause.WhereValueArray = szInput_WWPN;
                        WhereClause.WhereValueArrayOp = "like";
                    }
                    // Output holds every matching port of this adapter until the Fabric filter
                    // possibly replaces it.
                    Output.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoEPort", IntelNetQueryObject.WQLWhereFormat(WhereClause), -1));
                    // Once Fabric is given, only ports matched through a valid fabric of this same
                    // adapter survive. With no such fabric, Output becomes empty.
                    if (Input_Fabric != null)
                    {
                        List<CimInstance> PortsWithFabricFilter = new List<CimInstance>();
                        foreach (CimInstance Fabric in Input_Fabric)
                        {
                            // Objects that ValidateClass rejects as IANet_FCoEFabric write a
                            // non-terminating error and are skipped.
                            if (!CommonCode.ValidateClass(Fabric, "IANet_FCoEFabric"))
                            {
                                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Fabric")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Fabric));
                                continue;
                            }
                            else if (Fabric.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                // A fabric only applies when its DeviceID matches the current
                                // adapter's, without regard to case.
                                // GetObjectsByPropertyNameAndValue then picks ports from Output
                                // using the fabric's FabricName value.
                                CimInstance[] PortsFilteredByFabric = CommonCode.GetObjectsByPropertyNameAndValue(Output.ToArray(), "FabricName", Fabric.CimInstanceProperties["FabricName"].Value.ToString());
                                // Removes ports already taken for an earlier fabric. For example,
                                // with ports P1 and P2 on fabric F and Fabric given as F, F, the
                                // first pass adds P1 and P2. The second finds the same instances,
                                // so nothing new is added.
                                List<CimInstance> FilterResults = new List<CimInstance>();
                                foreach (CimInstance FilteredPort in PortsFilteredByFabric)
                                {
                                    if (!PortsWithFabricFilter.Contains(FilteredPort))
                                    {
                                        FilterResults.Add(FilteredPort);
                                    }
                                }
                                // Unlike the LUN and target cmdlets, this checks the deduplicated
                                // list, so an empty FilterResults skips AddRange altogether.
                                if (FilterResults.Count != 0)
                                {
                                    PortsWithFabricFilter.AddRange(FilterResults);
                                }
                            }
                        }
                        // The filtered union, in fabric order, becomes the output for this
                        // adapter.
                        Output = PortsWithFabricFilter;
                    }


                    WriteObject(Output, true);
                }
            }
        }



        protected void CheckForConflictingParameters()
        {
            // Fabric is mutually checked with Name and Adapter. A false result throws and ends the
            // cmdlet as a terminating error.
            bool OneParameterSetEntered = CommonCode.MutuallyExclusive(false, new object[] { szInput_Name, Input_Adapter, Input_Fabric });
            if (OneParameterSetEntered == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {

            CheckForConflictingParameters();
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }

    }
}
