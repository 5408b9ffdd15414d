/*
 * Changes or resets one advanced setting on adapter teams in the root\intelncs2 CIM namespace.
 * Settings come either from team names combined with a DisplayName or RegistryKeyword, which are
 * looked up as IANet_TeamSetting instances, or from piped setting objects checked to derive from
 * that class. Each setting is then either reset with SetDefault, or given the new value and passed
 * to ValidateAndSetSetting, whose stop message, if any, becomes a non-terminating error. Settings
 * that succeed are collected and re-read in EndProcessing, so the written objects show their
 * values after the change. SetCommonVariablesAndCheckForConflicts must run first in each record,
 * because it fills the fields the rest of ProcessRecord reads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Resources;
using System.Management.Automation;

using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Intel.PowerShell.Network.Team
{
    [Cmdlet(VerbsCommon.Set, "IntelNetTeamSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetTeamSetting : PSCmdlet
    {
        #region members
        /// <summary>
        /// Teams resolved from TeamName. It stays as the initial empty list when no team names are
        /// given, and that empty list is what sends ProcessRecord down the piped-settings path.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        /// <summary>
        /// Settings whose change or reset raised no exception; they are re-read and written in
        /// EndProcessing.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        /// <summary>
        /// The single value applied to every setting: RegistryValue when given, otherwise
        /// DisplayValue.
        /// </summary>
        private Object oNewSettingValue;
        /// <summary>
        /// RegistryKeyword or DisplayName, whichever was given, with RegistryKeyword preferred. It
        /// is used only in error messages and is not set when neither is given.
        /// </summary>
        private String szCurrentSetting;
        private SwitchParameter bInput_Reset = false;
        #endregion

        #region objects
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        #region input parameters
        //Network Adapter Objects
        /// include>ObvaLin.xml:Param_Setting_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Setting
        {
            get { return (Input_Piped_Settings); }
            set { Input_Piped_Settings = value; }
        }
        private CimInstance[] Input_Piped_Settings = null;

        /// include>ObvaLin.xml:Param_DisplayName_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false),
        ValidateNotNullOrEmpty()]
        public String DisplayName
        {
            get { return (szInput_DisplayName); }
            set { szInput_DisplayName = value; }
        }
        private String szInput_DisplayName;

        /// include>ObvaLin.xml:Param_RegistryKeyword_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false),
        ValidateNotNullOrEmpty()]
        public String RegistryKeyword
        {
            get { return (szInput_RegistryKeyword); }
            set { szInput_RegistryKeyword = value; }
        }
        private String szInput_RegistryKeyword;

        /// include>ObvaLin.xml:Param_NewValue_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false),
        ValidateNotNullOrEmpty()]
        public Object DisplayValue
        {
            get { return (oInput_DisplayValue); }
            set { oInput_DisplayValue = value; }
        }
        private Object oInput_DisplayValue;

        /// include>ObvaLin.xml:Param_NewValue_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false),
        ValidateNotNullOrEmpty()]
        public Object RegistryValue
        {
            get { return (oInput_CurrentValue); }
            set { oInput_CurrentValue = value; }
        }
        private Object oInput_CurrentValue;

        /// include>ObvaLin.xml:Param_AdapterName_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false),
        ValidateNotNullOrEmpty()]
        public String[] TeamName
        {
            get { return (szInput_TeamName); }
            set { szInput_TeamName = value; }
        }
        private String[] szInput_TeamName = null;

        /// include>ObvaLin.xml:Param_Reset_SetIntelNetTeamSettingMember/*</include>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            get { return (bInput_Reset); }
            set { bInput_Reset = value; }
        }
        #endregion

        #region helper functions
        //Call CommonCode function to check if user has sufficient rights <paramref name="AdminCheck"/>
        //Call CommonCode function to check if ANS has been inistalled <paramref name="ANSInstallCheck"/>
        //Determine which name space to use <paramref name="IntelNetWMIQuery"/>
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }//END BeginProcessing

        protected override void ProcessRecord()
        {
            List<CimInstance> CombinedSettings = new List<CimInstance>();

            SetCommonVariablesAndCheckForConflicts();
            // A non-empty team list means team names were given; otherwise the piped settings are
            // used.
            if(TeamList.Count != 0)
            {
                foreach(CimInstance Team in TeamList)
                {
                    String szWQLQuery = null;

                    // RegistryKeyword drives the lookup when present, DisplayName otherwise. Each
                    // filter ANDs three conditions: ParentId equals the team's Name, the chosen
                    // key matches, and ExposeLevel differs from HIDDEN_SETTING, so a hidden
                    // setting is never selected by name.
                    if(szInput_RegistryKeyword != null)
                    {
                        szWQLQuery = IntelNetQueryObject.WQLWhereFormat(
                                        new String[] {"ParentId", "RegistryKeyword", "ExposeLevel"},
                                        new String[] {Team.CimInstanceProperties["Name"].Value.ToString(),
                                                        szInput_RegistryKeyword,
                                                        Constants.HIDDEN_SETTING.ToString()},
                                        new String[] {"=", "=", "!="},
                                        new String[] {"AND", "AND"}
                                        );
                    }
                    else
                    {
                        szWQLQuery = IntelNetQueryObject.WQLWhereFormat(
                                        new String[] {"ParentId", "DisplayName", "ExposeLevel"},
                                        new String[] {Team.CimInstanceProperties["Name"].Value.ToString(),
                                                        szInput_DisplayName,
                                                        Constants.HIDDEN_SETTING.ToString()},
                                        new String[] {"=", "=", "!="},
                                        new String[] {"AND", "AND"}
                                        );
                    }

                    // Only the first matching setting per team is taken. A team with no match gets
                    // a non-terminating error, and the other teams still continue.
                    CimInstance Setting = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamSetting", szWQLQuery));

                    if(Setting != null)
                    {
                        CombinedSettings.Add(Setting);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(System.String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, Team.CimInstanceProperties["TeamName"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                }
            }
            else
            {
                // Piped objects that do not derive from IANet_TeamSetting are reported and skipped
                // rather than stopping the record.
                foreach(CimInstance Setting in Input_Piped_Settings)
                {
                    if(!CommonCode.ValidateSuperClass(Setting, "IANet_TeamSetting"))
                    {
                        WriteError(new ErrorRecord(new Exception(System.String.Format(OutputMessages.FailedToSetSetting, Setting.CimInstanceProperties["TeamName"].Value, Setting.CimInstanceProperties["Name"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                    else
                    {
                        CombinedSettings.Add(Setting);
                    }
                }

            }

            foreach(CimInstance Setting in CombinedSettings)
            {
                CimInstance StopMessage = null;
                try
                {
                    // With Reset unset the new value is validated and applied; with Reset set only
                    // SetDefault is invoked, and oNewSettingValue is not used.
                    if(bInput_Reset != true)
                    {
                        // Names the property whose value becomes the method's CurrentValue
                        // argument.
                        String szValueName = "CurrentValue";

                        // When RegistryValue is given, the new value goes into CurrentValues for
                        // multi-string settings or CurrentValue otherwise, and the method's
                        // DisplayValue argument keeps the setting's existing display value. When
                        // DisplayValue is given it is the other way round. For example,
                        // RegistryValue 1 on a plain setting sends CurrentValue 1 alongside the
                        // old DisplayValue.
                        if(oInput_CurrentValue != null)
                        {
                            if(CommonCode.ValidateClass(Setting, "IANet_AdapterSettingMultiString"))
                            {
                                Setting.CimInstanceProperties["CurrentValues"].Value = oNewSettingValue;
                                szValueName = "CurrentValues";
                            }
                            else
                            {
                                Setting.CimInstanceProperties["CurrentValue"].Value = oNewSettingValue;
                            }
                        }
                        else
                        {
                            Setting.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                        }

                        CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();

                        MethodParams.Add (CimMethodParameter.Create( "CurrentValue",
                                                                       Setting.CimInstanceProperties[szValueName].Value,
                                                                       CimFlags.In));

                        MethodParams.Add(CimMethodParameter.Create( "DisplayValue",
                                                                       Setting.CimInstanceProperties["DisplayValue"].Value,
                                                                       CimFlags.In));

                        MethodParams.Add(CimMethodParameter.Create( "SetValuesOnNoError",
                                                                      Constants.SET_IGNORE_WARNINGS,
                                                                      CimFlags.In));

                        //ValidateValues
                        StopMessage = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(Setting, "ValidateAndSetSetting", MethodParams));

                        // The empty exception jumps to the catch block, which reports the stop
                        // message's MessageText; the setting is then not added to
                        // ModifiedSettingList.
                        if(StopMessage != null)
                        {
                            throw(new Exception(""));
                        }
                    }
                    else
                    {
                        //This is a reset function
                        IntelNetQueryObject.InvokeMethod(Setting, "SetDefault");
                    }

                    // Reached after a set that returned no stop message, or after SetDefault
                    // returns; the reset result is not checked for a stop message.
                    ModifiedSettingList.Add(Setting);
                }
                catch
                {
                    // Without a stop message, the error text uses the setting's Caption and
                    // TeamName instead.
                    if(StopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(System.String.Format(OutputMessages.FailedToSetSetting, Setting.CimInstanceProperties["Caption"].Value, Setting.CimInstanceProperties["TeamName"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
                finally
                {
                    // Runs once per setting, after success or failure.
                    IntelNetQueryObject.CleanUp();
                }
            }


        }

        protected override void EndProcessing()
        {
            // Settings are re-read only here, after all records have been processed, so each
            // written object reflects every change made during the pipeline.
            foreach(CimInstance Setting in ModifiedSettingList)
            {
                //Refresh the object to get the updated info
                CimInstance temp = IntelNetQueryObject.GetUpdatedObject(Setting);
                WriteObject(temp, true);
            }
        }

        /// <summary>
        /// Team names and piped settings are checked against each other as the two ways of
        /// selecting settings.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            //If any parameter is specified then the others can not be
            if (!CommonCode.MutuallyExclusive(true,
                                          szInput_TeamName,
                                          Input_Piped_Settings))
            {

                throw(new Exception(OutputMessages.InvalidParameterSet));
            }

            // DisplayName and RegistryKeyword are checked against each other only when team names
            // are given, since one of them then names the setting to look up.
            if((szInput_TeamName != null)&&!CommonCode.MutuallyExclusive(true,
                                          szInput_DisplayName,
                                          szInput_RegistryKeyword))
            {
                throw(new Exception(OutputMessages.InvalidParameterSet));
            }

            //If any parameter is specified then the others can not be
            Object bReset = true;
            // The switch is turned into true or null, so an unset Reset is passed as null like an
            // unspecified value parameter. RegistryValue, DisplayValue and Reset are then checked
            // as three alternatives.
            if(bInput_Reset != true)
            {
                bReset = null;
            }

            if (!CommonCode.MutuallyExclusive(true,
                                          oInput_CurrentValue,
                                          oInput_DisplayValue,
                                          bReset))
            {

                throw(new Exception(OutputMessages.InvalidParameterSet));
            }
            return;
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // RegistryValue is preferred. With neither value given, as for a reset,
            // oNewSettingValue is null and is never read.
            if(oInput_CurrentValue != null)
            {
                oNewSettingValue = oInput_CurrentValue;
            }
            else
            {
                oNewSettingValue = oInput_DisplayValue;
            }


            if(szInput_RegistryKeyword != null)
            {
                szCurrentSetting = szInput_RegistryKeyword;
            }
            else if(szInput_DisplayName != null)
            {
                szCurrentSetting = szInput_DisplayName;
            }


            // Team names are resolved to team objects, and if none match, the record ends with an
            // error naming TeamName. Without team names, TeamList keeps its initial empty list.
            if(szInput_TeamName != null)
            {
                TeamList = IntelNetQueryObject.GetTeamObjects( this,
                                                                false,
                                                                szInput_TeamName,
                                                                null);
                if(TeamList.Count == 0)
                {
                    throw new Exception(System.String.Format(OutputMessages.InvalidString, "TeamName"));
                }

                return ;
            }
        }
        #endregion
    }
}
