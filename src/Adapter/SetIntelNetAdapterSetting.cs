/*
 * Defines four PowerShell cmdlets that work on network adapters through CIM queries and method
 * calls. In each cmdlet, BeginProcessing checks for administrator rights and creates the query
 * object. ProcessRecord then validates the parameter combination, resolves the adapters or
 * settings it will act on, and calls CleanUp on the query object after each unit of work. The
 * setting cmdlet validates each change before writing it or resets the setting to its default. It
 * keeps the touched settings and the reboot text across pipeline records, so EndProcessing can
 * re-read those settings and emit one warning. The other cmdlets list the settings in a
 * performance profile, blink an adapter's identify indicator, and read partition bandwidth data.
 */
using System;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;

namespace Intel.PowerShell.Network.Adapter
{
    /// <summary>
    /// Changes, or resets to default, adapter settings that are either found by adapter name plus
    /// DisplayName or RegistryKeyword, or piped in as setting objects.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetAdapterSetting : PSCmdlet
    {
        #region Private Member Variables

        /// <summary>
        /// Value to write: RegistryValue if given, else DisplayValue, which leaves it null when
        /// -Reset is used; chosen again on every record.
        /// </summary>
        private object oNewSettingValue = null;

        /// <summary>
        /// Label used only in error messages and as the error target: RegistryKeyword if given,
        /// else DisplayName, so it is null for piped settings.
        /// </summary>
        private string szCurrentSetting = null;
        /// <summary>
        /// Name of the property that was assigned for the current setting, "CurrentValues" for the
        /// multi-string class and "CurrentValue" otherwise; it is overwritten for each setting.
        /// </summary>
        private string szCurValPropName = null;

        /// <summary>
        /// Filled only when -Name is given; otherwise it stays the empty list it starts as.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Settings that were written or reset successfully, collected over all pipeline records
        /// and read back in EndProcessing; settings found to be unchanged are not added.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();

        /// <summary>
        /// Reboot text gathered from every write, kept null until the first non-empty message
        /// arrives and cleared once it has been shown.
        /// </summary>
        private string strRebootMessage = null;

        /// <summary>
        /// Created in BeginProcessing; every other member uses it, so it must exist before
        /// ProcessRecord runs.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject = null;

        #endregion

        #region Private Input/Output Variables

        private SwitchParameter bInput_Reset = false;

        /// <summary>
        /// Backs -Setting; used as the source of settings only when -Name is absent.
        /// </summary>
        private CimInstance[] Input_Piped_Settings = null;

        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;
        private object oInput_DisplayValue = null;
        /// <summary>
        /// Backs -RegistryValue; it is written to CurrentValue or CurrentValues instead of
        /// DisplayValue.
        /// </summary>
        private object oInput_CurrentValue = null;

        private string[] szInput_Name = null;

        #endregion

        #region In/Out properly methods (Code for parameters used by cmdlet)

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Setting
        {
            get { return Input_Piped_Settings; }
            set { Input_Piped_Settings = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string DisplayName
        {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string RegistryKeyword
        {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public Object DisplayValue
        {
            get { return oInput_DisplayValue; }
            set { oInput_DisplayValue = value; }
        }

        /// <summary>
        /// The CheckForConflictingParameters check passes -RegistryValue together with
        /// -DisplayValue and -Reset, and it also selects the ValidateSettingModification path
        /// instead of the Ex variant.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public Object RegistryValue
        {
            get { return oInput_CurrentValue; }
            set { oInput_CurrentValue = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        /// <summary>
        /// When set, the setting is reset through SetDefault and no value is validated or written.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            get { return bInput_Reset; }
            set { bInput_Reset = value; }
        }

        #endregion

        #region Cmdlet Overrides

        /// <summary>
        /// Runs once before any record: the rights check comes first, so no query object is created
        /// for a caller who fails it.
        /// </summary>
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Works in two phases for each record: first it collects the setting instances to change,
        /// then it validates and applies each one, reporting failures one at a time so that one bad
        /// setting does not stop the rest.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            List<CimInstance> Output_SettingList = new List<CimInstance>();

            //
            // First build the list of objects the matching apply to
            //

            if (szInput_Name != null)
            {
                // One lookup per adapter; the DeviceID of the adapter is the ParentId of its
                // settings.
                foreach (CimInstance adapter in AdapterList)
                {
                    String szWMIQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId" }, new string[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString() }, new string[] { "=" }, null);

                    IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", szWMIQuery, -1);

                    if (szInput_RegistryKeyword != null)
                    {
                        // Three conditions joined by two ANDs: ParentId equal to the adapter,
                        // keyword equal to the input, and ExposeLevel not equal to the hidden
                        // level, so a hidden setting cannot be selected by name.
                        szWMIQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new string[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }
                    else
                    {
                        // Same filter as the keyword branch, but it matches on DisplayName.
                        szWMIQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "DisplayName", "ExposeLevel" }, new string[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }

                    // Only the first match is used; a null result means this adapter has no
                    // visible setting with that name.
                    CimInstance rInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", szWMIQuery, -1));

                    if (rInstance != null)
                    {
                        Output_SettingList.Add(rInstance);
                    }
                    else
                    {
                        // A missing setting on one adapter becomes a non-terminating error, and
                        // the loop goes on to the next adapter.
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, adapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
            }
            else
            {
                //
                // Ensure that we have correct settings objects got piped in, 
                // else indicate error.
                //

                foreach (CimInstance setting in Input_Piped_Settings)
                {
                    // Piped objects must derive from the adapter-setting class; any other object
                    // is reported and skipped, and the whole piped array is the error target.
                    if (CommonCode.ValidateSuperClass(setting, "IANet_AdapterSetting"))
                    {
                        Output_SettingList.Add(setting);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Setting")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                }
            }

            //
            // Proceed modifying or resetting the settings.
            //

            foreach (CimInstance setting in Output_SettingList)
            {
                // Both are declared inside the loop, so each setting starts with no stop message
                // and the catch can tell whether a failure came from validation.
                CimMethodResult Result = null;
                CimInstance csSetMsg = null;

                try
                {
                    if (bInput_Reset == false)
                    {
                        if (oInput_CurrentValue != null)
                        {
                            // The multi-string subclass keeps its value in CurrentValues; other
                            // settings use CurrentValue.
                            if (CommonCode.ValidateClass(setting, "IANet_AdapterSettingMultiString"))
                            {
                                setting.CimInstanceProperties["CurrentValues"].Value = oNewSettingValue;
                                szCurValPropName = "CurrentValues";
                            }
                            else
                            {
                                setting.CimInstanceProperties["CurrentValue"].Value = oNewSettingValue;
                                szCurValPropName = "CurrentValue";
                            }

                            // The value is assigned to the local instance first, because SetObject
                            // writes that same instance later; the validation call receives only
                            // the new value.
                            CimMethodParametersCollection MethodParametersForSet = new CimMethodParametersCollection();
                            MethodParametersForSet.Add(CimMethodParameter.Create(szCurValPropName, setting.CimInstanceProperties[szCurValPropName].Value, CimFlags.In));
                            Result = IntelNetQueryObject.InvokeMethod(setting, "ValidateSettingModification", MethodParametersForSet, -1);
                        }
                        else
                        {
                            // Values given by display text go through the Ex validation method,
                            // which receives the DisplayValue property.
                            setting.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                            CimMethodParametersCollection MethodParametersForSet = new CimMethodParametersCollection();
                            MethodParametersForSet.Add(CimMethodParameter.Create("DisplayValue", setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
                            Result = IntelNetQueryObject.InvokeMethod(setting, "ValidateSettingModificationEx", MethodParametersForSet, -1);
                        }

                        // A stop message in the validation result means the change is refused, and
                        // nothing is written.
                        csSetMsg = CommonCode.GetStopMessage(Result);

                        if (csSetMsg != null)
                        {
                            // The empty message only moves control to the catch, which reports the
                            // MessageText of the stop message.
                            throw new Exception("");
                        }

                        // If setting not changed, do not set the setting, just move to the next setting
                        if (CommonCode.IsSettingUnchanged(Result))
                        {
                            // Skipping here still runs the finally cleanup, and the setting is not
                            // added to ModifiedSettingList, so EndProcessing does not output it.
                            continue;
                        }

                        // Reached only after validation passed and the value is known to differ.
                        IntelNetQueryObject.SetObject(setting);

                        string szRebootMessage = CommonCode.GetRebootMessage(Result, this);

                        // Always update so that it has the latest message, but check for duplicates before updating string
                        if (String.IsNullOrEmpty(szRebootMessage) == false && (String.IsNullOrEmpty(strRebootMessage) || (strRebootMessage.IndexOf(szRebootMessage) == -1)))
                        {
                            if (strRebootMessage == null)
                            {
                                strRebootMessage = "";
                            }

                            strRebootMessage += szRebootMessage;
                        }
                    }
                    else
                    {
                        // A setting whose DetailId equals the no-default constant cannot be reset;
                        // the throw leads to the generic failure message, because csSetMsg is
                        // still null.
                        if (setting.CimInstanceProperties["DetailId"].Value.ToString().Equals(Constants.DMIX_DETAILID_NO_DEFAULT.ToString()))
                        {
                            throw new Exception("");
                        }
                        else
                        {
                            // SetDefault is called without parameters and its result is not
                            // checked.
                            IntelNetQueryObject.InvokeMethod(setting, "SetDefault", null, -1);
                        }
                    }

                    // Reached only when the write or reset did not throw.
                    ModifiedSettingList.Add(setting);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);

                    // It is possible using registry to set something that the cmdlets need to indicate are invalid, these
                    // are caught here and gives better feedback to the user as to the exact reason the operation failed.

                    if (csSetMsg != null)
                    {
                        // The text from the provider explains the exact reason for the refusal.
                        WriteError(new ErrorRecord(new Exception(csSetMsg.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                    else
                    {
                        // Used when a call failed without a stop message, and when no default
                        // exists.
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, setting.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
                finally
                {
                    // Runs after every setting, including skipped and failed ones, so query state
                    // is not carried to the next iteration.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        /// <summary>
        /// Runs once after all records, so each changed setting is re-read and written out only
        /// once, whatever the number of records that fed it.
        /// </summary>
        protected override void EndProcessing()
        {
            //
            // Even if something failed must update values that were modified sofar.
            //

            foreach (CimInstance setting in ModifiedSettingList)
            {
                // Re-reads the setting so that the output shows the values after the change, not
                // the local instance that was edited.
                CimInstance modified = IntelNetQueryObject.GetUpdatedObject(setting);
                WriteObject(modified, true);
            }

            if (String.IsNullOrEmpty(strRebootMessage) == false)
            {
                WriteWarning(strRebootMessage);
                // Cleared so that the warning is not shown a second time.
                strRebootMessage = null;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Any exception thrown here leaves ProcessRecord before any setting is looked up or
        /// changed.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // -Name or -Setting
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Settings))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // -DisplayName or -RegistryKeyword
            if ((szInput_Name != null) && !CommonCode.MutuallyExclusive(true, szInput_DisplayName, szInput_RegistryKeyword))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // -RegistryValue or -DisplayValue or -Reset
            object bIsReset = ((bInput_Reset == true) ? (object)true : null);

            if (!CommonCode.MutuallyExclusive(true, oInput_CurrentValue, oInput_DisplayValue, bIsReset))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>
        /// The order matters: parameters are validated first, then the value and the label are
        /// chosen, and then the adapters are resolved, all before the loops in ProcessRecord read
        /// these fields.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            if (oInput_CurrentValue != null)
            {
                oNewSettingValue = oInput_CurrentValue;
            }
            else
            {
                oNewSettingValue = oInput_DisplayValue;
            }

            if (szInput_RegistryKeyword != null)
            {
                szCurrentSetting = szInput_RegistryKeyword;
            }
            else
            {
                szCurrentSetting = szInput_DisplayName;
            }

            if (szInput_Name != null)
            {
                // Piped adapters are not passed on here; this cmdlet accepts adapters only through
                // -Name.
                AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, null);
            }
        }

        #endregion
    }

    /// <summary>
    /// For each adapter, lists the visible settings that are returned when the query is run with
    /// the id of the named performance profile.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterProfileSettings", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetAdapterProfileSettings : PSCmdlet
    {
        #region Private Member Variables

        private List<CimInstance> AdapterList = new List<CimInstance>();
        
        private IntelNetWMIQuery IntelNetQueryObject = null;

        #endregion

        #region Private Input/Output Variables

        /// <summary>
        /// Backs -Adapter; together with -Name it goes to GetAdapterObjects to resolve the
        /// adapters.
        /// </summary>
        private CimInstance[] Input_Piped_Adapters = null;
        private string[] szInput_Name = null;
        private string szInput_ProfileName = null;

        #endregion

        #region In/Out properly methods (Code for parameters used by cmdlet)

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        /// <summary>
        /// Profile names are limited to this set; the "+" in one name is removed before the enum
        /// lookup.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        [ValidateSet("StandardServer", "WebServer", "VirtualizationServer", "StorageServer", "Storage+VirtualizationServer", "LowLatency")]
        public string ProfileName
        {
            get { return szInput_ProfileName; }
            set { szInput_ProfileName = value; }
        }
        #endregion

        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Writes the results for all adapters first and reports the adapters without profile
        /// support afterwards, so errors do not interleave with output.
        /// </summary>
        protected override void ProcessRecord()
        {
            List<CimInstance> adaptersNotSupportingProfile = new List<CimInstance>();
            SetCommonVariablesAndCheckForConflicts();

            //
            // Process each adapter... there could be more than one if the user picked nics by advanced properties
            //

            foreach (CimInstance adapter in AdapterList)
            {
                // Selects every setting of the adapter whose ExposeLevel is not the hidden level.
                String szWMIQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" },
                                                                new string[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.HIDDEN_SETTING.ToString() },
                                                                new string[] { "=", "!=" },
                                                                new string[] { "AND" });
                // Removing "+" turns "Storage+VirtualizationServer" into
                // "StorageVirtualizationServer" so that it can match an enum member name; running
                // the same Replace again on later adapters changes nothing.
                szInput_ProfileName = szInput_ProfileName.Replace("+", string.Empty);
                // The parse ignores case, and the resulting integer is passed as the last argument
                // of the query, where the other queries pass -1.
                int profileId = Convert.ToInt32(Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));
                CimInstance[] profileObject = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", szWMIQuery, profileId);

                // A null or empty result is treated as missing profile support, and no output is
                // written for that adapter.
                if (profileObject == null || profileObject.Length == 0)
                {
                    adaptersNotSupportingProfile.Add(adapter);
                    continue;
                }
                WriteObject(profileObject, true);
            }
            foreach (CimInstance adapter in adaptersNotSupportingProfile)
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.ProfileNotSupported, adapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, adapter));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// -Name and -Adapter go through the exclusivity check with false, and the profile name
        /// goes through it alone with true.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // -Name or -Adapter
            if (! CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            // Profile Name
            if (!CommonCode.MutuallyExclusive(true, szInput_ProfileName))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Resolves the adapters from -Name or from the piped objects on every record.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
        }

        #endregion       
    }
    
    /// <summary>
    /// Blinks the identify indicator of one adapter for the given number of seconds and then turns
    /// it off.
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "IntelNetIdentifyAdapter", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class TestIntelNetIdentifyAdapter : PSCmdlet
    {
        #region Private Member Variables

        /// <summary>
        /// The single adapter resolved for the current record.
        /// </summary>
        CimInstance ciAdapter = null;

        private IntelNetWMIQuery IntelNetQueryObject = null;

        #endregion

        #region Private Input/Output Variables

        private CimInstance Input_Piped_Adapters = null;

        private string szInput_Name = null;

        /// <summary>
        /// Left at 0 when -Seconds is omitted, and 0 fails the range check.
        /// </summary>
        private ushort iInput_Seconds;

        #endregion

        #region In/Out properly methods (Code for parameters used by cmdlet)

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public ushort Seconds
        {
            get { return iInput_Seconds; }
            set { iInput_Seconds = value; }
        }

        #endregion

        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// The low-power check, the range check and the capability check all run before the device
        /// is touched, and only the method calls are inside the try.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            // A low-power device is reported as a non-terminating error, and the record ends
            // without a call.
            if (CommonCode.IsLowPower(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), IntelNetQueryObject))
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceLowPower), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
                return;
            }

            // Accepts 1 to 120 seconds inclusive. This throw is outside the try, so it is not
            // turned into an ErrorRecord here.
            if ((iInput_Seconds < 1) || (iInput_Seconds > 120))
            {
                throw new Exception(String.Format(OutputMessages.InvalidParamter, "Seconds", "integer"));
            }

            if (!CommonCode.IsCapabilityPresent(ciAdapter, Constants.SUPPORTS_IDENTIFY_ADAPTER))
            {
                throw new Exception(OutputMessages.UnsupportedTest);
            }

            try
            {
                CimMethodParametersCollection MethodParameters = new CimMethodParametersCollection();
                // The parameter is passed as ushort, the same type the stop call uses further
                // down.
                MethodParameters.Add(CimMethodParameter.Create("nSeconds", iInput_Seconds, CimFlags.In));

                IntelNetQueryObject.InvokeMethod(ciAdapter, "IdentifyAdapter", MethodParameters, -1);

                // Need to wait for the specified amount of time that device is blinking and
                // then turn off indicator - wait for seconds converting to milliseconds.
                System.Threading.Thread.Sleep(iInput_Seconds * 1000);

                //
                // Call Identify adapter seconds=0 so that the driver stops blinking and turns off the indicator.
                //

                MethodParameters.Dispose();

                MethodParameters = new CimMethodParametersCollection();
                // The zero is cast to ushort so that the stop call sends the same CIM type as the
                // start call.
                MethodParameters.Add(CimMethodParameter.Create("nSeconds", (ushort)0, CimFlags.In));

                IntelNetQueryObject.InvokeMethod(ciAdapter, "IdentifyAdapter", MethodParameters, -1);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Any failure in either call, or in the wait, is reported with the adapter name.
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRunTest, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
            }
            finally
            {
                // Runs whether the identify calls succeeded or not.
                IntelNetQueryObject.CleanUp();
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Only -Name and -Adapter are checked against each other; Seconds is checked in
        /// ProcessRecord.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // -Name or -Adapter
            if (! CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Resolves one adapter, not a list.
            ciAdapter = IntelNetQueryObject.GetAdapterObject(this, true, szInput_Name, Input_Piped_Adapters);
        }

        #endregion
    }

    /// <summary>
    /// Reads the partition bandwidth data of each adapter's port, either only the partition that
    /// matches the adapter or, with -NicPartitionView, every partition of the port once.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterBandwidthPercentages", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetAdapterBandwidthPercentages : PSCmdlet
    {
        #region Private Member Variables

        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Port numbers already output, kept across records, so adapters that share a port print
        /// that port's partitions only once.
        /// </summary>
        private List<UInt16> PortDisplayList = new List<UInt16>();

        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        #region Private Input/Output Variables

        private CimInstance[] Input_Piped_Adapters = null;
        private string[] szInput_Name = null;
        /// <summary>
        /// Backs -NicPartitionView and decides between output per port and output per adapter.
        /// </summary>
        private bool bInput_PartitionView = false;

        #endregion

        #region In/Out properly methods (Code for parameters used by cmdlet)

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public SwitchParameter NicPartitionView
        {
            get { return bInput_PartitionView; }
            set { bInput_PartitionView = value; }
        }

        #endregion

        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            // Resolves the adapters first, so each one is queried inside its own try and a failure
            // on one adapter does not stop the others.
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance adapter in AdapterList)
            {
                CimInstance csCmdStatus = null;
                
                try
                {
                    // The net service instance is queried again for each adapter, and the first
                    // instance returned is used.
                    CimInstance ciNetService = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));

                    CimMethodParametersCollection MethodParameters = new CimMethodParametersCollection();
                    MethodParameters.Add(CimMethodParameter.Create("szDeviceID", adapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));

                    CimMethodResult Result = IntelNetQueryObject.InvokeMethod(ciNetService, "GetPartitionsForPort", MethodParameters, -1);

                    // A stop message means the provider refused the request; the empty throw hands
                    // it to the catch.
                    csCmdStatus = CommonCode.GetStopMessage(Result);
                    if (csCmdStatus != null)
                    {
                        throw new Exception("");
                    }

                    // The out parameter is cast directly to a CimInstance array; any failure here
                    // ends in the generic bandwidth error.
                    CimInstance[] partitions = (CimInstance[])Result.OutParameters["Partitions"].Value;

                    // NicPartitionView         output all partitions of the port once
                    // otherwise                output only the partition of this device

                    if (bInput_PartitionView)
                    {
                        // Unboxing requires that the stored value really is a UInt16; any other
                        // type throws, and the catch reports the generic error.
                        UInt16 PortNumber = (UInt16)adapter.CimInstanceProperties["PortNumber"].Value;

                        // The first adapter seen on a port writes all of that port's partitions;
                        // later adapters on the same port write nothing.
                        if (!PortDisplayList.Contains(PortNumber))
                        {
                            PortDisplayList.Add(PortNumber);
                            WriteObject(partitions, true);
                        }
                    }
                    else
                    {
                        foreach (CimInstance partition in partitions)
                        {
                            // The first partition whose DeviceGuid matches the adapter's DeviceID
                            // is written, and the search stops; if none matches, nothing is output
                            // and no error is raised.
                            if (partition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(adapter.CimInstanceProperties["DeviceID"].Value))
                            {
                                WriteObject(partition, true);
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    if (csCmdStatus != null)
                    {
                        WriteError(new ErrorRecord(new Exception(csCmdStatus.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, adapter));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToGetBW, adapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, adapter));
                    }
                }
                finally
                {
                    // Runs after each adapter, whether it succeeded or not.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only -Name and -Adapter are validated; the switch needs no conflict check.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // -Name or -Adapter
            if (! CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Recomputed on every record from -Name or from the piped adapters; PortDisplayList is
            // not reset here.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
        }
        #endregion
    }
}
