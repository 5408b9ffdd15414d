using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Intel.PowerShell.Network.Adapter;
using ObvaLin.Stubs;
using Xunit;

// The stand-in machine is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaLin.Tests
{
    // Hosts PowerShell with the module imported, on the stand-in machine as it starts.
    public abstract class ModuleTest : IDisposable
    {
        protected const string X710 = "Intel(R) Ethernet Converged Network Adapter X710";
        protected const string X710_2 = X710 + " #2";
        protected const string I350 = "Intel(R) Ethernet Server Adapter I350-T2";
        protected const string I350_2 = I350 + " #2";

        /// <summary>
        /// Each test gets its own shell, which is disposed in Dispose.
        /// </summary>
        protected readonly PowerShell Shell = PowerShell.Create();
        protected readonly List<string> Errors = new List<string>();
        protected readonly List<string> Warnings = new List<string>();

        protected ModuleTest()
        {
            // A test may change this process-wide variable, so every test starts from AMD64.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            // The machine state is shared across the process. Resetting it per test instance keeps
            // each test's changes out of the next one.
            Machine.Reset();
            // Importing by the assembly of a cmdlet type loads the module built with these tests.
            Shell.AddCommand("Import-Module").AddParameter("Assembly", typeof(GetIntelNetAdapter).Assembly).Invoke();
            // Value Name,DisplayValue: the named properties of each CimInstance piped in, as "value|value".
            Run("filter Value([string[]]$Name) { $o = $_; ($Name | ForEach-Object { $o.CimInstanceProperties[$_].Value -join ',' }) -join '|' }");
        }

        // Runs what a user types; returns the output as text and keeps the errors and warnings it wrote.
        protected List<string> Run(string script)
        {
            // Errors and Warnings hold only what the last script wrote, so asserts must read them
            // right after each Run.
            Errors.Clear();
            Warnings.Clear();
            Shell.Commands.Clear();
            Shell.Streams.ClearStreams();
            Shell.AddScript(script);
            List<string> output = new List<string>();
            try
            {
                // A terminating error throws before any output returns, so the output stays empty
                // and its message goes to Errors.
                output = Shell.Invoke().Select(o => o.ToString()).ToList();
            }
            catch (RuntimeException e)
            {
                Errors.Add(e.Message);
            }
            // Non-terminating errors are kept as their exception messages, the text a user would
            // see.
            Errors.AddRange(Shell.Streams.Error.Select(e => e.Exception.Message));
            Warnings.AddRange(Shell.Streams.Warning.Select(w => w.Message));
            return output;
        }

        public void Dispose()
        {
            Shell.Dispose();
        }
    }
}
