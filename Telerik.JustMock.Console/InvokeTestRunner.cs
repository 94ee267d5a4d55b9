using System;
using System.Diagnostics;

namespace Telerik.JustMock.Console
{
    /// <summary>
    /// Starts the runner with the prepared start info, echoes its stdout and stderr line by line,
    /// and returns its exit code, or 202/203 when it cannot be started.
    /// The Process, with its handle and pipes, is disposed on every path.
    /// </summary>
    static class InvokeTestRunner
    {
        internal static int ExecuteTestRunner(ProcessStartInfo pInfo)
        {
            using var process = new Process { StartInfo = pInfo };

            // e.Data is null when a stream closes, so one empty line may be written at the end.
            process.OutputDataReceived += (sender, e) => System.Console.Out.WriteLine(e.Data);
            process.ErrorDataReceived += (sender, e) => System.Console.Error.WriteLine(e.Data);

            try
            {
                if (process.Start())
                {
                    // Async reading must begin only after Start; it keeps full redirected pipes
                    // from blocking the child.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // This overload also waits for the async output handlers to drain before
                    // ExitCode is read.
                    process.WaitForExit();
                    return process.ExitCode;
                }
                else
                {
                    System.Console.Error.WriteLine("Could not start process");
                    return 202;
                }
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine("An error occured while starting the provided application: {0}", ex);
                return 203;
            }
        }
    }
}
