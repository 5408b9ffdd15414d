/*
 * Implements the Get-IntelNetFcoeFabric cmdlet, which returns IANet_FCoEFabric instances from the
 * root\intelncs2 namespace. BeginProcessing runs the administrator and FCoE install checks and
 * creates the query object. Each ProcessRecord call then validates Name and Adapter, rebuilds the
 * adapter list, and runs one WQL select per FCoE-capable adapter. That select is keyed by the
 * adapter's DeviceID and can be narrowed by FabricName, and its results are streamed one instance
 * at a time.
 */
using System;
using System.Collections.Generic;
using Intel.PowerShell;
using Microsoft.Management.Infrastructure;
using System.Management.Automation;

namespace Intel.PowerShell.Network.DCB
{
    [CmdletAttribute(VerbsCommon.Get, "IntelNetFcoeFabric", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeFabric : PSCmdlet
    {
        private IntelNetWMIQuery IntelNetQueryObject;
        List<CimInstance> AdapterList = new List<CimInstance>();
        private CimInstance[] _Adapter;
        private CimInstance[] Input_Adapter
        {
            get { return _Adapter; }
            set { _Adapter = value; }
        }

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

        private string[] _FabricName;
        private string[] szInput_FabricName
        {
            get { return _FabricName; }
            set { _FabricName = value; }
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] FabricName
        {
            get { return szInput_FabricName; }
            set { szInput_FabricName = value; }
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
                    // Only adapters the caller chose by Name or Adapter raise FCoERequired. When
                    // neither was given, adapters without FCoE are skipped without an error.
                    // WriteError is non-terminating, so the loop goes on to the next adapter.
                    if (szInput_Name != null || Input_Adapter != null)
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                    }
                }
                else
                {
                    // The DeviceID = adapter DeviceID term limits each query to fabrics that
                    // belong to the current adapter.
                    IntelNetWMIQuery.WhereObject WhereClause = new IntelNetWMIQuery.WhereObject();
                    WhereClause.WhereProp = new string[] { "DeviceID" };
                    WhereClause.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() };
                    WhereClause.WhereOp = new string[] { "=" };
                    // ValidateNotNullOrEmpty rejects an empty array at binding, so null here means
                    // FabricName was not supplied. The whole array goes to WQLWhereFormat as a
                    // second filter using like.
                    if (szInput_FabricName != null)
                    {
                        WhereClause.WhereValueArrayProp = "FabricName";
                        WhereClause.WhereValueArray = szInput_FabricName;
                        WhereClause.WhereValueArrayOp = "like";
                    }
                    // Passing true to WriteObject enumerates the returned array, so each fabric is
                    // emitted as its own object rather than as one array.
                    CimInstance[] output = IntelNetQueryObject.WQLSelectQuery("IANet_FCoEFabric", IntelNetQueryObject.WQLWhereFormat(WhereClause), -1);
                    WriteObject(output, true);
                }

            }
        }

        /// <summary>
        /// A false result from MutuallyExclusive throws a plain Exception. Because it is thrown
        /// inside ProcessRecord, it stops the cmdlet instead of being reported per adapter.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            bool OneParameterSetEntered = CommonCode.MutuallyExclusive(false, new object[] { szInput_Name, Input_Adapter });
            if (OneParameterSetEntered == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>
        /// Must run before the adapter loop. It validates the parameters first, then replaces
        /// AdapterList with whatever GetAdapterObjects resolves from Name and Adapter.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {

            CheckForConflictingParameters();
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }

    }
}
