/*
 * Runs the program's registration commands (/install, /uninstall, their CurrentUser and AllUsers
 * halves, /state and /suspend) as separate mono processes, then reads the registry to check what
 * each one wrote or removed. PrepareMachine writes the Outlook path, the type library entries and
 * the product InstallLocation that the installation state reads. The constructor calls it for a
 * per-user layout and then runs /uninstall, so each test starts unregistered. A few tests call
 * ImProviderRegistrar, InstallationManager or Main in-process instead. Start, Set and Get are also
 * used by RunTests and ServerRulesTests, and the assembly attribute turns off parallel collections
 * because all of them share one registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using Configure;
using Microsoft.Win32;
using OfficeIntegrationServer;
using OfficeIntegrationServer.Configuration;
using OfficeIntegrationServer.IntegrationManager.Installation;
using Xunit;

// The jobs share one registry and the communicator's fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeIntegration.Tests
{
    /// <summary>
    /// The registration commands through the start, on the registry that Windows, Office and the
    /// communicator's installer leave (written here as the stand-ins' setup and install do).
    /// </summary>
    public class RegistrationTests
    {
        /// <summary>
        /// Product key whose InstallLocation value decides the communicator installation kind.
        /// PrepareMachine deletes it under both hives and writes it again only under the hive that
        /// matches the kind.
        /// </summary>
        internal const string ProductKey = @"Software\9962f338-b12b-54d0-a4f5-eba7ff612061";
        /// <summary>
        /// Class registration that /install writes: LocalServer32 holds the executable path and
        /// ProgId holds the name. It goes under CurrentUser for a per-user communicator and under
        /// LocalMachine for an all-users one.
        /// </summary>
        private const string ClassKey = @"Software\Classes\CLSID\{3B9EC29F-6C5C-4076-9747-06C742B30185}";
        /// <summary>
        /// DefaultIMApp and PreviousImProvider live here under CurrentUser. The DesktopCommunicator
        /// subkey with GUID and ProcessName is written under LocalMachine.
        /// </summary>
        private const string ProvidersKey = @"Software\IM Providers";
        /// <summary>
        /// The same provider description the program registers, so the tests can drive
        /// ImProviderRegistrar in-process against the same keys.
        /// </summary>
        private static readonly ImProviderInfo Provider = new ImProviderInfo("DesktopCommunicator", "OfficeIntegrationServer.exe", typeof(OfficeIntegrationServer.Uc.OfficeIntegration));

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test. The
        /// /uninstall exit code is ignored because a previous test may have left nothing
        /// registered.
        /// </summary>
        public RegistrationTests()
        {
            PrepareMachine(CommunicatorInstallationKind.PerUser);
            Start("/uninstall");
        }

        /// <summary>
        /// What the Outlook stand-in's setup and the communicator stand-in's install write.
        /// </summary>
        internal static void PrepareMachine(CommunicatorInstallationKind kind)
        {
            // Makes sure both Classes keys exist before anything is written below them. Dispose
            // releases the handle that CreateSubKey returns.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes").Dispose();
            Registry.LocalMachine.CreateSubKey(@"Software\Classes").Dispose();
            // Outlook install root and the type library's win32 and win64 paths, as an Office
            // setup leaves them. A null value name sets the key's default value.
            Set(Registry.LocalMachine, @"Software\Microsoft\Office\16.0\Outlook\InstallRoot", "Path", "/opt/office/");
            Set(Registry.ClassesRoot, @"TypeLib\{B9AA1F11-F480-4054-A84E-B5D9277E40A8}\1.0\0\win32", null, "/opt/office/uc.tlb");
            Set(Registry.ClassesRoot, @"TypeLib\{B9AA1F11-F480-4054-A84E-B5D9277E40A8}\1.0\0\win64", null, "/opt/office/uc.tlb");
            // Passing false means a missing key is not an error. With both keys gone the kind
            // reads as None unless the step below writes one.
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
            // InstallLocation must name this folder.
            // InstallationKindFollowsTheLocationThatHoldsTheExe shows that any other folder reads
            // as None.
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            if (kind != CommunicatorInstallationKind.None)
            {
                // PerUser writes under CurrentUser and AllUsers under LocalMachine. None writes
                // nothing.
                Set(kind == CommunicatorInstallationKind.PerUser ? Registry.CurrentUser : Registry.LocalMachine, ProductKey, "InstallLocation", folder);
            }
        }

        /// <summary>
        /// Runs the start in a process of its own, as a user does.
        /// </summary>
        internal static int Start(params string[] args)
        {
            // Runs the built assembly under mono. The assembly path is quoted and the arguments
            // are joined with spaces, and standard output is redirected so /state text can be
            // checked.
            var startInfo = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" {string.Join(" ", args)}") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                // Reads to the end before waiting. If the child fills the pipe while the parent
                // waits, both processes block.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Holds the output of the most recent Start only. It is static and shared, which works
        /// because tests never run in parallel.
        /// </summary>
        internal static string Output { get; private set; }

        /// <summary>
        /// CreateSubKey opens or creates every key on the path. A null name sets the default value.
        /// </summary>
        internal static void Set(RegistryKey root, string path, string name, object value)
        {
            using (var key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        internal static object Get(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                // Returns null both when the key is missing and when the value is missing, so one
                // Assert.Null covers either case.
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// With the per-user layout from the constructor, the class lands under CurrentUser and the
        /// provider entry under LocalMachine. /state then reports both.
        /// </summary>
        [Fact]
        public void InstallRegistersClassAndProviderAndStateShowsIt()
        {
            Assert.Equal(0, Start("/install"));

            Assert.Equal(typeof(Program).Assembly.Location, Get(Registry.CurrentUser, ClassKey + @"\LocalServer32", null));
            Assert.Equal("DesktopCommunicator.CommunicatorOfficeIntegration", Get(Registry.CurrentUser, ClassKey + @"\ProgId", null));
            Assert.Equal("{3B9EC29F-6C5C-4076-9747-06C742B30185}", Get(Registry.LocalMachine, ProvidersKey + @"\DesktopCommunicator", "GUID"));
            Assert.Equal("OfficeIntegrationServer.exe", Get(Registry.LocalMachine, ProvidersKey + @"\DesktopCommunicator", "ProcessName"));
            Assert.Equal(0, Start("/state"));
            Assert.Contains("IM provider installed for all users", Output);
            Assert.Contains("Type is registered", Output);
        }

        [Fact]
        public void InstallHalvesRegisterOnlyTheirPart()
        {
            // Removes any leftover machine-wide provider entry, so the Null check below can only
            // pass if /installCurrentUser did not write one.
            Registry.LocalMachine.DeleteSubKeyTree(ProvidersKey + @"\DesktopCommunicator", false);
            Assert.Equal(0, Start("/installCurrentUser"));
            Assert.NotNull(Get(Registry.CurrentUser, ClassKey + @"\LocalServer32", null));
            Assert.Null(Get(Registry.LocalMachine, ProvidersKey + @"\DesktopCommunicator", "GUID"));

            // Removes the per-user class first, so the Null at the next check shows that
            // /installAllUsers did not write it.
            Start("/uninstallCurrentUser");
            Assert.Equal(0, Start("/installAllUsers"));
            Assert.Null(Get(Registry.CurrentUser, ClassKey + @"\LocalServer32", null));
            Assert.NotNull(Get(Registry.LocalMachine, ProvidersKey + @"\DesktopCommunicator", "GUID"));
        }

        [Fact]
        public void UninstallRemovesRegistrationAndReturnsPreviousProvider()
        {
            Start("/install");
            // OtherIM is the default before this provider takes over. The in-process call makes
            // DesktopCommunicator the default and saves OtherIM as the previous provider.
            Set(Registry.CurrentUser, ProvidersKey, "DefaultIMApp", "OtherIM");
            ImProviderRegistrar.SetDefaultImProvider(Provider);

            // The per-user uninstall must remove the class, remove the per-user provider subkey
            // and put OtherIM back as default.
            Assert.Equal(0, Start("/uninstallCurrentUser"));
            Assert.Null(Get(Registry.CurrentUser, ClassKey + @"\LocalServer32", null));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ProvidersKey + @"\DesktopCommunicator"));
            Assert.Equal("OtherIM", Get(Registry.CurrentUser, ProvidersKey, "DefaultIMApp"));

            // Switches to an all-users layout, so /install writes the class under LocalMachine and
            // /uninstall removes it there together with the machine-wide provider subkey.
            PrepareMachine(CommunicatorInstallationKind.AllUsers);
            Start("/install");
            Assert.NotNull(Get(Registry.LocalMachine, ClassKey + @"\LocalServer32", null));
            Assert.Equal(0, Start("/uninstall"));
            Assert.Null(Get(Registry.LocalMachine, ClassKey + @"\LocalServer32", null));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProvidersKey + @"\DesktopCommunicator"));
        }

        [Fact]
        public void SuspendReturnsPreviousProviderOnlyWhenDefault()
        {
            Start("/install");
            Set(Registry.CurrentUser, ProvidersKey, "DefaultIMApp", "OtherIM");
            // /suspend exits with 1 when this provider is not the default, and leaves DefaultIMApp
            // as it was.
            Assert.Equal(1, Start("/suspend"));

            ImProviderRegistrar.SetDefaultImProvider(Provider);
            Assert.Equal("DesktopCommunicator", Get(Registry.CurrentUser, ProvidersKey, "DefaultIMApp"));
            // When this provider is the default, /suspend exits with 0 and restores the saved
            // OtherIM.
            Assert.Equal(0, Start("/suspend"));
            Assert.Equal("OtherIM", Get(Registry.CurrentUser, ProvidersKey, "DefaultIMApp"));
        }

        [Fact]
        public void UnknownArgumentIsRefused()
        {
            // Calls Main in-process, so the full exit code is seen. A separate process on Linux
            // would report only its low 8 bits.
            Assert.Equal(10022, Program.Main(new[] { "/bogus" }));
        }

        [Fact]
        public void InstallationKindFollowsTheLocationThatHoldsTheExe()
        {
            // One manager serves every case, so each GetIntegrationInstallationState call must
            // read the registry again rather than reuse an earlier result.
            var manager = new InstallationManager(Defaults.ImProviderInfo);
            foreach (var kind in new[] { CommunicatorInstallationKind.PerUser, CommunicatorInstallationKind.AllUsers, CommunicatorInstallationKind.None })
            {
                PrepareMachine(kind);
                Assert.Equal(kind, manager.GetIntegrationInstallationState().CommunicatorInstallationKind);
            }

            // After the None pass both product keys are gone. A per-user key that names another
            // folder still yields None, so the kind follows the location that holds this
            // executable.
            Set(Registry.CurrentUser, ProductKey, "InstallLocation", "/elsewhere");
            Assert.Equal(CommunicatorInstallationKind.None, manager.GetIntegrationInstallationState().CommunicatorInstallationKind);
        }

        /// <summary>
        /// Inputs are: provider registered, type registered, enabled, type library, kind. Outputs
        /// are: ok, admin install, user install, admin uninstall, user uninstall. Nothing
        /// registered with PerUser needs both an admin and a user install. With AllUsers only the
        /// admin install is needed. A full registration with AllUsers needs only an admin
        /// uninstall, and with PerUser only a user uninstall.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, false, CommunicatorInstallationKind.PerUser, true, false, false, false, true)]
        [InlineData(false, false, false, false, CommunicatorInstallationKind.PerUser, false, true, true, false, false)]
        [InlineData(false, false, false, false, CommunicatorInstallationKind.AllUsers, false, true, false, false, false)]
        [InlineData(true, true, false, false, CommunicatorInstallationKind.AllUsers, true, false, false, true, false)]
        [InlineData(false, false, true, true, CommunicatorInstallationKind.None, false, true, false, false, true)]
        public void InstallationStateDerivesTheActionsNeeded(bool provider, bool type, bool enabled, bool typeLibrary, CommunicatorInstallationKind kind,
            bool ok, bool adminInstall, bool userInstall, bool adminUninstall, bool userUninstall)
        {
            var state = new IntegrationInstallationState(provider, type, enabled, typeLibrary, kind);

            // Compares the five flags as arrays, so a failure shows them all together.
            Assert.Equal(new[] { ok, adminInstall, userInstall, adminUninstall, userUninstall },
                new[] { state.InstallationOk, state.IsAdministratorActionRequiredForInstall, state.IsUserActionRequiredForInstall, state.IsAdministratorActionRequiredForUninstall, state.IsUserActionRequiredForUninstall });
        }

        [Fact]
        public void ProviderRegistrarNeverSavesItselfAsPrevious()
        {
            Set(Registry.CurrentUser, ProvidersKey, "DefaultIMApp", "OtherIM");
            ImProviderRegistrar.SetDefaultImProvider(Provider);
            // The second call finds DesktopCommunicator already the default and must not save it
            // as previous, so OtherIM survives.
            ImProviderRegistrar.SetDefaultImProvider(Provider);

            Assert.Equal("OtherIM", Get(Registry.CurrentUser, ProvidersKey, "PreviousImProvider"));
            Assert.True(ImProviderRegistrar.IsImProviderEnabled(Provider));

            ImProviderRegistrar.SuspendImProvider(Provider);
            Assert.Equal("OtherIM", Get(Registry.CurrentUser, ProvidersKey, "DefaultIMApp"));
            // After the first suspend DesktopCommunicator is no longer the default, and a second
            // suspend throws.
            Assert.ThrowsAny<Exception>(() => ImProviderRegistrar.SuspendImProvider(Provider));
        }
    }
}
