using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Runtime.InteropServices;

namespace Intel.PowerShell.Network.Adapter
{
    [Cmdlet(VerbsDiagnostic.Test, "IntelNetDiagnostics", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "NameAndPass")]
    public class TestIntelNetDiagnostics : PSCmdlet
    {
        List<CimInstance> AdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject;
        //HardwareDiagnosticsCategory
        //Category of diagnostic that performs testing of the different hardware components on the network adapter
        //Test= Hardware
        //
        //ConnectionDiagnosticsCategory
        //Category of diagnostic that performs testing relative to connectivity issues with a link partner
        //Test= Connection
        //
        //CableDiagnosticsCategory
        //Category of diagnostic that determines the health of all the Ethernet cable pairs on the adapter
        //Test= Cable
        private enum diagTests
        {
            Hardware = 1,
            Connection = 4,
            Cable = 2,
            All = 10
        }
        private int iTest;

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

        private string szInput_Test;
        [Parameter(Mandatory = true,
        ValueFromPipeline = false
        )]
        [ValidateNotNullOrEmpty]
        [ValidateSet("Hardware", "Connection", "Cable", "All")]
        public string Test
        {
            get { return szInput_Test; }
            set { szInput_Test = value; }
        }

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            // Created once per pipeline and reused for every record and adapter.
            IntelNetQueryObject = new IntelNetWMIQuery(@"root\intelncs2");
        }

        protected override void ProcessRecord()
        {
            // The conflict check runs for every pipeline record, so piping adapters while also
            // passing -Name fails on the first record. The exception it throws ends the whole
            // command.
            CheckForConflictingParameters();

            SetCommonVariables();

            foreach (CimInstance ciAdapter in AdapterList)
            {
                CimInstance[] ciDiagTests = IntelNetQueryObject.AssociationQuery(ciAdapter, "IANET_DIAGTEST");

                //Choose the Diagnostic based on the user input
                List<CimInstance> testsToRun = new List<CimInstance>();

                foreach (CimInstance ciDiagTest in ciDiagTests)
                {
                    // TestCategoryId is compared as text with the enum value, so Hardware matches
                    // "1", Cable "2" and Connection "4". All is matched by name, so every test is
                    // taken whatever its category, and its value 10 plays no part.
                    if ((ciDiagTest.CimInstanceProperties["TestCategoryId"].Value.ToString().Equals(iTest.ToString()) == true) || szInput_Test.Equals("All", StringComparison.OrdinalIgnoreCase))
                    {
                        testsToRun.Add(ciDiagTest);
                    }
                }

                if (testsToRun.Count == 0)
                {
                    // Reporting this is not terminating. The empty list still passes through the
                    // try block, so only cleanup happens for this adapter.
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.CannotRunTest, ciAdapter.CimInstanceProperties["Name"].Value)),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        ciAdapter));
                }

                try
                {

                    foreach (CimInstance ciTestToRun in testsToRun)
                    {
                        CimMethodParametersCollection method_params = new CimMethodParametersCollection();
                        // RunTest takes the adapter as a reference parameter named SystemElement.
                        method_params.Add(CimMethodParameter.Create("SystemElement", ciAdapter, CimType.Reference, CimFlags.In));

                        IntelNetQueryObject.InvokeMethod(ciTestToRun, "RunTest", method_params);

                        //Format the Diagnostic name to avoid encoding chars in the query
                        String szWQLWhere = IntelNetQueryObject.WQLWhereFormat(new string[] { "DiagnosticName" },
                            new string[] { ciTestToRun.CimInstanceProperties["Name"].Value.ToString() },
                            new string[] { "=" });

                        // Results are looked up after the test runs, matching the test's Name
                        // against DiagnosticName.
                        CimInstance[] ciInstanceTest = IntelNetQueryObject.WQLSelectQuery("IANET_DIAGRESULT", szWQLWhere);

                        foreach (CimInstance ciTest in ciInstanceTest)
                        {
                            String szExtendedResult = (String)ciTest.CimInstanceProperties["ExtendedResult"].Value;
                            // This removes the two-character sequence backslash plus n, not a real
                            // newline. For example, "Link OK\nSpeed" written with a literal
                            // backslash becomes "Link OKSpeed".
                            ciTest.CimInstanceProperties["ExtendedResult"].Value = szExtendedResult.Replace("\\n", "");
                        }

                        //Write out the results
                        WriteObject(ciInstanceTest, true);
                    }
                }
                catch
                {
                    // Any exception from running or reading a test lands here. The remaining tests
                    // for this adapter are skipped, and the loop moves on to the next adapter.
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRunTest, ciAdapter.CimInstanceProperties["Name"].Value.ToString())),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        ciAdapter));
                }
                finally
                {
                    // Runs after each adapter, whether its tests succeeded, failed or none were
                    // selected.
                    IntelNetQueryObject.CleanUp();
                }
            } //end Cimlist foreach loop
        }

        //Verifies that multiple sets of parameters that cannot be used together are not used concurrently
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        //Performs 
        //1. Verifies required user input is present
        //2. Queries for the relevant WMI objects
        //3. Sets all common variables
        protected void SetCommonVariables()
        {
            // AdapterList is replaced on every record, not added to.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
            // Parsing ignores case, so "cable" gives 2. ValidateSet has already limited the input
            // to the enum names.
            iTest = Convert.ToInt32(Enum.Parse(typeof(diagTests), szInput_Test, true));
        }

    } //end cmdlet

} //end namespace
