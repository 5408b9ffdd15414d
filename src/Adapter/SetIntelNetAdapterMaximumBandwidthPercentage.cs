/*
 * Sets the maximum bandwidth percentage of one or more Intel adapter partitions through the
 * root\intelncs2 CIM namespace. BeginProcessing checks for admin rights and opens the query
 * object. ProcessRecord resolves adapters from -Name or piped -Adapter values. For each adapter it
 * reads the port's partitions from IANet_NetService, changes MaxBWPercent only on the partition
 * matching the adapter, and submits the whole array to ValidateAndSetBandwidthsForPort. It then
 * re-reads the port and writes the matching partition, and a failure on one adapter becomes a
 * non-terminating error, so later adapters still run.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Runtime.InteropServices;

namespace Intel.PowerShell.Network.Adapter
{
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterMaximumBandwidthPercentage", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "NameAndPass")]
    public class SetIntelNetAdapterMaximumBandwidthPercentage : PSCmdlet
    {
        /// <summary>
        /// Replaced on every ProcessRecord call, so each pipeline record works only on the adapters
        /// resolved from that record's -Name or -Adapter values.
        /// </summary>
        List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Created once in BeginProcessing and shared by every ProcessRecord call; CleanUp runs on
        /// it after each adapter instead of recreating it.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject;

        private CimInstance[] Input_Piped_Adapters;
        [Parameter(Mandatory = false,
          ValueFromPipeline = true,
          ValueFromPipelineByPropertyName = true
          )]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        } //Parameter

        private string[] szInput_Name;
        [Parameter(Mandatory = false,
          ValueFromPipeline = false
          )]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        } //Parameter

        /// <summary>
        /// No range is checked here; ValidateAndSetBandwidthsForPort judges the value, and a
        /// rejection comes back as a stop message that the catch block reports.
        /// </summary>
        private int iInput_MaxBwPercent;
        [Parameter(Mandatory = true,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int MaxBwPercent
        {
            get { return iInput_MaxBwPercent; }
            set { iInput_MaxBwPercent = value; }
        }

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        protected override void ProcessRecord()
        {
            // Runs outside the try block, so a parameter conflict or a failed adapter lookup ends
            // the cmdlet instead of becoming a per-adapter error.
            SetCommonVariablesAndCheckForConflicts();

            //iterate over Adapter CimInstance list
            foreach (CimInstance ciAdapter in AdapterList)
            {
                CimInstance ciStopMessage = null;
                CimMethodParametersCollection method_params = null;

                try
                {
                    CimInstance ciNetSrv = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null));

                    //arguments for GetPartitionsForPort
                    method_params = new CimMethodParametersCollection();
                    method_params.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

                    CimMethodResult ciMethodInvoke = IntelNetQueryObject.InvokeMethod(ciNetSrv, "GetPartitionsForPort", method_params);
                    // A non-null stop message means the provider refused the call; the empty
                    // exception only jumps to the catch, which builds the shown text from
                    // ciStopMessage.
                    ciStopMessage = CommonCode.GetStopMessage(ciMethodInvoke);
                    if (ciStopMessage != null)
                    {
                        throw new Exception("");
                    }

                    //collection of Partitions
                    CimInstance[] ciPartitions = (CimInstance[])ciMethodInvoke.OutParameters["Partitions"].Value;

                    //update the relevant attributes
                    //This step is required as the Interop dll makes the attributes read-only
                    foreach (CimInstance ciPartition in ciPartitions)
                    {
                        // DeviceGuid is compared as a string with the adapter's DeviceID, so only
                        // that partition changes; the loop stops at the first match, and with no
                        // match the array goes back unchanged.
                        if (ciPartition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(ciAdapter.CimInstanceProperties["DeviceID"].Value) == true)
                        {
                            ciPartition.CimInstanceProperties["MaxBWPercent"].Value = iInput_MaxBwPercent;

                            break;
                        }
                    }

                    //arguments for ValidateAndSetBandwidthsForPort
                    method_params.Dispose();
                    method_params = new CimMethodParametersCollection();
                    // The whole array is sent, not just the edited partition, so the provider
                    // checks the new maximum against the port's other partitions with their
                    // current values.
                    method_params.Add(CimMethodParameter.Create("partitions", ciPartitions, CimType.InstanceArray, CimFlags.In)); //type is an array
                    method_params.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                    ciMethodInvoke = IntelNetQueryObject.InvokeMethod(ciNetSrv, "ValidateAndSetBandwidthsForPort", method_params);
                    ciStopMessage = CommonCode.GetStopMessage(ciMethodInvoke);
                    if (ciStopMessage != null)
                    {
                        throw new Exception("");
                    }
                    // Reached only when no stop message came back; warnings or notices in the
                    // result are written through this cmdlet.
                    CommonCode.GetInformativeMessages(ciMethodInvoke, this);

                    // Get the partition which we modified
                    method_params.Dispose();
                    method_params = new CimMethodParametersCollection();
                    method_params.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

                    // This re-read has no stop-message check; if it throws, the catch sees
                    // ciStopMessage as null and reports the FailedToSetBW text although the set
                    // call already returned without a stop message.
                    ciPartitions = (CimInstance[])IntelNetQueryObject.InvokeMethod(ciNetSrv, "GetPartitionsForPort", method_params).OutParameters["Partitions"].Value;

                    foreach (CimInstance ciPartition in ciPartitions)
                    {
                        if (ciPartition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(ciAdapter.CimInstanceProperties["DeviceID"].Value) == true)
                        {
                            WriteObject(ciPartition, true);
                            break;
                        }
                    }
                }
                catch
                {
                    if (ciStopMessage != null)
                    {
                        String szMessage = AppendAnyExtraMessages(ciStopMessage);
                        // The requested percentage is the error's target object, showing which
                        // value was rejected.
                        WriteError(new ErrorRecord(new Exception(szMessage),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            iInput_MaxBwPercent));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetBW, ciAdapter.CimInstanceProperties["Name"].Value.ToString())),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            iInput_MaxBwPercent));
                    }
                }
                finally
                {
                    // method_params holds the last collection created, since earlier ones were
                    // disposed before being replaced; this cleanup runs for every adapter, success
                    // or failure.
                    if (method_params != null)
                    {
                        method_params.Dispose();
                    }
                    IntelNetQueryObject.CleanUp();
                }
            } //end foreach AdapterList
        }

        /// <summary>
        /// Returns MessageText, adding a space and SeeGetBwHelp when ErrorCode is one of the three
        /// listed bandwidth-rule codes; any other code returns MessageText alone.
        /// </summary>
        protected String AppendAnyExtraMessages(CimInstance ciStopMessage)
        {
            String szRetVal = ciStopMessage.CimInstanceProperties["MessageText"].Value.ToString();

            //Append the generic Get-Help message if the user should look at the help for the cmdlet
            switch ((UInt32)ciStopMessage.CimInstanceProperties["ErrorCode"].Value)
            {
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES:
                case Constants.SETTINGS_NPAR_MAX_BW_ADJUSTED:
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES:
                    szRetVal = szRetVal + " " + OutputMessages.SeeGetBwHelp;
                    break;
                default:
                    break;
            }

            return szRetVal;
        }

        //Verifies that multiple sets of parameters that cannot be used together are not used concurrently
        protected void CheckForConflictingParameters()
        {
            // Throws a terminating exception when CommonCode.MutuallyExclusive rejects how -Name
            // and -Adapter were combined.
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        //Performs 
        //1. Verifies required user input is present
        //2. Queries for the relevant WMI objects
        //3. Sets all common variables
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Turns the -Name strings or piped instances into the list the ProcessRecord loop
            // walks.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Piped_Adapters);
        }

    } //end cmdlet

} //end namespace
