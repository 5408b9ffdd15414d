/*
 * Cmdlets that create and delete FCoE virtual ports on Intel adapters by calling CIM methods on
 * each adapter's associated IANet_FCoEHBA instance. Both check admin rights and FCoE installation
 * in BeginProcessing; on each ProcessRecord they validate parameter combinations, resolve
 * adapters, skip those lacking the FCoE capability, and make one method call per world wide port
 * name. Failures for a single port are written as non-terminating errors, so the remaining ports
 * and adapters still run. Add collects created ports across all records and writes them only in
 * EndProcessing; Remove writes no output objects.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    [Cmdlet(VerbsCommon.Add, "IntelNetFcoeVirtualPort", DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None, SupportsShouldProcess = false)]
    public class AddIntelNetFcoeVirtualPort : PSCmdlet
    {
        #region Variables
        private IntelNetWMIQuery IntelNetQueryObject;

        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Rebuilt on each ProcessRecord call, either from the given names or as a single Generate
        /// entry.
        /// </summary>
        private List<string> WWPNList = new List<string>();
        /// <summary>
        /// Never cleared, so it accumulates across all ProcessRecord calls and is written once in
        /// EndProcessing.
        /// </summary>
        private List<CimInstance> NewPortList = new List<CimInstance>();
        #endregion

        #region Cmdlet Input
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter { get { return Input_Adapter; } set { Input_Adapter = value; } }
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name { get { return szInput_Name; } set { szInput_Name = value; } }
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] WorldWidePortName { get { return szInput_WWPN; } set { szInput_WWPN = value; } }
        /// <summary>
        /// Only feeds the conflict check; the port list is chosen by whether WorldWidePortName is
        /// null, not by this switch.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Generate { get { return bInput_Generate; } set { bInput_Generate = value; } }

        private CimInstance[] Input_Adapter;
        private string[] szInput_Name;
        private string[] szInput_WWPN;
        private SwitchParameter bInput_Generate = false;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.FCoEInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");           
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance thisAdapter in AdapterList)
            {
                // An adapter without FCoE support gets an error and is skipped, while the other
                // adapters still run.
                if (!CommonCode.IsCapabilityPresent(thisAdapter, Constants.SUPPORTS_FCOE))
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));
                    continue;
                }

                // The create method is invoked on the HBA instance associated with the adapter,
                // not on the adapter itself.
                CimInstance HbaInstance = CommonCode.First(IntelNetQueryObject.AssociationQuery(thisAdapter, "IANet_FCoEHBA"));

                // When no WorldWidePortName was given, the list holds only
                // OutputMessages.Generate, so each adapter gets one CreateVirtualPort call with
                // that text as the port name.
                foreach (string thisWWPN in WWPNList)
                {
                    try
                    {
                        CimMethodParametersCollection inputParams = new CimMethodParametersCollection();

                        inputParams.Add(CimMethodParameter.Create("WorldWidePortName", thisWWPN, CimFlags.In));

                        CimMethodResult Result = IntelNetQueryObject.InvokeMethod(HbaInstance, "CreateVirtualPort", inputParams, -1);

                        // A non-null object from GetStopMessage is taken as failure, and its
                        // MessageText becomes the error text.
                        CimInstance ErrorMessageObject = CommonCode.GetStopMessage(Result);

                        if (ErrorMessageObject != null)
                        {
                            WriteError(new ErrorRecord(new Exception(ErrorMessageObject.CimInstanceProperties["MessageText"].Value.ToString()),
                                OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));
                            // continue leaves the try block, so the finally still calls CleanUp,
                            // but no port is recorded for this name.
                            continue;
                        }

                        // The PortPath output is cast to a CimInstance and fetched again through
                        // GetUpdatedObject before it is stored.
                        NewPortList.Add(IntelNetQueryObject.GetUpdatedObject((CimInstance)Result.OutParameters["PortPath"].Value));
                    }
                    catch
                    {
                        // Any exception from building, invoking or reading the result is reported
                        // with one generic message; the exception's own text is not included.
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToAddVirtualPort),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));
                    }
                    finally
                    {
                        // Runs after every port attempt, whether it succeeded, failed, threw or
                        // left through continue.
                        IntelNetQueryObject.CleanUp();
                    }
                }
            }
        }

        protected override void EndProcessing()
        {
            // Output waits until all piped records are processed, so no new port appears before
            // the pipeline ends.
            foreach (CimInstance newPort in NewPortList)
            {
                WriteObject(newPort, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Adapter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // The switch is mapped to true when set and null when not, so it can be passed
            // alongside the WorldWidePortName array in the same check.
            object NullParameter = true;

            if (!bInput_Generate)
            {
                NullParameter = null;
            }
            if (!CommonCode.MutuallyExclusive(true, szInput_WWPN, NullParameter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Adapter);

            // Cleared first because the field survives between ProcessRecord calls; without this,
            // each piped adapter would add the same names again and create duplicate calls.
            WWPNList.Clear();
            if (szInput_WWPN != null)
            {
                WWPNList.AddRange(szInput_WWPN);
            }
            else
            {
                WWPNList.Add(OutputMessages.Generate);
            }
        }
    }

    [Cmdlet(VerbsCommon.Remove, "IntelNetFcoeVirtualPort", DefaultParameterSetName = "NameAndPass", ConfirmImpact = ConfirmImpact.None, SupportsShouldProcess = false)]
    public class RemoveIntelNetFcoeVirtualPort : PSCmdlet
    {
        #region Variables
        private IntelNetWMIQuery IntelNetQueryObject;

        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Rebuilt for each adapter inside ProcessRecord.
        /// </summary>
        private List<string> PortWWPNList = new List<string>();
        #endregion

        #region Cmdlet Input
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter { get { return Input_Adapter; } set { Input_Adapter = value; } }
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name { get { return szInput_Name; } set { szInput_Name = value; } }
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] WorldWidePortName { get { return szInput_WWPN; } set { szInput_WWPN = value; } }
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Port { get { return Input_Port; } set { Input_Port = value; } }

        private CimInstance[] Input_Adapter;
        private string[] szInput_Name;
        private string[] szInput_WWPN;
        private CimInstance[] Input_Port;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.FCoEInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance thisAdapter in AdapterList)
            {
                if (!CommonCode.IsCapabilityPresent(thisAdapter, Constants.SUPPORTS_FCOE))
                {
                    // The error is written only when adapters were chosen by Name or Adapter;
                    // otherwise an adapter without FCoE support is skipped silently.
                    if (szInput_Name != null || Input_Adapter != null)
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired),
                     OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));
                    }
                    continue;
                }

                CimInstance HbaInstance = CommonCode.First(IntelNetQueryObject.AssociationQuery(thisAdapter, "IANet_FCoEHBA"));

                // Cleared per adapter so that port names gathered for one adapter are never sent
                // to another adapter's HBA.
                PortWWPNList.Clear();
                if (Input_Port != null)
                {
                    foreach (CimInstance thisPort in Input_Port)
                    {
                        // A port object of another class is reported and skipped, and the
                        // remaining ports are still handled.
                        if (!CommonCode.ValidateClass(thisPort, "IANet_FCoEPort"))
                        {
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Port")),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisPort));
                            continue;
                        }
                        // Only ports whose DeviceID equals this adapter's, compared ignoring case,
                        // are deleted through this adapter's HBA; a port that matches no listed
                        // adapter gets no call and no error.
                        if (thisPort.CimInstanceProperties["DeviceID"].Value.ToString().Equals(thisAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            PortWWPNList.Add(thisPort.CimInstanceProperties["WorldWidePortName"].Value.ToString());
                        }
                    }
                }
                else
                {
                    // Without Port objects, every given name is sent to every FCoE adapter; for
                    // example, two adapters and two names make four DeleteVirtualPort calls.
                    PortWWPNList.AddRange(szInput_WWPN);
                }

                foreach (string thisWWPN in PortWWPNList)
                {
                    try
                    {
                        CimMethodParametersCollection inputParams = new CimMethodParametersCollection();

                        inputParams.Add(CimMethodParameter.Create("WorldWidePortName",thisWWPN, CimFlags.In));

                        CimMethodResult Result = IntelNetQueryObject.InvokeMethod(HbaInstance, "DeleteVirtualPort", inputParams, -1);

                        CimInstance ErrorMessageObject = CommonCode.GetStopMessage(Result);

                        if (ErrorMessageObject != null)
                        {
                            // Unlike the create path, no continue is needed here, because nothing
                            // else follows in the loop body.
                            WriteError(new ErrorRecord(new Exception(ErrorMessageObject.CimInstanceProperties["MessageText"].Value.ToString()),
                                OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));
                        }
                    }
                    catch
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveVirtualPort),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, thisAdapter));

                    }
                    finally
                    {
                        // CleanUp runs after each delete attempt, whatever its outcome.
                        IntelNetQueryObject.CleanUp();
                    }
                }
            }
        }

        protected void CheckForConflictingParameters()
        {
            // Name, Adapter and Port are checked as one group, then Port against WorldWidePortName
            // as a separate pair.
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Adapter, Input_Port))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            if (!CommonCode.MutuallyExclusive(true, Input_Port, szInput_WWPN))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Port is not passed here; adapters come only from Name or Adapter, and port objects
            // are matched to them later by DeviceID.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Adapter);
        }
    }
}
