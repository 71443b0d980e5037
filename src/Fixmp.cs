/*
 * Replaces an installed data provider package with a newer one from the working folder, using
 * Windows Installer. Main runs only when no arguments are given. It reads the product's install
 * directory through a native call, checks that both the installed mp.msi and the new mp.msi exist
 * and are different files, and backs up the installed package as mp.msi.sav. It then uninstalls
 * with the old package, copies the new package over it, and installs from that copy. Each step
 * stops at the first failure and reports through the console.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

public class Fixmp
{
    /// <summary>
    /// Set only by ParseArgumentList and read once in Main; when it stays false, Main prints the
    /// usage text and does nothing else.
    /// </summary>
    private static bool doInstall = false;
    
	public static void Main(String[] args)
	{
		ParseArgumentList(args);
		
		if (doInstall == false)
		{
			ShowSyntax();
			return;
		}

        // *******
        // Get the iSeries Access install directory
        uint			bufferSize = 512;
        // The buffer capacity and bufferSize start at the same 512, so the native call is told the
        // true room available; bufferSize is passed by reference, so the call may change it.
        StringBuilder	buffer = new StringBuilder(Convert.ToInt32(bufferSize));
        String			installPath = String.Empty;
        uint			rc;

        try 
        {
            // A nonzero return code means failure; any exception from the native call, such as the
            // DLL not being found, is caught below and also ends the run.
            rc = cwbcore.cwbAD_GetInstallPath(buffer, ref bufferSize);
            if (rc != 0) 
            {
                PrintString("Unable to get the iSeries Access Install Path.  RC: " + Convert.ToString(rc) 
                    + ".  Processing failed.");
                return;
            }

            installPath = buffer.ToString();
            if (installPath == null || installPath == String.Empty)
            {
                PrintString("Unable to determine the iSeries Access Install Path.  Processing failed.");
                return;
            }
            PrintString("iSeries Access Install Path: " + installPath);
        }
        catch (Exception e)
        {
            PrintString("An unexpected exception occurred when trying to retrieve the iSeries Access install"
                 + " directory.  Processing failed.");
            PrintString(" ");
            PrintString(e.Message);
            return;
        }

        // Get the current directory
        String currentDirectory = String.Empty;

        try
        {
            currentDirectory = Directory.GetCurrentDirectory();
            if (currentDirectory == null || currentDirectory == String.Empty)
            {
                PrintString("Unable to determine the current directory.  Processing failed.");
                return;
            }
            PrintString("Current Directory: " + currentDirectory);
        }
        catch (Exception e)
        {
            PrintString("An unexpected exception occurred when trying to retrieve the current directory.  "
                + "Processing failed.");
            PrintString(" ");
            PrintString(e.Message);
            return;
        }

        // *******
        // Make sure there is an mp.msi file in the install directory
        String oldMsiFileName = installPath + @"\mp.msi";
        // The new package is taken from the working folder, which must not be the install directory.
        String newMsiFileName = currentDirectory + @"\mp.msi";
        String savedMsiFileName = installPath + @"\mp.msi.sav";

        // Both packages must be present before anything is changed, so a missing file leaves the
        // machine untouched.
        if (File.Exists(oldMsiFileName) == false) 
        {
            PrintString("Unable to find file " + oldMsiFileName + ".  Processing failed.");
            return; // ==========>
        }

        if (File.Exists(newMsiFileName) == false) 
        {
            PrintString("Unable to find file " + newMsiFileName + ".  Processing failed.");
            return; // ==========>
        }

        // Full paths are compared without regard to case, so "C:\X\mp.msi" and "c:\x\MP.MSI" count
        // as the same file. This stops a run from inside the install directory, where both
        // existence checks above would pass on one file.
        if (String.Compare(Path.GetFullPath(newMsiFileName), Path.GetFullPath(oldMsiFileName), true) == 0)
        {
            PrintString("Unable to replace " + oldMsiFileName + " with itself; run this program from a separate"
                + " directory.  Processing failed.");
            return; // ==========>
        }
            
        // *******
        // Copy the mp.msi file to mp.msi.sav.  Make sure the user is OK with overwriting an existing copy
        if (File.Exists(savedMsiFileName) == true)
        {
            bool dataIsValid = false;
            // Matching is case-insensitive, so "y" and "n" are accepted, while any other reply
            // such as "yes" or an empty line asks again. A null reply, which ReadLine returns at
            // end of input, counts as No so the loop cannot spin forever.
            while (dataIsValid == false)
            {
                PrintString("File " + savedMsiFileName + " already exists.  Overwrite it (Y/N)? ");
                String response = Console.ReadLine();

                if (response == null || response.ToUpper().Equals("N"))
                {
                    PrintString("Unable to save a backup copy of " + savedMsiFileName + ".  Processing failed.");
                    return; // ==========>
                }
              
                if (response.ToUpper().Equals("Y"))
                {
                    dataIsValid = true;
                }
            }
        }

        PrintString("Saving backup copy of " + oldMsiFileName + " as " + savedMsiFileName + ".");
        // The backup is taken before the uninstall, so the original package survives later steps;
        // overwrite is true because consent was already given or no backup existed.
        File.Copy(oldMsiFileName, savedMsiFileName, true);
        
        // *******
        // Uninstall the existing version.

        PrintString("Uninstalling existing version of IBM.Data.DB2.iSeries.dll.");
        // The uninstall must run from the old package before that package is overwritten at the
        // same path. CWBALLOW=1 is passed to both msiexec calls.
        Process uninstallProcess = Process.Start("msiexec", "/x \"" + oldMsiFileName + "\" CWBALLOW=1");
        // ExitCode is read only after WaitForExit, because the value is available only once the
        // process has ended.
        uninstallProcess.WaitForExit(); 
        int uninstallExitCode = uninstallProcess.ExitCode;
        PrintString("uninstallProcess exit code: " + Convert.ToString(uninstallExitCode));
        uninstallProcess.Close();

        if (uninstallExitCode != 0) 
        {
            // 1602 is the Windows Installer code for a user cancel; every other nonzero code is
            // reported as a failure. In both cases nothing has been replaced yet.
            if (uninstallExitCode == 1602) 
            {
                PrintString("Installation aborted by user.");
            }
            else 
            {
                PrintString("Uninstall of msi file " + oldMsiFileName + " failed with return code " 
                    + Convert.ToString(uninstallExitCode) + ".  Processing failed.");
            }
            return; // ==========>
        }

        // *******
        // Copy the new mp.msi into the install directory
        PrintString("Replacing " + oldMsiFileName + " with the new version " + newMsiFileName);
        // Overwrites the installed mp.msi, so the install below and any later uninstall use the
        // new package.
        File.Copy(newMsiFileName, oldMsiFileName, true);
        
        // *******
        // Install the new version
        PrintString("Installing new version of IBM.Data.DB2.iSeries.dll.");
        // /qr runs the install with reduced UI. INSTALLDIR points back at the directory read
        // earlier, so the new version goes where the old one was.
        Process installProcess = Process.Start("msiexec", "/i \"" + oldMsiFileName 
            + "\" /qr CWBALLOW=1 INSTALLDIR=\"" + installPath + "\"");
        installProcess.WaitForExit(); 
        int installExitCode = installProcess.ExitCode;
        PrintString("installProcess exit code: " + Convert.ToString(installExitCode));
        installProcess.Close();

        // Failure at this point leaves no provider installed, because the old version has already
        // been removed. mp.msi.sav still holds the original package for restoring it.
        if (installExitCode != 0) 
        {
            if (installExitCode == 1602) 
            {
                PrintString("Installation aborted by user.");
                PrintString("WARNING: original file IBM.Data.DB2.iSeries.dll is no longer installed.");
            }
            else 
            {
                PrintString("Install of msi file " + newMsiFileName + " failed with return code " 
                    + Convert.ToString(installExitCode) + ".  Processing failed.");
                PrintString("WARNING: original file IBM.Data.DB2.iSeries.dll is no longer installed.");
            }
            return; // ==========>
        }

        PrintString("Installation complete.");
	}

    internal class cwbcore 
    {
        /// <summary>
        /// Binds to an export of cwbcore.dll by the entry point given here. CharSet.Unicode
        /// marshals the StringBuilder as a wide-character buffer that the native side fills with
        /// the path.
        /// </summary>
        [DllImport("cwbcore.dll", EntryPoint = "#3031", CharSet = CharSet.Unicode)]
        internal static extern uint cwbAD_GetInstallPath (
            StringBuilder		caPath, 
            ref uint			bufSize
            );
    }

    private static void PrintString(String str) 
    {
        Console.WriteLine(str);
    }

	private static void ShowSyntax()
	{
        Console.WriteLine(" ");
        Console.WriteLine("This program can be used to install a test version");
        Console.WriteLine("of the IBM.Data.DB2.iSeries.dll .NET data provider onto your PC.");
        Console.WriteLine("To install the test version, first create a separate");
        Console.WriteLine("subdirectory on your pc, and copy this program and the");
        Console.WriteLine("corresponding mp.msi into the subdirectory.");
        Console.WriteLine(" ");
        Console.WriteLine("MAKE SURE YOU DON'T PLACE THEM INTO THE iSeries Access for Windows DIRECTORY!");
        Console.WriteLine(" ");
        Console.WriteLine("This program will perform the following steps:");
        Console.WriteLine("(1) Make a backup copy of the existing mp.msi file as mp.msi.sav.");
        Console.WriteLine("(2) Uninstall the existing provider using the existing mp.msi file.");
        Console.WriteLine("(3) Copy the new mp.msi file from this directory into the iSeries Access for Windows"  
            + " directory.");
        Console.WriteLine("(4) Install the new provider using the new mp.msi file.");
        Console.WriteLine(" ");
        Console.WriteLine("To restore the original provider version later,");
        Console.WriteLine("simply copy mp.msi.sav from the iSeries Access for Windows directory");
        Console.WriteLine("into this directory as mp.msi, and then run this program again.");
	}

	/// <summary>
	/// Any argument at all, such as "/?", turns off the install and shows the usage text. Only a
	/// bare run with zero arguments proceeds.
	/// </summary>
	private static void ParseArgumentList(String[] args)
	{
        if (args.Length == 0) 
        {
            doInstall = true;
        }
        else 
        {
            doInstall = false;
        }
	}
}
