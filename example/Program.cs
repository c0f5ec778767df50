/*
 * Runs one pass through a project's life with FileModuleHelper. It clears leftovers, makes a
 * workspace, writes a page, saves it to the project path, closes, and reopens and lists the
 * restored files. It then writes an emergency copy and a timed backup before closing. Any
 * exception, including one from a missing argument, prints its type and message and ends with exit
 * code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileModule;

namespace FileModule.Example
{
    /// <summary>
    /// Does what a host program does with FileModuleHelper: arguments are a temp folder entry and
    /// a project-file path.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                var helper = new FileModuleHelper(new List<string> { args[0] });
                helper.ClearResidualWorkSpace();
                var workspace = helper.New("demo");
                Console.WriteLine("New: " + workspace);
                File.WriteAllText(Path.Combine(workspace, "page1.txt"), "page 1");
                helper.Save(args[1]);
                Console.WriteLine("Save: " + args[1]);
                helper.Close();
                Console.WriteLine("Close");
                helper.Open(args[1]);
                Console.WriteLine("Open: " + helper.WorkPlacePath);
                foreach (var file in Directory.GetFiles(helper.WorkPlacePath))
                {
                    Console.WriteLine("  " + Path.GetFileName(file));
                }
                helper.InitTempSave(2);
                helper.SaveTemp(null, () => args[1]);
                Console.WriteLine("SaveTemp: " + string.Join(", ", Directory.GetFiles(helper.TempFolderPath, "*.xjp")));

                var saved = new ManualResetEventSlim();
                helper.SaveProject += (sender, e) => saved.Set();
                // Starts set, so the wait further down returns at once unless a backup run has
                // reset it; the timer is stopped only once that run sets it again or 5 s pass.
                var blocking = new ManualResetEventSlim(true);
                helper.StartTimingSave(500, new BackUpTimerCallbackState(blocking, () => { }, () => { }, args[1]));
                // Wait returns false after 5 s rather than throwing, so a SaveProject event that
                // never fires prints False.
                Console.WriteLine("SaveProject raised: " + saved.Wait(5000));
                blocking.Wait(5000);
                helper.StopTimingSave();
                Console.WriteLine("Backups: " + string.Join(", ", Directory.GetFiles(FileModuleHelper.TimingSaveFileDirectoryPath, "*.xjp")));
                helper.Close();
                Console.WriteLine("Close");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + ": " + e.Message);
                return 1;
            }
        }
    }
}
