/*
 * Starts HybridShare.exe under the bundled runtime at Mono/bin/mono.exe, showing any startup error
 * in a message box and returning 1, or returning 0 once the process starts.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace HybridShare
{
public class Startup
  {
  public static int Main(String[] args)
    {
    try
      {
      // The relative Mono path and the HybridShare.exe argument resolve against the current
      // directory, so this makes them work from any launch location.
      Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
      string filename = Path.Combine("Mono", "bin");
      filename = Path.Combine(filename, "mono.exe");
      Process process = new Process();
      process.EnableRaisingEvents = false;
      process.StartInfo.FileName = filename;
      process.StartInfo.Arguments = "HybridShare.exe";
      process.Start();
      }
      catch(Exception ex)
        {
    		   MessageBox.Show(ex.Message, "Hybrid Share Startup Bug");
           return 1;
        }
    // Returns at once without waiting for the started process to exit.
    return 0;
    }
  }
}
