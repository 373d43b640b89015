/*
 * Command-line entry point that builds, signs and uploads a printer application package. Main
 * checks for .NET 3.5 and lets parseArgs fill the static option fields, exiting on bad input. It
 * then extracts ikvm.exe, the signer jar and the keystore next to the executable, and resets
 * <StartupPath>\<printer_id> with an ikvm subfolder. The version option picks the builder: version
 * 1 makes and signs two packages with CreatePar, and version 2 makes one with CreateJarPar. Signed
 * files are copied next to the executable, one is posted to the printer over HTTP, and the printer
 * folder and extracted tools are deleted.
 */
using System;
using SamsungInstaller.Properties;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace SamsungInstaller
{
    class Program
    {
    	/// <summary>
    	/// Option values are set by parseArgs and read by Main, and an empty string means the
    	/// option was not given. The last four keep these defaults when their options are left out.
    	/// </summary>
    	private static string printer_id = "" ;
    	private static string printer_ip = "" ;
    	private static string username = "" ;
    	private static string password = "";
    	private static string servername = "" ;
    	private static string serverip = "" ;
    	private static string secret = "" ;
    	private static string single_sign_on = "0" ;
    	private static string version = "1" ;
    	private static string https = "0" ;
    	
        /// <summary>
        /// Order of work: extract the signing tools, resolve the printer host, reset the printer
        /// folder, build, sign, copy, upload, then delete the tools. FileNotFoundException is only
        /// printed. Other escaping exceptions also go to the Application event log. Either ends
        /// the process with exit code 1.
        /// </summary>
        static  void Main(string[] args)
        {
         	
         // If System.Core 3.5 cannot be loaded, Main only prints a message and returns, so the
         // process exits with code 0.
         if (HasNet35())
         {   
            try
            {
         	// parseArgs ends the process itself on a bad or missing option. Control only returns
         	// here once all six required values are set.
         	parseArgs(args);

                // Failures in this block are printed and swallowed, so the build below still runs.
                // For example, if Dns.GetHostEntry throws for a host name that cannot be resolved,
                // the unresolved name is kept, and the folder reset and ikvm creation that follow
                // are skipped.
                try
                {
                     // The runtime, its libraries, the keystore and the signer jar are written
                     // next to the executable. The cleanup at the end of the outer try deletes the
                     // same eight files.
                     File.WriteAllBytes(Application.StartupPath+"\\ikvm.exe", Resources.ikvm);
                     File.WriteAllBytes(Application.StartupPath+"\\IKVM.OpenJDK.Core.dll", Resources.IKVM_OpenJDK_Core);
                     File.WriteAllBytes(Application.StartupPath+"\\IKVM.OpenJDK.Text.dll", Resources.IKVM_OpenJDK_Text);
                     File.WriteAllBytes(Application.StartupPath+"\\IKVM.OpenJDK.Security.dll", Resources.IKVM_OpenJDK_Security);
                     File.WriteAllBytes(Application.StartupPath+"\\IKVM.OpenJDK.Util.dll", Resources.IKVM_OpenJDK_Util);
                     File.WriteAllBytes(Application.StartupPath+"\\IKVM.Runtime.dll", Resources.IKVM_Runtime);
                     File.WriteAllBytes(Application.StartupPath+"\\IxveRex1360_store.jks", Resources.IxveRex1360_store);
                     File.WriteAllBytes(Application.StartupPath+"\\samsung_signer.jar", Resources.samsung_signer);
                     
				     IPAddress ip;
				     // A printer given as a host name is resolved and replaced by the first listed
				     // address. An IP literal is kept as it is, and an empty address list leaves
				     // the name unchanged.
				     if(!IPAddress.TryParse(printer_ip, out ip))
				     {
				     	var entry = Dns.GetHostEntry(printer_ip);
				     	if(entry.AddressList.Length > 0)
				          printer_ip = entry.AddressList[0].ToString();
				     }
		
				     string fileP = Application.StartupPath+"\\"+printer_id;
				     Console.WriteLine("Create "+fileP);
				     // An existing printer folder is emptied rather than created again, so files
				     // left from an earlier run do not end up in the new packages.
				     if(!Directory.Exists(Application.StartupPath+"\\"+printer_id))
				     {
				       Directory.CreateDirectory(Application.StartupPath+"\\"+printer_id);
				     }
				     else
				     {
				     	//empty this
				        DirectoryInfo di = new DirectoryInfo(Application.StartupPath+"\\"+printer_id);
						di.EmptyDirectory();	
				     }	
				     string fileIkvm = Application.StartupPath+"\\"+printer_id+"\\ikvm";	
				     Console.WriteLine("Create "+fileIkvm);
				     // Both builders save their unsigned archives in ikvm, and the signer writes
				     // its output there.
				     Directory.CreateDirectory(fileIkvm);
                     
                }
                catch (System.IO.FileNotFoundException e)
                {
                   Console.WriteLine(e);
                }
                catch (Exception e)
                {
                   Console.WriteLine(e);
				}       
				                
				// version must match exactly. "1" and "2" build a package; anything else, such as
				// "3" or "01", only prints a message and still reaches the folder delete, the
				// cleanup and exit code 0.
				if(version=="1")
				{
				  // Old signed copies next to the executable are removed first, because File.Copy
				  // without overwrite throws if the destination already exists.
				  if(System.IO.File.Exists(Application.StartupPath+"\\Iixverex_signed.par"))
				  {
				  	System.IO.File.Delete(Application.StartupPath+"\\Iixverex_signed.par");	
				  }
				  if(System.IO.File.Exists(Application.StartupPath+"\\Rixverex_signed.par"))
				  {
				  	System.IO.File.Delete(Application.StartupPath+"\\Rixverex_signed.par");	
				  }
				  //create .PAR
                  CreatePar createPar = new CreatePar();
                  createPar.CreatRPar(printer_id,servername);
                  createPar.CreatIPar(printer_id,servername,serverip,secret,single_sign_on,https);

			     //Run rpar_jar.jar
			     Console.WriteLine("about to rpar.jar");
				 // One ProcessStartInfo serves both signing runs, and only Arguments changes
				 // between them. ikvm.exe is started directly rather than through the shell.
				 ProcessStartInfo StartInfo = new ProcessStartInfo();
				 StartInfo.UseShellExecute = false;
				 StartInfo.FileName = Application.StartupPath+"\\ikvm.exe";
				 Console.WriteLine();
                 
				 //Build IxveRex_signed.jar
				 Console.WriteLine("about to samsung_jar.jar");
				 // Runs the signer jar under ikvm.exe to sign Rixverex.par into
				 // Rixverex_signed.par with alias "ixverex". Paths are quoted because StartupPath
				 // may contain spaces.
				 StartInfo.Arguments = "-jar "+QuoteArgument(Application.StartupPath+"\\samsung_signer.jar")+" -keystore "+QuoteArgument(Application.StartupPath+"\\IxveRex1360_store.jks")+" -storetype jks -storepass \"KEYSTORE_PASSWORD\" -signedjar "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Rixverex_signed.par")+" "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Rixverex.par")+" \"ixverex\"";

				             // A failure to start the process is printed and skipped, and the exit
				             // code is not checked. If signing fails, the missing signed file
				             // shows up later as a FileNotFoundException from File.Copy, which the
				             // outer handler prints before exiting with code 1.
				             try
				             {
				                // Start the process with the info we specified.
				                // Call WaitForExit and then the using statement will close.
				                using (Process exeProcess = Process.Start(StartInfo))
				                {
				                    exeProcess.WaitForExit();
				                }
				             }
				             catch (Exception e)
				             {
				             	Console.WriteLine("error " + e.Message);
				             }
					    // Run jar signer on installer
				        StartInfo.Arguments = "-jar "+QuoteArgument(Application.StartupPath+"\\samsung_signer.jar")+" -keystore "+QuoteArgument(Application.StartupPath+"\\IxveRex1360_store.jks")+" -storetype jks -storepass \"KEYSTORE_PASSWORD\" -signedjar "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Iixverex_signed.par")+" "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Iixverex.par")+" \"ixverex\"";
				             try
				             {
				                // Start the process with the info we specified.
				                // Call WaitForExit and then the using statement will close.
				                using (Process exeProcess = Process.Start(StartInfo))
				                {
				                    exeProcess.WaitForExit();
				                }
				             }
				             catch (Exception e)
				             {
				             	Console.WriteLine("error " + e.Message);
				             }
                
			                    // The copies go next to the executable, so the signed packages
			                    // survive the deletion of the printer folder at the end.
			                    File.Copy(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Rixverex_signed.par",Application.StartupPath+"\\Rixverex_signed.par");
			                    File.Copy(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Iixverex_signed.par",Application.StartupPath+"\\Iixverex_signed.par");
		

					      //Upload File to printer now
						Trace.Listeners.Add(new ConsoleTraceListener());
						try
						{
						  // Only Rixverex_signed.par is uploaded. Iixverex_signed.par is only
						  // copied out.
						  using (var fileStream = new FileStream(Application.StartupPath+"\\"+printer_id+"\\ikvm\\Rixverex_signed.par", FileMode.Open, FileAccess.Read))
						  using (var client = new WebClient()) 
						  {	
						    MultipartHelper upload = new MultipartHelper();
						    FilePart ixverexFile = new FilePart(fileStream,"IxveRexFile", "application/octet-stream");
						    ixverexFile.FileName = "Rixverex_signed.par";
						    upload.Add(ixverexFile);
						    // The package is posted over plain http with the printer credentials
						    // whatever the -ssl value is. That flag only affects the generated
						    // app.xml.
						    upload.Upload(client,"http://"+printer_ip+"/era/applications?appid=com.ixverex_com.ixverex.controlpanel","POST",username,password);
						  } 
						}
						catch(Exception e)
						{
						   Trace.WriteLine(e);
						}
				}
				else if(version=="2")
				{
				  // Removed first for the same reason as in version 1: File.Copy below does not
				  // overwrite.
				  if(System.IO.File.Exists(Application.StartupPath+"\\ixverex_signed.par"))
				  {
				  	System.IO.File.Delete(Application.StartupPath+"\\ixverex_signed.par");	
				  }
				  //create .PAR
                  CreateJarPar createJarPar = new CreateJarPar();
                  createJarPar.CreateJPar(printer_id,servername);

			     //Run rpar_jar.jar
			     Console.WriteLine("about to rpar.jar");
				 ProcessStartInfo StartInfo2 = new ProcessStartInfo();
				 StartInfo2.UseShellExecute = false;
				 StartInfo2.FileName = Application.StartupPath+"\\ikvm.exe";
				 Console.WriteLine();
                 
				 //Build IxveRex_signed.jar
				 Console.WriteLine("about to samsung_jar.jar");
				 // Signs ixverex.par into ixverex_signed.par in the ikvm folder, using the same
				 // signer, keystore and alias as version 1.
				 StartInfo2.Arguments = "-jar "+QuoteArgument(Application.StartupPath+"\\samsung_signer.jar")+" -keystore "+QuoteArgument(Application.StartupPath+"\\IxveRex1360_store.jks")+" -storetype jks -storepass \"KEYSTORE_PASSWORD\" -signedjar "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex_signed.par")+" "+QuoteArgument(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex.par")+" \"ixverex\"";

				             try
				             {
				                // Start the process with the info we specified.
				                // Call WaitForExit and then the using statement will close.
				                using (Process exeProcess = Process.Start(StartInfo2))
				                {
				                    exeProcess.WaitForExit();
				                }
				             }
				             catch (Exception e)
				             {
				             	Console.WriteLine("error " + e.Message);
				             }
				   
			                    File.Copy(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex_signed.par",Application.StartupPath+"\\ixverex_signed.par");
		
					      //Upload File to printer now
						Trace.Listeners.Add(new ConsoleTraceListener());
						try
						{
						  using (var fileStream = new FileStream(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex_signed.par", FileMode.Open, FileAccess.Read))
						  using (var client = new WebClient()) 
						  {
						    MultipartHelper upload = new MultipartHelper();
						    FilePart ixverexFile = new FilePart(fileStream,"IxveRexFile", "application/octet-stream");
						    // The part is named ixverex.par, although the stream reads the signed
						    // file.
						    ixverexFile.FileName = "ixverex.par";
						    upload.Add(ixverexFile);
						    // Version 2 posts to a different path than version 1, but with the
						    // same multipart field name.
						    upload.Upload(client,"http://"+printer_ip+"/era/applications/appid=002","POST",username,password);
						  } 
						}
						catch(Exception e)
						{
						   Trace.WriteLine(e);
						}
				       // Version 2 deletes its files and removes ikvm itself. Version 1 leaves its
				       // files for the recursive delete of the printer folder that follows.
				       File.Delete(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex.par");
				       File.Delete(Application.StartupPath+"\\"+printer_id+"\\ikvm\\ixverex_signed.par");
					   DeleteDirectory(Application.StartupPath+"\\"+printer_id+"\\ikvm");
				}
				else
				{
				   Console.WriteLine("Not yet supported");
				}
		
                
			    // Removes the printer folder and everything under it. An exception here, e.g. from
			    // a file still in use, skips the tool cleanup below and ends in the outer handler.
			    DeleteDirectory(Application.StartupPath+"\\"+printer_id);
				// clean up
				File.Delete(Application.StartupPath+"\\ikvm.exe");
				File.Delete(Application.StartupPath+"\\IKVM.OpenJDK.Core.dll");
				File.Delete(Application.StartupPath+"\\IKVM.OpenJDK.Text.dll");
				File.Delete(Application.StartupPath+"\\IKVM.OpenJDK.Security.dll");
				File.Delete(Application.StartupPath+"\\IKVM.OpenJDK.Util.dll");
				File.Delete(Application.StartupPath+"\\IKVM.Runtime.dll");
				File.Delete(Application.StartupPath+"\\IxveRex1360_store.jks");
				File.Delete(Application.StartupPath+"\\samsung_signer.jar");
				
				Environment.Exit(0);
				
             }
             catch (System.IO.FileNotFoundException e)
             {
                // Prints the full exception with its stack trace, unlike the general handler
                // below, which prints only the message.
                Console.WriteLine(e);
                Environment.Exit(1);
		     }
		     catch (Exception e) 
             {
		     	
		     	Console.WriteLine(e.Message);

		     	// Write to Event Log
		     	string sSource="WindowsService.ExceptionLog";
		     	// Creating the event source needs administrative rights. Anything thrown while
		     	// logging escapes Main unhandled, because it is already inside the catch.
		     	if (!EventLog.SourceExists(sSource))
		     		EventLog.CreateEventSource(sSource,"Application");
		     	
		     	EventLog elog = new EventLog();
		     	elog.Source = sSource;
		     	var message = string.Format("Error installing Samsung Printer \n\nException: {0} \n\nStack: {1}", e.Message, e.StackTrace);
		     	elog.WriteEntry(message, EventLogEntryType.Error);
		     	Environment.Exit(1);
		     }
         }
         else
         {
             Console.WriteLine(".NET 3.5 is required");
         }
		 
        }
        
        /// <summary>
        /// Walks the arguments in order and matches each one that starts with '-' against the known
        /// options, taking the next argument as its value. Other arguments without a leading dash
        /// are skipped, and a repeated option keeps its last value.
        /// </summary>
        private static void parseArgs(string[] args)
        {
          int i = 0;
          // With no arguments, the full usage is printed and the process exits with code 1.
          if (args.Length == 0)
          {
             fullusage();
          }

          for (i = 0; i < args.Length; i++)
          {
              string arg = args[i];
              if (arg[0] == '-')
              {
                  // Text from the first colon onward is dropped before matching. So "-printerid:P7
                  // X" selects -printerid and takes X as the value, and the P7 is ignored.
                  int index = arg.IndexOf(':');
                  if (index > 0)
                  {
                      arg = arg.Substring(0, index);
                  }
                  if (arg == "-printerid")
                  {
                      // Advancing i consumes the value, and if the option is the last argument,
                      // usageNoArg exits. A value that starts with '-' is still accepted, e.g.
                      // "-password -x" sets the password to -x.
                      if (++i == args.Length)
                        usageNoArg();
                      printer_id = args[i];
                  }
                 else if (arg == "-printerip")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  printer_ip = args[i];
                  }
                  else if (arg == "-username")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  username = args[i];
                  }
                  else if (arg == "-password")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  password = args[i];
                  }
                  else if (arg == "-servername")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  servername = args[i];
                  }
                  else if (arg == "-serverip")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  serverip = args[i];
                  }
                  else if (arg == "-secret")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  secret = args[i];
                  }
                  else if (arg == "-single")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  single_sign_on = args[i];
                  }
                  else if (arg == "-version")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  version = args[i];
                  }      
                  else if (arg == "-ssl")
                  {
                      if (++i == args.Length)
                        usageNoArg();
                	  https = args[i];
                  }    
                  else if (arg == "-h" || arg == "-help")
                  {
                      fullusage();
                  }
                  else
                  {
                      // An unknown option prints the short usage hint and exits with code 1.
                      usage();
                  }
              }
          }
          // These six options are required. secret, single, version and ssl fall back to their
          // field defaults.
          if(printer_id == "" || printer_ip == "" || username == "" || password =="" || servername == "" || serverip == "")
          {	
          	Console.WriteLine("An option is missing");
          	fullusage();
          } 

       }

        /// <summary>
        /// Exits with code 1 even when reached through -help.
        /// </summary>
        private static void fullusage()
        {
             Console.WriteLine("Usage: SamsungInstaller.exe -printerid printerID -printerip printerIPAddressOrURL -username printerUsername -password printerPassword -servername printerServerName -serverip printerServerIPAddress -version buildForWhichType(1-web[default],2-java,3-android) -single 0or1forSingleSignOn(No-defaultOrYes) -secret consumer_secret(optional) -ssl 0forHTTPor1forHTTPS(0-default)");
             Environment.Exit(1);
        }

        private static void usageNoArg()
        {
            Console.WriteLine("Option lacks argument");
            usage();
        }

        private static void usage()
        {
            Console.WriteLine();
        	Console.WriteLine("Please type SamsungInstaller.exe -help for usage");
            Environment.Exit(1);
        }
        
        /// <summary>
        /// Deletes a tree depth-first. Attributes are reset to Normal so read-only files can be
        /// deleted, subfolders are cleared recursively, and the now-empty folder is removed
        /// non-recursively. A missing target throws DirectoryNotFoundException.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }
  
        /// <summary>
        /// Reports whether System.Core 3.5 can be loaded by its full strong name. Any load failure
        /// counts as not installed.
        /// </summary>
        static bool HasNet35()
		{
		   try
		   {
		     AppDomain.CurrentDomain.Load("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		     return true;
		   }
		   catch
		   {
		    return false;
		   }           		
		}

        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes with a backslash. For example,
        /// C:\My Tools\a.jar becomes "C:\My Tools\a.jar", and a"b becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
    
}
