/*
 * Launches the agent executable that ships beside this assembly as a windowless child process and
 * hands the Process back, along with whether Start began a new process. Only standard error is
 * read here, into the log; the caller must use the redirected input and output.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using static GitHub.Evvira.Diagnostics;

namespace GitHub.Evvira
{
    [Export(typeof(AgentProcessOperations))]
    internal class AgentProcessOperations
    {
        public virtual void StartAgentProcess(out Process process, out bool newProcessStarted)
        {
            process = new Process();
            process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "service", "dist", "evvira-agent-win.exe");
            process.StartInfo.Arguments = "--stdio";
            if (Reporting.IsDebug)
            {
                // Set on this process before StartInfo.Environment is first read, so the child's
                // environment, which is copied from the parent, also contains it.
                Environment.SetEnvironmentVariable("GITHUB_EVVIRA_DEBUG", "true");
                process.StartInfo.Arguments += " --debug";
                process.StartInfo.Environment.Add("GH_EVVIRA_DEBUG_UI_PORT", "8180");
            }
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;
            process.ErrorDataReceived += (sender, args) =>
            {
                Reporting.Log("stderr: ", args.Data);

            };
            process.Exited += (sender, args) =>
            {
                Reporting.Log("stderr: ", "Process exited");
            };
            newProcessStarted = process.Start();
            // Asynchronous reading of standard error may only begin after Start; calling it
            // earlier throws.
            process.BeginErrorReadLine();
        }
    }
}
