// Stand-in for the maker's script runner (BackUpMySqlDb): runs a script file with Debian's mysql client.
using System;
using System.Diagnostics;
using System.IO;

namespace BackUpMySqlDb
{
    public class BackUp
    {
        public BackUp(Object owner_, Boolean silent_)
        {
        }

        /// <summary>
        /// Runs the script file against the database with the mysql client, which reads its own
        /// option files for the account; true when it exits 0.
        /// </summary>
        public Boolean RunScriptDbSync(String db_, String scriptFile_)
        {
            var psi = new ProcessStartInfo("mysql", "--database=" + db_)
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            using (Process proc = Process.Start(psi))
            {
                proc.StandardInput.Write(File.ReadAllText(scriptFile_));
                proc.StandardInput.Close();
                proc.WaitForExit();
                return proc.ExitCode == 0;
            }
        }
    }
}
