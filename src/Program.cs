/*
 * Runs a single global instance of a named-pipe WCF host for a parent backup process. Main takes a
 * machine-wide mutex, patches runtime-startup config files when running on .NET 4 or later, starts
 * watching the parent process, opens the service and then pumps a message loop. Once the loop is
 * idle, or a 10-second timer fires, a second named mutex is created and held as a marker that
 * startup finished. Exceptions logged through Logger are sent back to the connected client over
 * its callback channel.
 */
namespace IBuEngHost
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;
    using System.Security.AccessControl;
    using System.Security.Principal;

internal static class Program
	{
		/// <summary>
		/// Both names get a "Global\" prefix when used, so they are shared across all sessions on
		/// the machine.
		/// </summary>
		private const string kAppMutex = @"Intuit.IBuEngHost.Exe";
		private const string kAppInitializedMutex = @"Intuit.IBuEngHost.Initialized";

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Create mutex so only one of this executable runs
				bool createdNew = false;
				// Create a security object that grants everyone full access.
				MutexSecurity mSec = new MutexSecurity();

				// The WorldSid full-control rule lets processes running under other accounts open
				// the same named mutex.
				MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
				mSec.AddAccessRule(rule);

				// The mutex is requested as initially owned; createdNew is false when another
				// instance already made it, and then Main falls through and exits without doing
				// anything.
				using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Global\\" + kAppMutex, out createdNew, mSec))
				{
					if (createdNew)
					{
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						try
						{
							AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
							string versionString = "1.70.21.5000";
							string windowsVersion = Environment.OSVersion.VersionString;
							string version = Environment.Version.ToString();
							// Runtime major version 4 or higher means the CLR 4 runtime is loaded,
							// which needs the v4.0 startup entry in each config.
							if (Environment.Version.Major > 3)
							{
								UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IntuitDataProtect.exe.config");
								UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\QBIDPService.exe.config");
								// If this host's own config had to be rewritten, the change can
								// only apply on a later start, so the throw sends control to the
								// catch below, which logs it, and Main ends.
								if (UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IBuEngHost.exe.config"))
								{
									Logger.WriteToLog("Fixed the app.config.");
									throw new Exception("Fixed up the app.config file to accomodate for .NET 4.0 env");
								}
							}
							Logger.WriteToLog("*** App Start ***\nVersion: {0}, WindowsOS: {1}, .NET: {2}", versionString, windowsVersion, version, Logger.OLBULogLevel.INFO);
							Logger.LogException += OnLogException;
							MonitorParent();
							initializeService();
							Application.Idle += new EventHandler(OnIdle);
							// AutoReset is false, so the callback fires once per Start and must
							// restart the timer itself; this is the fallback if the Idle event
							// does not create the marker mutex.
							s_initializedTimer = new System.Timers.Timer();
							s_initializedTimer.AutoReset = false;
							s_initializedTimer.Elapsed += new ElapsedEventHandler(InitializedTimerCallback);
							s_initializedTimer.Interval = 10000;
							s_initializedTimer.Start();
							// Blocks here pumping messages until the process is ended, normally
							// through Environment.Exit from the parent-exit handler.
							Application.Run();
						}
						catch (Exception exc)
						{
							// A missing ServiceModel assembly is treated as a sign of a wrong
							// runtime binding, so all three configs are patched for the next
							// start.
							if (exc is FileNotFoundException && (exc as FileNotFoundException).FileName.Contains("ServiceModel"))
							{
								Logger.WriteToLog("Fixing the app.config.");
								UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IntuitDataProtect.exe.config");
								UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\QBIDPService.exe.config");
								UpdateConfig(ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IBuEngHost.exe.config");
							}
							Logger.WriteToLog("ERROR running IBuEngHost.exe, shutting down.", exc);
						}
						finally
						{
							mutex.ReleaseMutex();
						}
					}
				}
			}
			catch (Exception exc2)
			{
				Logger.WriteToLog("ERROR creating mutex for IBuEngHost.exe, shutting down.", exc2);
			}
			finally
			{
				// The marker mutex is owned by this process; it is released and closed here so the
				// name disappears when the host stops.
				if (s_appInitializedMutex != null)
				{
					s_appInitializedMutex.ReleaseMutex();
					s_appInitializedMutex.Close();
				}
			}
		}

		private static void OnIdle(object sender, EventArgs e)
		{
			Logger.WriteToLog("In App.OnIdle", Logger.OLBULogLevel.TRACE);
			// Invoke once, then remove the handler
			if (CreateInitializedMutex())
			{
				// Removing a new delegate works because delegates to the same static method
				// compare equal; while creation keeps failing, the handler stays and retries on
				// each idle.
				Application.Idle -= new EventHandler(OnIdle);
			}
		}

		private static void InitializedTimerCallback(object sender, ElapsedEventArgs args)
		{
			Logger.WriteToLog("In InitializedTimerCallback", Logger.OLBULogLevel.TRACE);
			if (CreateInitializedMutex())
			{
				s_initializedTimer.Stop();
				s_initializedTimer.Dispose();
				s_initializedTimer = null;
			}
			else
			{
				// Creation failed, for example because the name already exists, so the timer is
				// rearmed for another try in 10 seconds.
				s_initializedTimer.Start();
			}
		}

		/// <summary>
		/// Can run on both the UI thread (Idle) and a thread-pool thread (timer), so the null check
		/// is repeated inside the lock to create the mutex at most once. Returns true only when
		/// this process owns the marker mutex.
		/// </summary>
		private static bool CreateInitializedMutex()
		{
			Logger.WriteToLog("Starting CreateInitializedMutex", Logger.OLBULogLevel.TRACE);
			if (s_appInitializedMutex == null)
			{
				lock (s_lock)
				{
					try
					{
						if (s_appInitializedMutex == null)
						{
							Logger.WriteToLog("Creating app initialized mutex", Logger.OLBULogLevel.INFO);
							bool createdNew = false;
							// Create a security object that grants everyone full access.
							MutexSecurity mSec = new MutexSecurity();

							MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
							mSec.AddAccessRule(rule);

							Mutex mutexInitialized = new System.Threading.Mutex(true, "Global\\" + kAppInitializedMutex, out createdNew, mSec);
							if (createdNew)
							{
								s_appInitializedMutex = mutexInitialized;
								Logger.WriteToLog("Success creating initialized mutex", Logger.OLBULogLevel.TRACE);
							}
							else
							{
								Logger.WriteToLog("ERROR - App initialized mutex already exists", Logger.OLBULogLevel.INFO);
								// Another process already holds the name; this handle is closed
								// and the field stays null, so the caller will retry.
								mutexInitialized.Close();
							}
						}
						// Each attempt also retries locating the parent process, in case it was
						// not running when Main first looked.
						MonitorParent();
					}
					catch (Exception exc)
					{
						Logger.WriteToLog("Error creating app initialized mutex", exc);
					}
				}
			}
			Logger.WriteToLog("Completing CreateInitializedMutex", Logger.OLBULogLevel.TRACE);
			return s_appInitializedMutex != null;
		}

		public static string ProgramFilesx86()
		{
			// An 8-byte IntPtr means a 64-bit process; PROCESSOR_ARCHITEW6432 is set for a 32-bit
			// process on 64-bit Windows. Either way the x86 folder comes from ProgramFiles(x86).
			if (8 == IntPtr.Size
					|| (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
			{
				return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			}
			return Environment.GetEnvironmentVariable("ProgramFiles");
		}

		/// <summary>
		/// Ensures the config at inPath has a startup element with
		/// useLegacyV2RuntimeActivationPolicy="true" and a v4.0 supportedRuntime child. Returns
		/// true only when the file was written; errors are logged and give false.
		/// </summary>
		private static bool UpdateConfig(string inPath)
		{
			bool bReplaced = false;
			try
			{
				if (File.Exists(inPath))
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.Load(inPath);
					XmlNode xmlNode = xmlDoc.SelectSingleNode("configuration/startup");
					// No startup element: one is appended under configuration, which assumes that
					// element exists.
					if (xmlNode == null)
					{
						Logger.WriteToLog("Updating the  " + inPath);
						xmlNode = xmlDoc.SelectSingleNode("configuration");
						XmlElement startupNode = xmlDoc.CreateElement("startup");
						startupNode.SetAttribute("useLegacyV2RuntimeActivationPolicy", "true");
						startupNode.InnerXml = "<supportedRuntime version=\"v4.0\"/>";
						xmlNode.AppendChild(startupNode);
						xmlDoc.Save(inPath);
						bReplaced = true;

					}
					else
					{
						Logger.WriteToLog("Found a configuration/startup Node,Checking the useLegacyV2RuntimeActivationPolicy value for " + inPath, Logger.OLBULogLevel.TRACE);
						var xmlNodeValue = (xmlNode as XmlElement).GetAttribute("useLegacyV2RuntimeActivationPolicy");
						Logger.WriteToLog("value for the useLegacyV2RuntimeActivationPolicy is " + xmlNodeValue, Logger.OLBULogLevel.TRACE);
						// The attribute is compared ignoring case, so "True" also counts as
						// already correct.
						if (!string.IsNullOrEmpty(xmlNodeValue) && string.Compare(xmlNodeValue, "true", StringComparison.CurrentCultureIgnoreCase) == 0)
						{
							var xmlInnerXML = (xmlNode as XmlElement).InnerXml;
							if (!string.IsNullOrEmpty(xmlInnerXML) && xmlInnerXML.Contains("supportedRuntime") && xmlInnerXML.Contains("v4.0"))
							{
								// corrected node already 
								return bReplaced;
							}
						}
						// RemoveAll drops every attribute and child, so any other startup settings
						// are replaced by the single v4.0 entry.
						xmlNode.RemoveAll();
						(xmlNode as XmlElement).SetAttribute("useLegacyV2RuntimeActivationPolicy", "true");
						(xmlNode as XmlElement).InnerXml = "<supportedRuntime version=\"v4.0\"/>";
						xmlDoc.Save(inPath);
						bReplaced = true;
					}
				}
				else
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(@"<configuration><startup  useLegacyV2RuntimeActivationPolicy=""true""><supportedRuntime version=""v4.0""/></startup></configuration>");
					// A missing file is created with just the startup section; e.g. a missing host
					// config gives true, and Main then stops.
					File.Create(inPath).Close();
					xmlDoc.Save(inPath);
					bReplaced = true;
				}
			}
			catch (Exception exc)
			{
				Logger.WriteToLog("Exception reading file: " + inPath, exc);
			}
			return bReplaced;
		}

		/// <summary>
		/// Registered at the start of Main, so exceptions on any thread are logged before the
		/// runtime ends the process.
		/// </summary>
		private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			Exception exc = (Exception)e.ExceptionObject;
			Logger.WriteToLog("Host: Unhandled exception", exc);
			// Sleep for 2 seconds so the error can be logged.
			Thread.Sleep(2000);
		}

		//
		// Log any exception as an exception callback on the WCF interface
		// 
		// This code first skips up the 'depth' from the origin of the 
		// stack trace (assuming the 'depth' corresponds to the size of 
		// the Logger.WriteToLog() shims such that 'frame' will point 
		// to the function that called IDP).  In cases where there
		// are multiple shims, increase the passed
		// in 'depth' accordingly.  Searching is done on 'IBuEngHost*'
		//
		// Caveat: The exception callback gets called from a WCF thread 
		// specific to that connection.  However, some calls come down onto
		// the main UI thread e.g catalogItemDesc() .  If for some reason
		// this method checks 'OperationContext.Current' on an unexpected
		// thread we could miss calling back to OLBU with the error info.
		//
		private static string getIDPMethodName(Exception ex, int depth)
		{
			// Returns an empty string when no frame from depth onward belongs to a type whose full
			// name starts with "IBuEngHost".
			string methodName = string.Empty;
			string testClass = string.Empty;
			// The trace is of the current call stack, not the exception's, so frames are counted
			// from this method.
			StackTrace st = new StackTrace();

			// Start at the depth so shim methods like Logger.WriteToLog don't count.
			if (st.FrameCount > depth)
			{
				for (int i = depth; i < st.FrameCount; ++i)
				{
					StackFrame stackframe = st.GetFrame(i);
					testClass = stackframe.GetMethod().DeclaringType.ToString();
					if (testClass.StartsWith("IBuEngHost"))
					{
						methodName = testClass + "." + stackframe.GetMethod().Name;
						break;
					}
				}
			}
			return methodName;
		}
		private static void OnLogException(string msg, Exception ex)
		{
			// OperationContext.Current is non-null only on a thread serving a WCF call; elsewhere
			// the error is only logged.
			if (OperationContext.Current != null)
			{
				IBuEngCallbacks cb = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();

				if (cb != null)
				{
					string errmsg = string.Format("{0}: {1}",
						msg, ex.Message);
					string exname = ex.GetType().FullName;
					// Depth 4 skips this helper and the logging frames above it, so the search
					// starts near the code that called Logger.
					string idpmethod = getIDPMethodName(ex, 4);
					cb.backupEngine_OnException(errmsg, exname, idpmethod);
				}
			}
		}

		/// <summary>
		/// Hooks the parent's Exited event at most once; s_parentMonitored stays false until a
		/// matching process is found, so later calls keep searching. With several matches, the
		/// first returned process is used.
		/// </summary>
		private static void MonitorParent()
		{
			if (!s_parentMonitored)
			{
				Process parent = null;
				try
				{
					Process[] processes = Process.GetProcessesByName("IntuitDataProtect");

					if (processes.Length > 0)
					{
						parent = processes[0];
					}
				}
				catch (Exception exc)
				{
					Logger.WriteToLog("Exception looking for IntuitDataProtect process", exc);
				}

				if (parent != null)
				{
					Logger.WriteToLog("Found IntuitDataProtect process");
					// Exited is raised only after EnableRaisingEvents is set to true.
					parent.EnableRaisingEvents = true;
					Logger.WriteToLog("adding exited handler for parent process");
					parent.Exited += new EventHandler(parentProcess_Exited);
					s_parentMonitored = true;
				}
				else
				{
					Logger.WriteToLog("No IntuitDataProtect process detected");
				}
			}
		}

		private static void parentProcess_Exited(Object sender, EventArgs e)
		{
			Logger.WriteToLog("Backup application has stopped. Exiting...");
			// Exit code 1 means the parent app closed; initializeService uses 2 for a startup
			// failure.
			Environment.Exit(1);	// remove this process.
		}

		static void initializeService()
		{
			try
			{
				// Create the service host for this new connection
				NetNamedPipeBinding namedPipeBind = new NetNamedPipeBinding();

				// 67108864 bytes is 64 MiB, used for buffer and message limits; 1048576 below is 1
				// MiB.
				namedPipeBind.MaxBufferPoolSize = 67108864;
				namedPipeBind.MaxBufferSize = 67108864;
				namedPipeBind.MaxReceivedMessageSize = 67108864;
				// The open timeout is 60 minutes.
				namedPipeBind.OpenTimeout = new TimeSpan(0, 60, 0);

				string timeoutMins = OLBUDebugProperties.GetOLBUProperty("NamedPipeSendReceiveTimeoutInMinutes");
				TimeSpan actualTimeout = new TimeSpan(6, 0, 0); // default to 6 hours

				if (!string.IsNullOrEmpty(timeoutMins))
				{
					try
					{
						// The property is read as minutes, e.g. "90" gives 1.5 hours; a parse
						// failure leaves the 6-hour default.
						int nTimeoutMins = int.Parse(timeoutMins);
						actualTimeout = new TimeSpan(0, nTimeoutMins, 0);
						// e.g. 50000 minutes is 3,000,000,000 ms, more than int.MaxValue
						// (2,147,483,647), so the timeout becomes TimeSpan.MaxValue.
						if (actualTimeout.TotalMilliseconds > int.MaxValue)
						{
							actualTimeout = TimeSpan.MaxValue;
						}
					}
					catch (Exception)
					{
					}
				}

				namedPipeBind.SendTimeout = actualTimeout;
				namedPipeBind.ReceiveTimeout = actualTimeout;
				XmlDictionaryReaderQuotas xmlDictReadQuotas = new XmlDictionaryReaderQuotas();
				xmlDictReadQuotas.MaxStringContentLength = 67108864;
				xmlDictReadQuotas.MaxArrayLength = 1048576;
				xmlDictReadQuotas.MaxBytesPerRead = 1048576;  // matches MaxArrayLength.
				xmlDictReadQuotas.MaxDepth = 128 * 2; // default = 32 but doubling this.
				xmlDictReadQuotas.MaxNameTableCharCount = 1048576;

				namedPipeBind.ReaderQuotas = xmlDictReadQuotas;
				// No base addresses are given, so the endpoint uses the absolute pipe address in
				// full.
				ServiceHost serviceHost = new ServiceHost(typeof(AlvovioBackup), new Uri[0]);
				serviceHost.AddServiceEndpoint(typeof(IBuEngWCFInterface), namedPipeBind, @"net.pipe://localhost/PipeIDP");

				try
				{
					// Each operation's serializer limit is set to the configured value, or
					// int.MaxValue by default; a failure here is only logged and the host still
					// opens.
					int nMaxItemsInObjectGraph = OLBUDebugProperties.GetOLBUDebugPropertyInt("MaxItemsInObjectGraph", Int32.MaxValue);
					foreach (ServiceEndpoint endpoint in serviceHost.Description.Endpoints)
					{
						foreach (OperationDescription operation in endpoint.Contract.Operations)
						{
							DataContractSerializerOperationBehavior operationBehavior =
								operation.Behaviors[typeof(DataContractSerializerOperationBehavior)] as DataContractSerializerOperationBehavior;
							if (operationBehavior != null)
							{
								operationBehavior.MaxItemsInObjectGraph = nMaxItemsInObjectGraph;
							}
						}
					}
				}
				catch (Exception x)
				{
					Logger.WriteToLog("Error setting 'MaxItemsInObjectGraph", x);
				}

				// If opening fails, the outer catch ends the process, since the host is useless
				// without its service.
				serviceHost.Open();
				Logger.WriteToLog("service Start on different thread");
			}
			catch (Exception exception)
			{
				Logger.WriteToLog("exception in Host:", exception);
				Logger.WriteToLog("Exiting..");
				// Sleeping so the log gets written
				Thread.Sleep(2000);
				Environment.Exit(2);
			}

		}

		/// <summary>
		/// Held from creation until Main's finally releases it; null means the marker has not been
		/// created yet.
		/// </summary>
		private static Mutex s_appInitializedMutex = null;
		/// <summary>
		/// Guards creation of s_appInitializedMutex between the UI and timer threads.
		/// </summary>
		private static Object s_lock = new Object();
		/// <summary>
		/// Set to null once the marker mutex exists, so it stops retrying.
		/// </summary>
		private static System.Timers.Timer s_initializedTimer = null;
		private static bool s_parentMonitored = false;
	}
}
