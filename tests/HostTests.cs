/*
 * Tests the host both as a separate process started under mono and, in-process, through its
 * logging and debug-property code. Each test gets a fresh temp folder from HostTestBase, and the
 * debug properties file is removed before and after every test. Tests look for lines in the shared
 * log written after an offset taken at their start. The process tests point ProgramFiles(x86) at a
 * temp folder, so the host finds its config files there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBuEngHost.Tests
{
    /// <summary>
    /// Shared by the tests: temporary folders, the log, the debug properties and the built host.
    /// </summary>
    public abstract class HostTestBase : IDisposable
    {
        protected static readonly string s_logPath = Path.Combine(OnlineBackupConstants.WorkingPath, "IBuEngHost.log");
        protected static readonly string s_propertiesPath = Path.Combine(OnlineBackupConstants.WorkingPath, OLBUDebugProperties.kPropertiesFileName);
        /// <summary>
        /// A new GUID per test instance keeps runs from sharing folders.
        /// </summary>
        protected readonly string m_root = Path.Combine(Path.GetTempPath(), "ibueng-test-" + Guid.NewGuid().ToString("N"));

        protected HostTestBase()
        {
            Directory.CreateDirectory(m_root);
            // Starts each test with no debug properties, so every setting is at its default.
            File.Delete(s_propertiesPath);
        }

        public virtual void Dispose()
        {
            File.Delete(s_propertiesPath);
            Directory.Delete(m_root, true);
        }

        protected string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(m_root, name)).FullName;
        }

        protected static long LogLength()
        {
            // The test process's own writer is closed, so that it does not write over the host's lines.
            Logger.FlushPendingWrites();
            return File.Exists(s_logPath) ? new FileInfo(s_logPath).Length : 0;
        }

        protected static string ReadLog(long offset)
        {
            // FileShare.ReadWrite lets this open succeed while the host still has the file open
            // for writing.
            using (FileStream stream = new FileStream(s_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        protected static string WaitForLog(long offset, string text)
        {
            // Polls every 100 ms for up to 300 tries, about 30 seconds, rereading from offset each
            // time.
            for (int i = 0; i < 300; ++i)
            {
                string log = File.Exists(s_logPath) ? ReadLog(offset) : string.Empty;
                if (log.Contains(text))
                {
                    return log;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Not in the log: " + text);
        }

        protected static Process StartHost(string programFilesX86)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "IBuEngHost.exe");
            info.WorkingDirectory = IBuEngHostDefs.GetBuEngDllPath();
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // MONO_IOMAP=all has mono map backslash paths and ignore file name case, which the
            // backslash-separated sub-path needs on Linux.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["ProgramFiles(x86)"] = programFilesX86;
            Process host = Process.Start(info);
            // Reading stdout asynchronously into an empty handler keeps the pipe drained, so the
            // host never blocks on a full buffer.
            host.OutputDataReceived += (sender, e) => { };
            host.BeginOutputReadLine();
            return host;
        }
    }

    public class HostTests : HostTestBase
    {
        [Fact]
        public void StartOpensTheServiceAndKeepsRunning()
        {
            long offset = LogLength();
            using (Process host = StartHost(NewFolder("ProgramFiles")))
            {
                string log = WaitForLog(offset, "Creating app initialized mutex");
                Assert.Contains("*** App Start ***", log);
                Assert.Contains("service Start on different thread", log);
                Thread.Sleep(1000);
                // Still running a second after startup means the service loop did not end on its
                // own.
                Assert.False(host.HasExited);
                host.Kill();
            }
        }

        [Fact]
        public void StartRepairsTheConfigFilesThenEnds()
        {
            string programFiles = NewFolder("ProgramFiles");
            // Mirrors kIDPSubPath under the temp Program Files folder, splitting on backslashes so
            // the result works as a Linux path.
            string configFolder = Path.Combine(new string[] { programFiles }.Concat(AlvovioBackup.kIDPSubPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, AlvovioBackup.kIDPExeName + ".config"), "<configuration></configuration>");
            // The first config has no startup element, and this one sets
            // useLegacyV2RuntimeActivationPolicy to false, so the host must rewrite both.
            File.WriteAllText(Path.Combine(configFolder, "IBuEngHost.exe.config"), "<configuration><startup useLegacyV2RuntimeActivationPolicy=\"false\"><supportedRuntime version=\"v4.0\"/></startup></configuration>");

            long offset = LogLength();
            using (Process host = StartHost(programFiles))
            {
                // A run that rewrites config files must end on its own within 30 seconds.
                Assert.True(host.WaitForExit(30000));
            }
            Assert.Contains("Fixed the app.config.", ReadLog(offset));
            string[] configs = Directory.GetFiles(configFolder, "*.config");
            // The two written files plus one that the host adds; each must end up with the
            // attribute true and a v4.0 supportedRuntime.
            Assert.Equal(3, configs.Length);
            foreach (string config in configs)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(config);
                XmlElement startup = (XmlElement)xmlDoc.SelectSingleNode("configuration/startup");
                Assert.Equal("true", startup.GetAttribute("useLegacyV2RuntimeActivationPolicy"));
                Assert.NotNull(startup.SelectSingleNode("supportedRuntime[@version='v4.0']"));
            }

            offset = LogLength();
            // With nothing left to rewrite, the second start keeps serving, as in the first test.
            using (Process host = StartHost(programFiles))
            {
                WaitForLog(offset, "Creating app initialized mutex");
                Assert.False(host.HasExited);
                host.Kill();
            }
        }

        [Fact]
        public void HostExitsWithCodeOneWhenTheParentAppEnds()
        {
            string parentName = Path.GetFileNameWithoutExtension(AlvovioBackup.kIDPExeName);
            string parentPath = Path.Combine(NewFolder("parent"), parentName);
            // A copy of sleep named like the client exe without its extension, so the host finds a
            // process by that name; the argument 600 keeps it alive for ten minutes.
            File.Copy("/bin/sleep", parentPath);
            Process.Start("chmod", "755 " + parentPath).WaitForExit();

            long offset = LogLength();
            using (Process parent = Process.Start(parentPath, "600"))
            using (Process host = StartHost(NewFolder("ProgramFiles")))
            {
                string log = WaitForLog(offset, "service Start on different thread");
                Assert.Contains("Found " + parentName + " process", log);
                Assert.False(host.HasExited);
                parent.Kill();
                // Ending the parent makes the host exit with code 1.
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(1, host.ExitCode);
            }
        }

        [Fact]
        public void LogLevelFiltersTraceLinesUntilTraceIsSet()
        {
            string marker = Guid.NewGuid().ToString("N");
            long offset = LogLength();
            Logger.WriteToLog("info " + marker);
            Logger.WriteToLog("trace {0} {1}", marker, 1, Logger.OLBULogLevel.TRACE);
            // Written between the two TRACE lines: only the second is kept, because the level is
            // read for each line.
            File.WriteAllText(s_propertiesPath, "LogLevel=TRACE\n");
            Logger.WriteToLog("trace {0} {1}", marker, 2, Logger.OLBULogLevel.TRACE);

            string log = ReadLog(offset);
            Assert.Contains("info " + marker, log);
            Assert.DoesNotContain("trace " + marker + " 1", log);
            Assert.Contains("trace " + marker + " 2", log);
        }

        [Fact]
        public void LogExceptionIsRaisedTwoFramesBelowTheCaller()
        {
            string caller = null;
            Exception logged = null;
            // Frame 0 is this lambda, frame 1 is WriteException, frame 2 is WriteToLog(msg, ex)
            // and frame 3 is the test method; NoInlining on the two Logger methods keeps that
            // count.
            Logger.LogExceptionHandler handler = (msg, ex) =>
            {
                logged = ex;
                // Program.getIDPMethodName skips 4 frames from its own; this handler is one frame nearer.
                caller = new StackTrace().GetFrame(3).GetMethod().Name;
            };
            Exception thrown = new InvalidOperationException("boom");
            Logger.LogException += handler;
            try
            {
                Logger.WriteToLog("failed", thrown);
            }
            finally
            {
                Logger.LogException -= handler;
            }
            Assert.Same(thrown, logged);
            Assert.Equal("LogExceptionIsRaisedTwoFramesBelowTheCaller", caller);
        }

        [Fact]
        public void DebugPropertiesFallBackToTheirDefaults()
        {
            Assert.Null(OLBUDebugProperties.GetOLBUProperty("MaxItemsInObjectGraph"));
            Assert.Equal(7, OLBUDebugProperties.GetOLBUDebugPropertyInt("MaxItemsInObjectGraph", 7));

            // "many" is not an int and "yes" is not a bool, so both give their defaults; the
            // spaces around '=' are trimmed, so LowPriorityRunBackup reads false.
            File.WriteAllText(s_propertiesPath, "MaxItemsInObjectGraph=many\nOnlyElevateShadowCopy=yes\nLowPriorityRunBackup = false\nNamedPipeSendReceiveTimeoutInMinutes=90\n");
            Assert.Equal(7, OLBUDebugProperties.GetOLBUDebugPropertyInt("MaxItemsInObjectGraph", 7));
            Assert.True(OLBUDebugProperties.GetOLBUDebugPropertyBool("OnlyElevateShadowCopy", true));
            Assert.False(OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true));
            Assert.Equal(90, OLBUDebugProperties.GetOLBUDebugPropertyInt("NamedPipeSendReceiveTimeoutInMinutes", 360));
            // A name missing from an existing file still gives null.
            Assert.Null(OLBUDebugProperties.GetOLBUProperty("UseFolderDefinitionRules"));
        }
    }
}
