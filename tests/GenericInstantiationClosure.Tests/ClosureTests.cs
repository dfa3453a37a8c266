/*
 * Exercises two programs whose generic instantiations do not close: one is expected to fail type
 * loading in-process with a TypeLoadException, and the other to overflow the stack. A .NET stack
 * overflow ends the process and cannot be caught, so the second program runs as a child process
 * and the test inspects its exit code and the trace it writes to standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GenericInstantiationClosure.Tests
{
    public class ClosureTests
    {
        [Fact]
        public void Fail_InheritanceThrowsRecursiveGenericDefinition()
        {
            var exception = Assert.Throws<TypeLoadException>(() => Fail_Inheritance.Bench.Main());
            Assert.Contains("recursive generic definition", exception.Message);
        }

        [Fact]
        public void Fail_GenericMethod2OverflowsTheStackInCompute()
        {
            // The program's DLL is expected beside the test assembly and is started through the
            // dotnet host.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Fail_GenericMethod2.dll"))
            {
                RedirectStandardError = true,
            };
            bool overflow = false, compute = false;
            using (var process = Process.Start(start))
            {
                // The trace runs to tens of megabytes: read it while the process runs.
                for (string line; (line = process.StandardError.ReadLine()) != null;)
                {
                    // The flags are ORed over every line, so each one needs only a single matching
                    // line anywhere in the trace.
                    overflow |= line.StartsWith("Stack overflow");
                    compute |= line.Contains("Fail_GenericMethod_C.Compute");
                }
                process.WaitForExit();
                Assert.NotEqual(0, process.ExitCode);
            }
            Assert.True(overflow, "no stack overflow reported");
            Assert.True(compute, "no Fail_GenericMethod_C.Compute frame reported");
        }
    }
}
