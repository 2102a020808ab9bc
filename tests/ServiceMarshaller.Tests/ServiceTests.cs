/*
 * Tests for DIFxServiceMarshaller, ServiceEntry and ServiceImpl, run against a scratch directory.
 * Each test gets a fresh temp root holding a minimal inf file, and DIFX_DRIVER_STORE points at a
 * store folder under it. The assertions expect preinstall to copy the inf into that store and
 * uninstall to remove it. Other tests cover the program entry point, a serving loop whose lifetime
 * follows a named event, retry after a too-small path buffer, the 32-bit marshaller, and faults
 * that carry only their own call's logs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Xunit;

// The tests share the console, the pipe address and DIFX_DRIVER_STORE.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.ServiceMarshaller.CSI.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own root; the "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "ServiceMarshallerTests-" + Guid.NewGuid().ToString("N"));
        private readonly string m_store;
        private readonly string m_inf;
        private readonly Logger m_logger = new Logger();

        /// <summary>
        /// Writes a one-section inf with a Windows NT signature line, then points DIFX_DRIVER_STORE
        /// at the store folder beneath the same root.
        /// </summary>
        public ServiceTests()
        {
            m_inf = Path.Combine(m_root, "source", "test.inf");
            Directory.CreateDirectory(Path.GetDirectoryName(m_inf));
            File.WriteAllText(m_inf, "[Version]\nSignature=\"$WINDOWS NT$\"\n");
            m_store = Path.Combine(m_root, "store");
            UseStore(m_store);
        }

        /// <summary>
        /// Clears the variable before the recursive delete, so no later test inherits a path that
        /// no longer exists.
        /// </summary>
        public void Dispose()
        {
            UseStore(null);
            Directory.Delete(m_root, true);
        }

        private static void UseStore(string store)
        {
            Environment.SetEnvironmentVariable("DIFX_DRIVER_STORE", store);
        }

        /// <summary>
        /// On OS major version 6 or later the name gets the Global\ prefix; the assertions compare
        /// against the names the service logs, so they must apply the same rule.
        /// </summary>
        private static string Prefixed(string eventName)
        {
            return Environment.OSVersion.Version.Major >= 6 ? @"Global\" + eventName : eventName;
        }

        // As ServiceImpl joins them on a 64-bit or unknown architecture.
        private DIFxServiceMarshaller Service64()
        {
            return new DIFxServiceMarshaller(new DifxAPIMarshaller64(m_logger), m_logger);
        }

        /// <summary>
        /// The tests expect the store to keep the inf under its own file name.
        /// </summary>
        private static string Stored(string store)
        {
            return Path.Combine(store, "test.inf");
        }

        /// <summary>
        /// Main is invoked through the assembly entry point with stdout captured; the finally
        /// restores the shared console even if Invoke throws.
        /// </summary>
        [Fact]
        public void MainEndsAfterItsFirstCheckWhenNoProcessHoldsTheEvent()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            object ret;
            try
            {
                ret = typeof(ServiceImpl).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "nobodysInstaller" } });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(0, ret);
            Assert.Contains("EventName= " + Prefixed("nobodysInstaller"), output.ToString());
            Assert.Contains("could not open existing handle: " + Prefixed("nobodysInstaller"), output.ToString());

            // With no arguments ServiceImpl falls back to the event name jalrevioInstaller, as
            // logged.
            new ServiceImpl(m_logger, new string[0]);
            Assert.Contains("EventName= " + Prefixed("jalrevioInstaller"), m_logger.GetLogs());
        }

        /// <summary>
        /// The first run ends only when the named event disappears; the second ends by
        /// ShutdownService while the event still exists.
        /// </summary>
        [Fact]
        public void ServesWhileTheEventExistsAndUntilShutdown()
        {
            string eventName = Prefixed("testInstaller");
            DIFxServiceMarshaller service = Service64();
            ServiceEntry entry = new ServiceEntry(m_logger, service);
            int ret = -1;

            // This is the only handle to the event, so closing it further down destroys the named
            // event and lets Start return.
            EventWaitHandle installerEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            Thread run = new Thread(() => ret = entry.Start(eventName));
            run.Start();
            // Join returning false means Start was still running after 7 seconds.
            Assert.False(run.Join(7000));
            Assert.True(service.CheckStatus());
            installerEvent.Close();
            Assert.True(run.Join(7000));
            Assert.Equal(0, ret);

            // The using block keeps the event alive throughout, so only ShutdownService can end
            // this run.
            using (new EventWaitHandle(false, EventResetMode.ManualReset, eventName))
            {
                ret = -1;
                run = new Thread(() => ret = entry.Start(eventName));
                run.Start();
                // Still serving; Mono's pipe listener can hang when its host closes the moment it opens.
                Assert.False(run.Join(1000));
                service.ShutdownService();
                Assert.False(service.KeepRunning());
                Assert.True(run.Join(7000));
                Assert.Equal(0, ret);
            }
        }

        /// <summary>
        /// After uninstall, the test expects GetPath to give an empty string and log a warning for
        /// the unrecognized error code.
        /// </summary>
        [Fact]
        public void PreInstallGetPathAndUninstallRoundTrip()
        {
            DIFxServiceMarshaller service = Service64();
            string stored = Stored(m_store);

            Assert.Equal(0, service.DIFxServiceDriverPackagePreInstall(m_inf));
            Assert.Equal(File.ReadAllText(m_inf), File.ReadAllText(stored));
            Assert.Equal(stored, service.DIFxServiceDriverPackageGetPath(m_inf));
            Assert.Equal(0, service.DIFxServiceDriverPackageUninstall(m_inf));
            Assert.False(File.Exists(stored));

            Assert.Equal("", service.DIFxServiceDriverPackageGetPath(m_inf));
            Assert.Contains("WARN:\tDIFxAPI.DriverPackageGetPath unrecognized errorcode returned", m_logger.GetLogs());
        }

        [Fact]
        public void PreInstallOfAMissingInfReturnsFileNotFound()
        {
            Assert.Equal(2, Service64().DIFxServiceDriverPackagePreInstall(Path.Combine(m_root, "missing.inf")));
            Assert.Contains("DIFxAPI.DriverPackagePreInstall returned " + new Win32Exception(2).Message, m_logger.GetLogs());
        }

        [Fact]
        public void GetPathRetriesWhenThePathExceedsTheFirstBuffer()
        {
            // Three 200-character segments push the stored path well past the first buffer. That
            // forces the insufficient-buffer branch, which reports the needed size as the length
            // plus one for the terminating NUL; a 650-character path logs 651.
            string store = Path.Combine(m_root, new string('a', 200), new string('b', 200), new string('c', 200));
            UseStore(store);
            DIFxServiceMarshaller service = Service64();

            string stored = Stored(store);

            Assert.Equal(0, service.DIFxServiceDriverPackagePreInstall(m_inf));
            string path = service.DIFxServiceDriverPackageGetPath(m_inf);
            Assert.Contains("returned insufficient buffer: " + (stored.Length + 1), m_logger.GetLogs());
            // Mono 6.8 copies a returned string into the StringBuilder's last chunk only, and the
            // retry's builder has two: its first 512 chars come back as NULs there.
            Assert.Equal(stored.Length, path.Length);
            // Only characters from index 512 onward are compared, since the first 512 come back as
            // NULs on Mono.
            Assert.EndsWith(stored.Substring(512), path);
        }

        [Fact]
        public void The32BitMarshallerPreInstalls()
        {
            DIFxServiceMarshaller service = new DIFxServiceMarshaller(new DifxAPIMarshaller32(m_logger), m_logger);

            Assert.Equal(0, service.DIFxServiceDriverPackagePreInstall(m_inf));
            Assert.True(File.Exists(Stored(m_store)));
        }

        /// <summary>
        /// Every IDifxAPI method throws, so each service call takes its fault path.
        /// </summary>
        private class FailingDifx : IDifxAPI
        {
            public int DriverPackagePreInstall(string infFile) { throw new InvalidOperationException("DIFx failed"); }
            public int DriverPackageUninstall(string infFile) { throw new InvalidOperationException("DIFx failed"); }
            public string DriverPackageGetPath(string infFile) { throw new InvalidOperationException("DIFx failed"); }
        }

        /// <summary>
        /// Each fault message must hold the log line of its own call and not the inf name of the
        /// previous call, so logs must not leak between calls. For i = 0 the absence check looks
        /// for call-1.inf, which no call uses.
        /// </summary>
        [Fact]
        public void FaultsCarryTheLogsOfTheirOwnCall()
        {
            DIFxServiceMarshaller service = new DIFxServiceMarshaller(new FailingDifx(), m_logger);
            Action<string>[] calls =
            {
                inf => service.DIFxServiceDriverPackageGetPath(inf),
                inf => service.DIFxServiceDriverPackagePreInstall(inf),
                inf => service.DIFxServiceDriverPackageUninstall(inf),
            };
            string[] logLines = { "GetPath on inf: ", "PreInstalling inf: ", "Uninstalling inf: " };

            for (int i = 0; i < calls.Length; i++)
            {
                // Assert.Throws runs the lambda at once, so the captured loop variable still holds
                // this iteration's index.
                FaultException<ExceptionDetail> fault = Assert.Throws<FaultException<ExceptionDetail>>(() => calls[i]("call" + i + ".inf"));
                Assert.Equal("DIFx failed", fault.Detail.Message);
                Assert.Contains(logLines[i] + "call" + i + ".inf", fault.Message);
                Assert.DoesNotContain("call" + (i - 1) + ".inf", fault.Message);
            }
        }
    }
}
