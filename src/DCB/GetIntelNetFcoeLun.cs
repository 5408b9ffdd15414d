/*
 * Implements the Get-IntelNetFcoeLun cmdlet, which returns IANet_FCoELun instances.
 * BeginProcessing checks administrator rights and the FCoE install and opens a query object on
 * root\intelncs2. Each ProcessRecord call passes Name, Adapter and Target to MutuallyExclusive,
 * resolves adapters, and queries LUNs per FCoE-capable adapter by DeviceID, optionally by exact
 * ID. When Target objects are given, the LUN list for each adapter is cut down to LUNs whose
 * Target path matches one of those targets. Duplicates are dropped before the list is written out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PowerShell;
using Microsoft.Management.Infrastructure;
using System.Management.Automation;

namespace Intel.PowerShell.Network.DCB
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetFcoeLun", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeLun : PSCmdlet
    {
        /// <summary>
        /// Assigned in BeginProcessing; ProcessRecord and SetCommonVariablesAndCheckForConflicts
        /// both use it, so they depend on BeginProcessing having run first.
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
        /// Binds from the pipeline, so ProcessRecord runs once per piped input and re-resolves
        /// AdapterList each time.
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

        private CimInstance[] _Target;
        private CimInstance[] Input_Target
        {
            get { return _Target; }
            set { _Target = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Target
        {
            get { return Input_Target; }
            set { Input_Target = value; }
        }

        private string[] _ID;
        private string[] szInput_ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] ID
        {
            get { return szInput_ID; }
            set { szInput_ID = value; }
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
                    // Adapters lacking FCoE produce an error only when the caller named them
                    // through Name or Adapter. Otherwise they are skipped quietly.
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
                    // Unlike the like filters used for names, ID values are compared with "=", so
                    // each supplied ID must match exactly.
                    if (szInput_ID != null)
                    {
                        WhereClause.WhereValueArrayProp = "ID";
                        WhereClause.WhereValueArray = szInput_ID;
                        WhereClause.WhereValueArrayOp = "=";
                    }
                    // Output starts as every LUN the query returns for this adapter. The Target
                    // block below may replace it.
                    Output.AddRange(IntelNetQueryObject.WQLSelectQuery("IANet_FCoELun", IntelNetQueryObject.WQLWhereFormat(WhereClause), -1));
                    // Target filtering happens after the WQL query and in memory. Once Target is
                    // given, Output ends up holding only LUNs that matched some target, and is
                    // empty if none matched.
                    if (Input_Target != null)
                    {
                        List<CimInstance> LunsWithTargetFilter = new List<CimInstance>();
                        foreach (CimInstance Target in Input_Target)
                        {
                            // A wrong-class object writes a non-terminating error and is skipped.
                            // The other targets are still processed.
                            if (!CommonCode.ValidateClass(Target, "IANet_FCoETarget"))
                            {
                                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Target")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Target));
                                continue;
                            }
                            else if (Target.CimInstanceProperties["DeviceID"].Value.ToString().Equals(Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                // Targets whose DeviceID differs from the current adapter's,
                                // compared without regard to case, contribute nothing for this
                                // adapter.
                                List<CimInstance> LunsFilteredbyTarget = new List<CimInstance>();
                                foreach (CimInstance Lun in Output)
                                {
                                    // A LUN matches when its Target property equals the target's
                                    // object path from GetObjectPath, compared without regard to
                                    // case.
                                    if (Lun.CimInstanceProperties["Target"].Value.ToString().Equals(IntelNetQueryObject.GetObjectPath(Target, true), StringComparison.OrdinalIgnoreCase))
                                    {
                                        LunsFilteredbyTarget.Add(Lun);
                                    }
                                }

                                // Drops LUNs already collected for an earlier target. For example,
                                // say Output holds LUNs A and B on target T1 and C on T2, and
                                // Target is T1, T1. The first T1 adds A and B. The second T1 finds
                                // the same A and B instances again, so FilterResults stays empty
                                // and the final list is A, B.
                                List<CimInstance> FilterResults = new List<CimInstance>();
                                foreach (CimInstance L in LunsFilteredbyTarget)
                                {
                                    if (!LunsWithTargetFilter.Contains(L))
                                    {
                                        FilterResults.Add(L);
                                    }
                                }
                                if (LunsFilteredbyTarget.Count != 0)
                                {
                                    LunsWithTargetFilter.AddRange(FilterResults);
                                }
                            }
                        }
                        // Replaces the unfiltered query result with the union of the matches, in
                        // the order the targets were given.
                        Output = LunsWithTargetFilter;
                    }


                    WriteObject(Output, true);
                }
            }
        }



        protected void CheckForConflictingParameters()
        {
            // Target is part of the exclusivity check together with Name and Adapter. A false
            // result throws and ends the cmdlet.
            bool OneParameterSetEntered = CommonCode.MutuallyExclusive(false, new object[] { szInput_Name, Input_Adapter, Input_Target });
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
