/*
 * Sets the minimum bandwidth percentage of all partitions on one Intel adapter's port in a single
 * call through root\intelncs2. ProcessRecord resolves one adapter from -Name or a piped -Adapter
 * and reads the port's partitions from IANet_NetService.GetPartitionsForPort. It assigns
 * MinBWPercent by position: partition i, counted from 1, gets -Partitioni when that was given and
 * 0 otherwise. The full array then goes to ValidateAndSetBandwidthsForPort, and on success all of
 * the port's partitions are re-read and written out. Provider refusals come back as stop messages
 * and are reported as non-terminating errors, with help text added for some codes.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Runtime.InteropServices;

namespace Intel.PowerShell.Network.Adapter
{
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterMinimumBandwidthPercentage", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "NameAndPass")]
    public class SetIntelNetAdapterMinimumBandwidthPercentage : PSCmdlet
    {
        /// <summary>
        /// Set on each ProcessRecord call by SetCommonVariablesAndCheckForConflicts and read again
        /// in the catch block to name the adapter in the generic error.
        /// </summary>
        CimInstance ciAdapter = null;
        private IntelNetWMIQuery IntelNetQueryObject;

        private CimInstance Input_Piped_Adapter;
        [Parameter(Mandatory = false,
          ValueFromPipeline = true,
          ValueFromPipelineByPropertyName = true
          )]
        [ValidateNotNullOrEmpty]
        public CimInstance Adapter
        {
            get { return Input_Piped_Adapter; }
            set { Input_Piped_Adapter = value; }
        } //Parameter

        private string szInput_Name;
        [Parameter(Mandatory = false,
            ValueFromPipeline = false
            )]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        } //Parameter

        /// <summary>
        /// -1 marks a partition parameter that was not given, and the loop turns it into 0; passing
        /// -1 explicitly therefore has the same effect as leaving the parameter out.
        /// </summary>
        private int iInput_Partition1 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition1
        {
            get { return iInput_Partition1; }
            set { iInput_Partition1 = value; }
        }

        private int iInput_Partition2 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition2
        {
            get { return iInput_Partition2; }
            set { iInput_Partition2 = value; }
        }

        private int iInput_Partition3 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition3
        {
            get { return iInput_Partition3; }
            set { iInput_Partition3 = value; }
        }

        private int iInput_Partition4 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition4
        {
            get { return iInput_Partition4; }
            set { iInput_Partition4 = value; }
        }

        private int iInput_Partition5 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition5
        {
            get { return iInput_Partition5; }
            set { iInput_Partition5 = value; }
        }

        private int iInput_Partition6 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition6
        {
            get { return iInput_Partition6; }
            set { iInput_Partition6 = value; }
        }

        private int iInput_Partition7 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition7
        {
            get { return iInput_Partition7; }
            set { iInput_Partition7 = value; }
        }

        /// <summary>
        /// Only eight partition parameters exist; a partition at position nine or higher matches no
        /// switch case and gets MinBWPercent 0.
        /// </summary>
        private int iInput_Partition8 = -1;
        [Parameter(Mandatory = false,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        public int Partition8
        {
            get { return iInput_Partition8; }
            set { iInput_Partition8 = value; }
        }


        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        protected override void ProcessRecord()
        {
            // Called outside the try block, so a parameter conflict or a failed adapter lookup
            // ends the cmdlet instead of reaching the catch.
            SetCommonVariablesAndCheckForConflicts();

            CimInstance ciStopMessage = null;
            CimMethodParametersCollection method_params = null;
            try
            {
                // Only the first IANet_NetService instance is used; it hosts both partition
                // methods called below.
                CimInstance ciNetSrv = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null));

                //arguments for GetPartitionsForPort
                method_params = new CimMethodParametersCollection();
                method_params.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

                CimMethodResult ciMethodInvoke = IntelNetQueryObject.InvokeMethod(ciNetSrv, "GetPartitionsForPort", method_params);
                // A non-null stop message means the provider refused the call; the empty exception
                // only transfers control to the catch, which reports ciStopMessage's own text.
                ciStopMessage = CommonCode.GetStopMessage(ciMethodInvoke);
                if (ciStopMessage != null)
                {
                    throw new Exception("");
                }

                //collection of Partitions
                CimInstance[] ciPartitions = (CimInstance[])ciMethodInvoke.OutParameters["Partitions"].Value;

                //update the relevant attributes
                //This step is required as the Interop dll makes the attributes read-only
                //Also this step allows us to set 0s for any field which user did not set
                for (int idx = 1; idx <= ciPartitions.Length; idx++)
                {
                    CimInstance ciPartition = ciPartitions[idx - 1];

                    int iValue = 0;

                    switch (idx)
                    {
                        case 1:
                            if (iInput_Partition1 != -1)
                            {
                                iValue = iInput_Partition1;
                            }
                            break;
                        case 2:
                            if (iInput_Partition2 != -1)
                            {
                                iValue = iInput_Partition2;
                            }
                            break;
                        case 3:
                            if (iInput_Partition3 != -1)
                            {
                                iValue = iInput_Partition3;
                            }
                            break;
                        case 4:
                            if (iInput_Partition4 != -1)
                            {
                                iValue = iInput_Partition4;
                            }
                            break;
                        case 5:
                            if (iInput_Partition5 != -1)
                            {
                                iValue = iInput_Partition5;
                            }
                            break;
                        case 6:
                            if (iInput_Partition6 != -1)
                            {
                                iValue = iInput_Partition6;
                            }
                            break;
                        case 7:
                            if (iInput_Partition7 != -1)
                            {
                                iValue = iInput_Partition7;
                            }
                            break;
                        case 8:
                            if (iInput_Partition8 != -1)
                            {
                                iValue = iInput_Partition8;
                            }
                            break;
                    }

                    // Every partition is written, so any existing minimum on a partition the user
                    // did not name is replaced by 0 rather than kept.
                    ciPartition.CimInstanceProperties["MinBWPercent"].Value = iValue;
                }

                //arguments for ValidateAndSetBandwidthsForPort
                method_params.Dispose();
                method_params = new CimMethodParametersCollection();
                // The whole port is submitted at once so the provider can check the minimums
                // together; CimType.InstanceArray is given explicitly because the value is an
                // array of instances.
                method_params.Add(CimMethodParameter.Create("partitions", ciPartitions, CimType.InstanceArray, CimFlags.In)); //type is an array
                method_params.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                ciMethodInvoke = IntelNetQueryObject.InvokeMethod(ciNetSrv, "ValidateAndSetBandwidthsForPort", method_params);
                ciStopMessage = CommonCode.GetStopMessage(ciMethodInvoke);
                if (ciStopMessage != null)
                {
                    throw new Exception("");
                }
                // Reached only when validation returned no stop message; any informative messages
                // in the result are written through this cmdlet.
                CommonCode.GetInformativeMessages(ciMethodInvoke, this);

                // Get the partition which we modified
                method_params.Dispose();
                method_params = new CimMethodParametersCollection();
                method_params.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

                // The port is re-read to show the values the provider actually stored. This call
                // has no stop-message check, so an exception here is reported with the generic
                // FailedToSetBW text.
                Object oPartitions = IntelNetQueryObject.InvokeMethod(ciNetSrv, "GetPartitionsForPort", method_params).OutParameters["Partitions"].Value;
                // enumerate is true, so each partition in the returned array goes down the
                // pipeline as its own object.
                WriteObject(oPartitions, true);
            }
            catch
            {
                if (ciStopMessage != null)
                {
                    String szMessage = AppendAnyExtraMessages(ciStopMessage);
                    // The target object is the piped -Adapter value, which is null when the
                    // adapter was chosen by -Name.
                    WriteError(new ErrorRecord(new Exception(szMessage),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        this.Adapter));
                }
                else
                {
                    // Used when the failure carried no stop message, such as an exception from the
                    // CIM calls themselves.
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetBW, ciAdapter.CimInstanceProperties["Name"].Value.ToString())),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        this.Adapter));
                }
            }
            finally
            {
                // Disposes whichever parameter collection was created last and releases the query
                // object's resources, whether the record succeeded or failed.
                if (method_params != null)
                {
                    method_params.Dispose();
                }
                IntelNetQueryObject.CleanUp();
            }
        }

        /// <summary>
        /// Builds the error text from the stop message's MessageText. For ErrorCode values equal to
        /// any of the three listed bandwidth-rule constants it adds a space and SeeGetBwHelp; every
        /// other code returns MessageText unchanged. The value is unboxed as UInt32, so ErrorCode
        /// must hold that type.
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
                    {
                        szRetVal = szRetVal + " " + OutputMessages.SeeGetBwHelp;
                        break;
                    }
                default:
                    break;
            }

            return szRetVal;
        }

        //Verifies that multiple sets of parameters that cannot be used together are not used concurrently
        protected void CheckForConflictingParameters()
        {
            // Throws a terminating exception when CommonCode.MutuallyExclusive rejects the
            // combination of -Name and -Adapter.
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Adapter))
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

            // Resolves exactly one adapter instance, from the name or the piped object, for this
            // record's ProcessRecord call.
            ciAdapter = IntelNetQueryObject.GetAdapterObject(this, false, szInput_Name, Input_Piped_Adapter);
        }

    } //end cmdlet

} //end namespace
