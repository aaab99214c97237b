/*
 * Runs a command-line helper that acts on each recognized argument in turn: it either writes a
 * batch file that sets an FQDN environment variable, or replaces this host's certificate entry in
 * a Java keystore. Main first creates a timestamped log file in the temp directory and opens the
 * shared static writer sw, and Log writes every message through that writer. For the certificate
 * argument, the code clears the keystore's read-only attribute and stops a Windows service. It
 * then runs keytool twice, delete then import, using the host name as the alias, and finally
 * starts the service again. The exit code is 0, or 1 when launching keytool throws or an exception
 * reaches Main's outer catch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace InstallUtils
{
    class Program
    {
        /*
         * All arguments for Install Utilities
         * Install Utilities exe name is InstallUtils.exe
         * Arguments and details are as follows
         * InstallUtils.exe -SETFQDN
         * This would produce an InstallUtilsOut.bat file in the current directory
         * This batch file would have local hostname environment variable FQDN set in it
         * InstallUtils.exe -ADDCERTIFICATE
         * This will remove existing certificate entries for the host FQDN in the keystore and will add new certificate
         */
        private const string param_fqdn = "-SETFQDN";
        private const string param_addcert = "-ADDCERTIFICATE"; 
        private const string batch_file = "InstallUtilsOut.bat";

        /// <summary>
        /// These paths are relative, so they resolve against the working directory: CertHost.der
        /// must sit two levels up, and jre and etc one level up. The quoted forms go onto the
        /// keytool command line so that paths with spaces stay one argument.
        /// </summary>
        public static string derfile = "\"" + Path.Combine("..", "..", "CertHost.der") + "\"";
        public static string keytool = Path.Combine("..", "jre", "bin", "keytool");
        public static string keystore = "\"" + Path.Combine("..", "etc", "keystore") + "\"";
        /// <summary>
        /// keystoreR is the unquoted keystore path, which FileInfo can use directly to check and
        /// clear the read-only attribute.
        /// </summary>
        public static string keystoreR = Path.Combine("..", "etc", "keystore");
        /// <summary>
        /// argadd and argdelete hold the real keytool command lines. The log variants repeat them
        /// with the store password replaced by asterisks, so the log never contains the password.
        /// </summary>
        public static string argadd = string.Empty;
        public static string argdelete = string.Empty;
        public static string argaddlog = string.Empty;
        public static string argdeletelog = string.Empty;
        public static string LogFileName = string.Empty;
        /// <summary>
        /// sw is the writer shared by Main and Log and is assigned in Main. A Log call made while
        /// it is unset or closed lands in Log's catch and is printed to the console instead.
        /// </summary>
        public static StreamWriter sw;

        /// <summary>
        /// Asks DNS for the entry of the local host name and returns the resolved HostName, which
        /// is usually fully qualified. It falls back to Environment.MachineName when that name is
        /// empty or the lookup throws, so callers get a string rather than an exception.
        /// </summary>
        public static string GetLocalhostFqdn()
        {
            try
            {
                string hostName = Dns.GetHostName();
                Log("MachineName :" + System.Net.Dns.GetHostName());
                System.Net.IPHostEntry ipHost = System.Net.Dns.GetHostEntry(hostName);
                Log("HostName :" + ipHost.HostName.ToString());
                if (ipHost != null && !string.IsNullOrEmpty(ipHost.HostName))
                    return ipHost.HostName;
                else{
                    Log("ipHost or HostName null. Returning machine name :" + System.Environment.MachineName);
                    return System.Environment.MachineName;
                }
            }
            catch (Exception e)
            {
                Log("error in getting fqdn name Returning Machinename :" + System.Environment.MachineName);
                Log("Exception :" + e.Message);
                Console.WriteLine("Error occured while retrieving FQDN of the host" + e.Message);
                return System.Environment.MachineName;
            }
        }
        /// <summary>
        /// Builds the log file name from the culture-dependent long date and long time strings.
        /// Commas, slashes, spaces and colons are stripped so the result is a usable file name. The
        /// file is created empty and closed so that Main can open its own writer on it. If creation
        /// fails, the error is only printed to the console.
        /// </summary>
        public static void CreateLogFile()
        {
            try
            {
                string today = DateTime.Now.ToLongDateString();
                string now = DateTime.Now.ToLongTimeString();
                string tempDir = Path.GetTempPath();
                today = today.Replace(",", "");
                today = today.Replace("/", "");
                today = today.Replace(" ", "");
                now = now.Replace(":", "");
                now = now.Replace(" ", "");
                LogFileName = tempDir + "AddCert-" + today + "-" + now + ".txt";
                // Names only change once per second. If a run in the same second already made the
                // file, a "-new" suffix is added instead.
                if (File.Exists(LogFileName))
                    LogFileName = tempDir + "AddCert-" + today + "-" + now + "-new.txt";
                FileStream fs = File.Create(LogFileName);
                fs.Close();
	  }catch(Exception e){
                Console.WriteLine("Error occured while creating the log" + e.Message);
            }
        }
        public static void Log(string Msg)
        {
            try
            {
                // Each log line is prefixed with the short date, the long time and " ==> ".
                string Buffer = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + " ==> ";
                sw.WriteLine(Buffer + Msg);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occured while writing the log information" + e.Message);
            }
        }
        static int Main(string[] args)
        {
            string fqdn = string.Empty;
            int retval = 0, waitCount = 0, i = 0;
            bool readonlyerror = false;
            try{
                CreateLogFile();
                sw = new StreamWriter(LogFileName);
                Log("Number of arguments Passed :" + args.Length.ToString());
                // Arguments are handled in the order given, and both options may be passed in one
                // call; each matching argument runs its own block.
                for (i = 0; i < args.Length; i++)
                {
                     Log("Argument :" + args[i]);
                    // Write routine to set environment variable FQDN for scripting i.e. for Windows command line ending with .bat .cmd and for DOS NT Shell with .BTM
                    if (args[i].ToUpper() == param_fqdn)
                    {
                        // Write to batch file in current directory
                        StreamWriter batchWriter = new StreamWriter(batch_file);
                        // The file gets one line holding the upper-cased name; a host resolving to
                        // myhost gives "set FQDN=MYHOST". A calling script can run the batch file
                        // to pick up the variable.
                        batchWriter.WriteLine("set FQDN=" + GetLocalhostFqdn().ToUpper());
                        batchWriter.Flush();
                        batchWriter.Close(); 
                    }
					
                    if (args[i].ToUpper() == param_addcert)
                    {
                        Log("Argument ADDCERTIFICATE found");
                        // The upper-cased name becomes the keytool alias for both the delete and
                        // the import, so both commands act on the same keystore entry.
                        fqdn = GetLocalhostFqdn().ToUpper();
                        Log("FQDN name :" + fqdn);
                        try
                        {
                            // keytool has to rewrite the keystore, so a read-only attribute is
                            // cleared first. The unquoted path is tried first; if that throws,
                            // readonlyerror triggers a second attempt with the quoted path.
                            FileInfo fi = new FileInfo(keystoreR);
                            if (fi.IsReadOnly)
                            {
                                Log("keystore file is readonly in the following location :" + keystoreR + ". Will remove the readonly");
                                fi.IsReadOnly = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Log("Error in removing readonly attribute from file :" + keystoreR + ". Will retry with quotes. Exception is " + e.Message);
                            readonlyerror = true;                       
                        }
                        if (readonlyerror){
                            try
                            {
                                FileInfo fi = new FileInfo(keystore);
                                if (fi.IsReadOnly)
                                {
                                    Log("keystore file is readonly in the following location :" + keystore + ". Will remove the readonly");
                                    fi.IsReadOnly = false;
                                }
                            }catch(Exception e){
                                Log("Error in removing readonly attribute from file :" + keystore + ". AddKeystore might not work. Exception is " + e.Message);
                            }
                        }
                        try
                        {
                            // The service is stopped before the keystore changes. After Stop, the
                            // loop polls once a second and refreshes the status up to five times,
                            // then carries on whether or not the service reports Stopped. Any
                            // error here is logged and skipped.
                            using (ServiceController service = new ServiceController("VIPlugin"))
                            {
                                if (!service.Status.Equals(ServiceControllerStatus.Stopped))
                                {
                                    Log("Will Stop VIPlugin Service. It is not stopped");
                                    service.Stop();
                                    Log("VIPlugin Service Stopped");
                                    do
                                    {
                                        Thread.Sleep(1000);
                                        Log("Waiting for the service to stopp");
                                        service.Refresh();
                                        waitCount++;
                                    } while (!service.Status.Equals(ServiceControllerStatus.Stopped) && waitCount < 5);
                                    Log("Service is stopped");
                                }
                            }
                        }catch(Exception e){
                            Log("Error querying VIPlugin service. Ignore and go ahead. Error " + e.Message);
                        }
                        // Delete existing entries in the keystore for this host
                        argdelete = "-delete -keystore " + keystore + " -storepass KEYSTORE_PASSWORD -alias \"" + fqdn + "\"";
                        argdeletelog = "-delete -keystore " + keystore + " -storepass ******** -alias \"" + fqdn + "\"";
                        // Add Certificate to keystore for this host
                        argadd = "-importcert -file " + derfile + " -keystore " + keystore + " -storepass KEYSTORE_PASSWORD -alias \"" + fqdn + "\" -trustcacerts -noprompt";
                        argaddlog = "-importcert -file " + derfile + " -keystore " + keystore + " -storepass ******* -alias \"" + fqdn + "\" -trustcacerts -noprompt";
                        Log("Command to delete Certificate :" + argdeletelog);
                        Log("Command to Add Certificate :" + argaddlog);
                        // One Process object runs both commands. The delete runs first so the
                        // import can reuse the same alias. Each WaitForExit is capped at five
                        // seconds, after which the code moves on while keytool may still be
                        // running. retval becomes 1 only when Start throws; keytool's own exit
                        // status is not read.
                        Process p = new Process();
                        p.StartInfo.FileName = keytool;
                        p.StartInfo.Arguments = argdelete;
                        try
                        {
                            p.Start();
                            p.WaitForExit(5000);
                        }
                        catch (Exception e)
                        {
                            Log("Command to Delete the Certificate failed");
                            Log("Exception :" + e.Message);
                            Console.Error.WriteLine(e.Message);
                            retval = 1;
                        }
                        p.StartInfo.FileName = keytool;
                        p.StartInfo.Arguments = argadd;
                        try
                        {
                            p.Start();
                            p.WaitForExit(5000);
                        }
                        catch (Exception e)
                        {
                            Log("Command to Add the Certificate failed");
                            Log("Exception :" + e.Message);
                            Console.Error.WriteLine(e.Message);
                            retval = 1;
                        }
                        try
                        {
                            // The service is started again if it is not running, and the
                            // five-second sleep gives it time to come up. Its status is not
                            // checked again afterwards.
                            using (ServiceController service = new ServiceController("VIPlugin"))
                            {
                                if (!service.Status.Equals(ServiceControllerStatus.Running))
                                {
                                    Log("Will start VIPlugin Service. It is not running.");
                                    service.Start();
                                    Log("Waiting for 5 seconds");
                                    System.Threading.Thread.Sleep(5000);
                                }
                                else
                                    Log("Plugin Service is running.");
                            }
                        }
                        catch (Exception e)
                        {
                            Log("Error querying VIPlugin service" + e.Message);
                        }
                        Log("Log End");
                        // Closing the writer at the end of the certificate step flushes the
                        // buffered log lines to the file.
                        sw.Close();
                    }

                }

            }
            catch (Exception e)
            {
                // Any exception that escapes the steps above sets the exit code to 1. The message
                // is logged, the writer is closed, and the message is echoed to standard error.
                retval = 1;
                Log("Exception in main:" + e.Message);
                sw.Close();
                Console.Error.WriteLine(e.Message);
            }
            // Return
            return retval;
        }
    }
}
