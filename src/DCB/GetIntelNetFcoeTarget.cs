/*
 * Implements the Get-IntelNetFcoeTarget cmdlet, which returns IANet_FCoETarget instances.
 * BeginProcessing checks admin rights and the FCoE install and opens a query object on
 * root\intelncs2. ProcessRecord then checks Name, Adapter and Port through MutuallyExclusive and
 * resolves adapters. For each FCoE-capable adapter it queries targets by DeviceID, optionally
 * narrowed by WorldWidePortName with like. Supplied Port objects then keep only targets whose Port
 * property equals a port's object path, duplicates are removed, and the result is streamed to the
 * pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PowerShell;
using Microsoft.Management.Infrastructure;
using System.Management.Automation;

namespace Intel.PowerShell.Network.DCB
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetFcoeTarget", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeTarget : PSCmdlet
    {
        /// <summary>
        /// Holds the WMI query object created in BeginProcessing. Every later query in this cmdlet
        /// goes through it.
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
        /// Pipeline binding makes ProcessRecord run once per piped input, and each run rebuilds
        /// AdapterList from scratch.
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

        private CimInstance[] _Port;
        private CimInstance[] Input_Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Port
        {
            get { return Input_Port; }
            set { Input_Port = value; }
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
                    // Without Name or Adapter, adapters that lack FCoE are passed over with no
                    // error. WriteError does not stop the loop.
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
                    // Null means WorldWidePortName was not given, because ValidateNotNullOrEmpty
                    // blocks null and empty arrays. Each value goes to WQLWhereFormat with the
                    // like operator.
                    if (szInput_WWPN != null)
                    {
                        WhereClause.WhereValueArrayProp = "WorldWidePortName";
                        WhereClause.WhereValueArray = szInput_WWPN;
                        WhereClause.WhereValueArrayOp = "like";
                    }
                    // Output holds all targets this adapter's query returned. The Port block below
                    // may narrow it.
                    Output.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoETarget", IntelNetQueryObject.WQLWhereFormat(WhereClause), -1));
                    // Filtering by Port is done in memory after the query. If no valid port of
                    // this adapter matches any target, Output becomes empty.
                    if (Input_Port != null)
                    {
                        List<CimInstance> TargetsWithPortFilter = new List<CimInstance>();
                        foreach (CimInstance Port in Input_Port)
                        {
                            // Ports failing the IANet_FCoEPort class check produce a
                            // non-terminating error that carries the whole Port array, and are
                            // skipped.
                            if (!CommonCode.ValidateClass(Port, "IANet_FCoEPort"))
                            {
                                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Port")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Port));
                                continue;
                            }
                            else if (Port.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                // Only ports sharing the adapter's DeviceID, compared without
                                // regard to case, are used. A target matches when its Port
                                // property equals the port's object path from GetObjectPath, also
                                // compared without regard to case.
                                List<CimInstance> TargetsFilteredByPort = new List<CimInstance>();
                                foreach (CimInstance Target in Output)
                                {
                                    if (Target.CimInstanceProperties["Port"].Value.ToString().Equals(IntelNetQueryObject.GetObjectPath(Port, true), StringComparison.OrdinalIgnoreCase))
                                    {
                                        TargetsFilteredByPort.Add(Target);
                                    }
                                }

                                // Skips targets already collected for an earlier port. For
                                // example, with targets T1 and T2 on port P and Port given as P,
                                // P, the first pass adds T1 and T2. The second finds the same
                                // instances again and contributes nothing.
                                List<CimInstance> FilterResults = new List<CimInstance>();
                                foreach (CimInstance T in TargetsFilteredByPort)
                                {
                                    if (!TargetsWithPortFilter.Contains(T))
                                    {
                                        FilterResults.Add(T);
                                    }
                                }
                                // The test is on the matched list, not the deduplicated one, so
                                // AddRange may receive an empty list. That adds nothing.
                                if (TargetsFilteredByPort.Count != 0)
                                {
                                    TargetsWithPortFilter.AddRange(FilterResults);
                                }
                            }
                        }
                        // The union of matches, in the order the ports were given, replaces the
                        // unfiltered result.
                        Output = TargetsWithPortFilter;
                    }


                    WriteObject(Output, true);
                }
            }
        }



        protected void CheckForConflictingParameters()
        {
            // Port is checked for exclusivity together with Name and Adapter. A false result
            // throws inside ProcessRecord and ends the cmdlet.
            bool OneParameterSetEntered = CommonCode.MutuallyExclusive(false, new object[] { szInput_Name, Input_Adapter, Input_Port });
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
