using System;
using System.Diagnostics;
using System.Threading;

namespace XDM.Utils
{
    public class VirusScanner
    {
        public string ProgramName;
        public string Arguments;
        public string file;
        public VirusScanner(String prog,String arg,String file)
        {
            this.ProgramName = prog;
            this.Arguments = arg;
            this.file = file;
        }

        public void Scan()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = this.ProgramName;
                // The file path is wrapped in double quotes so a path with spaces reaches the
                // scanner as a single argument, placed after the configured arguments.
                p.StartInfo.Arguments = this.Arguments + " \"" + file + "\"";                
                p.Start();
                Logger.Log("Scan process started");
                p.Dispose();

            }catch(Exception ex)
            {
                Logger.Log(ex);
            }
        }

        public void StartScan()
        {            
            // Scan runs on its own thread; any failure to start the process is logged there, so
            // the caller never sees an error.
            Thread t = new Thread(new ThreadStart(Scan));
            t.Start();
        }
    }
}
