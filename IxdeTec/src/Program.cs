/*
 * Installs, upgrades, stops and removes one auto-start Windows service from a directory under
 * Program Files, and copies device and relay settings into an admin-only folder under the common
 * application data path. Main sends a three-argument "migrate" call to Migrate and every other
 * two-argument call to Run, which normalizes the directory through MivelixServicePolicy before any
 * command touches it. The "prepare" and "seal" commands create and lock down the directory with
 * ProtectedAcl, and "check", "seal" and "install" walk it with CheckPayload so nothing
 * reparse-linked or loosely permissioned gets registered. Install requires a contract export in
 * the engine DLL, then creates or reconfigures the service, records the directory in a 64-bit HKLM
 * key that RegisteredDirectory and CheckImage read back later, and starts the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class IxdeTec {
    /// <summary>
    /// Connect and Create are access masks for the manager handle and the rest are for the service
    /// handle, so Connect and Query can both be 0x0001.
    /// </summary>
    private const uint Connect = 0x0001, Create = 0x0002, Query = 0x0001, Change = 0x0002;
    private const uint Start = 0x0010, Stop = 0x0020, Delete = 0x00010000;
    /// <summary>
    /// This HKLM key, read in the 64-bit view, holds EnginePath, InstallPath and the ServiceMode
    /// flag. ServiceMode 1 marks the recorded directory as the owner of the service.
    /// </summary>
    private const string StateKey = @"Software\Eltevex\RemoteInstaller";

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access,
        uint type, uint start, uint error, string image, string group, IntPtr tag, string dependencies,
        string account, string password);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error,
        string image, string group, IntPtr tag, string dependencies, string account, string password, string display);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr config, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
    /// <summary>
    /// The field order must match the leading layout of the Win32 QUERY_SERVICE_CONFIG record, so
    /// that Marshal.PtrToStructure can read the binary path pointer from the buffer that
    /// QueryServiceConfig fills.
    /// </summary>
    private struct Config { internal uint Type, StartType, ErrorControl; internal IntPtr Image, Group;
        internal uint Tag; internal IntPtr Dependencies, Account, Display; }

    /// <summary>
    /// Builds a fresh descriptor owned by Administrators, with parent inheritance cut off and
    /// inherited rules discarded, so only the rules added here apply. SYSTEM and Administrators get
    /// full control. Users get read and execute unless publicRead is false, which config migration
    /// uses to hide settings from ordinary users. For directories the rules also flow down to child
    /// folders and files.
    /// </summary>
    private static FileSystemSecurity ProtectedAcl(bool directory, bool publicRead = true) {
        FileSystemSecurity security = directory ? (FileSystemSecurity)new DirectorySecurity()
            : new FileSecurity();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        security.SetAccessRuleProtection(true, false);
        InheritanceFlags flags = directory
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid,
            WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.BuiltinUsersSid }) {
            if (sid == WellKnownSidType.BuiltinUsersSid && !publicRead) continue;
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), sid == WellKnownSidType.BuiltinUsersSid
                ? FileSystemRights.ReadAndExecute : FileSystemRights.FullControl, flags,
                PropagationFlags.None, AccessControlType.Allow));
        }
        return security;
    }
    /// <summary>
    /// Creates the app directory with the protected ACL only when its parent already exists, so a
    /// missing chain is never built under Program Files. An existing directory keeps its ACL and is
    /// only re-validated.
    /// </summary>
    private static void Prepare(string directory) {
        if (!Directory.Exists(directory)) {
            if (!Directory.Exists(Path.GetDirectoryName(directory)))
                throw new InvalidOperationException("请在已有的 Program Files 目录下选择应用文件夹。");
            Directory.CreateDirectory(directory,
                (DirectorySecurity)ProtectedAcl(true));
        }
        MivelixServicePolicy.CheckExistingPath(directory,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
    }
    /// <summary>
    /// Replaces the ACL of every file and subfolder, recursing depth-first, and aborts at the first
    /// junction or symlink so the walk never follows a link out of the tree. The root's own ACL is
    /// set last, after all of its content.
    /// </summary>
    private static void Seal(string directory) {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
            var attrs = File.GetAttributes(entry);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("应用目录包含目录联接。");
            if ((attrs & FileAttributes.Directory) != 0) {
                Directory.SetAccessControl(entry, (DirectorySecurity)ProtectedAcl(true));
                Seal(entry);
            } else {
                File.SetAccessControl(entry, (FileSecurity)ProtectedAcl(false));
            }
        }
        Directory.SetAccessControl(directory, (DirectorySecurity)ProtectedAcl(true));
    }
    /// <summary>
    /// Returns an empty string when the file is absent, which Migrate treats as nothing to copy. It
    /// refuses links and rejects files over 1 &lt;&lt; 20 = 1,048,576 bytes before reading. A
    /// byte-order mark is honoured; otherwise the text is decoded as UTF-8.
    /// </summary>
    private static string ReadBounded(string path) {
        if (!File.Exists(path)) return "";
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("配置文件不能是链接。");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (stream.Length > 1 << 20) throw new InvalidOperationException("设备配置过大。");
            using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// Creates the service config folder and its parent as admin-only, or checks that existing ones
    /// are not junctions and pass CheckSecurity, then copies identity and relay settings into it.
    /// The source is the snapshot folder unless the service-config folder under common application
    /// data passes the same checks and holds the primary file. Files already present are never
    /// overwritten.
    /// </summary>
    private static void Migrate(string snapshot) {
        var configDir = MivelixServicePolicy.ServiceConfigPath(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        var identityPath = Path.Combine(configDir, "数智邦远程协作.toml");
        var receiverPath = Path.Combine(configDir, "数智邦远程协作2.toml");
        var parent = Path.GetDirectoryName(configDir);
        // The parent is handled before configDir so that it gets the protected ACL rather than
        // being created implicitly along with configDir.
        foreach (var directory in new[] { parent, configDir }) {
            if (Directory.Exists(directory)) {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("后台配置目录不能是目录联接。");
                MivelixServicePolicy.CheckSecurity(Directory.GetAccessControl(directory));
            } else {
                Directory.CreateDirectory(directory, (DirectorySecurity)ProtectedAcl(true, false));
            }
        }
        string primarySource = snapshot, primaryName = "identity.toml";
        string receiverName = "receiver.toml";
        var appDataDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "数智邦远程协作");
        var appServiceConfig = Path.Combine(appDataDir, "service-config");
        // An InvalidOperationException from these checks keeps the snapshot source and file names;
        // exceptions of any other type still propagate.
        if (Directory.Exists(appServiceConfig)) {
            try {
                foreach (var directory in new[] { appDataDir, appServiceConfig }) {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException();
                    MivelixServicePolicy.CheckSecurity(Directory.GetAccessControl(directory));
                }
                if (File.Exists(Path.Combine(appServiceConfig, "数智邦远程协作.toml"))) {
                    primarySource = appServiceConfig;
                    primaryName = "数智邦远程协作.toml"; receiverName = "数智邦远程协作2.toml";
                }
            } catch (InvalidOperationException) {}
        }
        // The identity file is written only when the target is absent and the source text is
        // non-empty.
        var identity = ReadBounded(Path.Combine(primarySource, primaryName));
        if (!File.Exists(identityPath) && identity.Length > 0) WriteNewConfig(identityPath, identity);
        // If a receiver file already exists, migration stops here and the embedded defaults are
        // never read.
        if (File.Exists(receiverPath)) return;
        Dictionary<string, object> nodeSettings;
        // The embedded JSON supplies the rendezvousServer, relayServer and serverKey strings.
        // ReceiverOptions combines them with the source receiver text, which may be empty.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Service.Node"))
        using (var reader = new StreamReader(stream))
            nodeSettings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        var receiver = MivelixServicePolicy.ReceiverOptions(
            ReadBounded(Path.Combine(primarySource, receiverName)),
            (string)nodeSettings["rendezvousServer"], (string)nodeSettings["relayServer"], (string)nodeSettings["serverKey"]);
        WriteNewConfig(receiverPath, receiver);
    }
    /// <summary>
    /// Writes to a unique sibling temp file, flushes it to disk and applies the admin-only ACL
    /// before moving it into place, so the target never appears half-written or with default
    /// permissions. File.Move throws if the target exists, and the finally block then removes the
    /// leftover temp file.
    /// </summary>
    private static void WriteNewConfig(string target, string content) {
        var temp = target + ".migration-" + Guid.NewGuid().ToString("N");
        try {
            var bytes = new UTF8Encoding(false).GetBytes(content);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            File.SetAccessControl(temp, (FileSecurity)ProtectedAcl(false, false));
            File.Move(temp, target);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Call this right after the P/Invoke it checks, so that no other call overwrites the thread's
    /// last Win32 error first.
    /// </summary>
    private static void Require(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// The 64-bit view is opened explicitly so the same keys are used whether this process runs as
    /// 32-bit or 64-bit.
    /// </summary>
    private static RegistryKey Registry() {
        return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    }
    /// <summary>
    /// Returns EnginePath, falling back to InstallPath, but only while ServiceMode is 1. With no
    /// key or another mode it returns an empty string, and CheckImage then refuses the service.
    /// </summary>
    private static string RegisteredDirectory() {
        using (var root = Registry())
        using (var key = root.OpenSubKey(StateKey)) {
            return key != null && (int)key.GetValue("ServiceMode", 0) == 1
                ? (key.GetValue("EnginePath") ?? key.GetValue("InstallPath", "")) as string : "";
        }
    }
    /// <summary>
    /// Uses the two-call pattern: the first call has no buffer and only reports the size needed. A
    /// size of zero or above 0x10000 bytes is refused before allocating, and the buffer is freed
    /// even if the second call fails.
    /// </summary>
    private static string ServiceImage(IntPtr service) {
        uint needed;
        QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
        if (needed == 0 || needed > 0x10000) throw new InvalidOperationException("无法验证已有服务路径。");
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        try {
            Require(QueryServiceConfig(service, buffer, needed, out needed));
            var config = (Config)Marshal.PtrToStructure(buffer, typeof(Config));
            return Marshal.PtrToStringUni(config.Image);
        } finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Treats the existing service as belonging to this directory only if both the registry marker
    /// and the service binary path match it, ignoring case. A service whose path points into
    /// another folder is left untouched.
    /// </summary>
    private static void CheckImage(IntPtr service, string directory) {
        if (!string.Equals(RegisteredDirectory(), directory, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(ServiceImage(service), MivelixServicePolicy.ImagePath(directory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("已有同名服务不属于此安装，未作修改。");
    }
    /// <summary>
    /// Requires the main executable and the engine DLL, then checks every entry below the
    /// directory. Any reparse point aborts the check, and each file and folder ACL must pass
    /// CheckSecurity.
    /// </summary>
    private static void CheckPayload(string directory) {
        if (!File.Exists(Path.Combine(directory, "数智邦远程协作.exe")) ||
            !File.Exists(Path.Combine(directory, "librustdesk.dll")))
            throw new InvalidOperationException("远控主程序或引擎缺失。");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
            var attrs = File.GetAttributes(entry);
            if ((attrs & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("应用文件不能包含符号链接或目录联接。");
            if ((attrs & FileAttributes.Directory) != 0) {
                MivelixServicePolicy.CheckSecurity(Directory.GetAccessControl(entry));
                CheckPayloadTree(entry);
            } else MivelixServicePolicy.CheckSecurity(File.GetAccessControl(entry));
        }
    }
    /// <summary>
    /// Performs the same check as the loop in CheckPayload, recursing depth-first into each
    /// subfolder.
    /// </summary>
    private static void CheckPayloadTree(string directory) {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
            var attrs = File.GetAttributes(entry);
            if ((attrs & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("应用文件不能包含符号链接或目录联接。");
            if ((attrs & FileAttributes.Directory) != 0) {
                MivelixServicePolicy.CheckSecurity(Directory.GetAccessControl(entry));
                CheckPayloadTree(entry);
            } else MivelixServicePolicy.CheckSecurity(File.GetAccessControl(entry));
        }
    }

    /// <summary>
    /// Sends no second stop while one is already pending, then waits up to 30 seconds. On timeout
    /// WaitForStatus throws System.ServiceProcess.TimeoutException, which fails the caller.
    /// </summary>
    private static void StopAndWait() {
        using (var controller = new ServiceController("数智邦远程协作")) {
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Stopped) return;
            if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
    }
    /// <summary>
    /// EnginePath and ServiceMode 1 mark this directory as the owner, which RegisteredDirectory and
    /// CheckImage read back on later runs. SystemComponent 1 hides the uninstall entry from the
    /// installed programs list.
    /// </summary>
    private static void SetMarker(string directory) {
        using (var root = Registry()) {
            using (var key = root.CreateSubKey(StateKey)) {
                key.SetValue("EnginePath", directory, RegistryValueKind.String);
                key.SetValue("ServiceMode", 1, RegistryValueKind.DWord);
            }
        }
        using (var root = Registry())
        using (var uninstall = root.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\数智邦远程协作")) {
            uninstall.SetValue("InstallLocation", directory);
            uninstall.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
        }
    }
    /// <summary>
    /// Flag 0x0001 (DONT_RESOLVE_DLL_REFERENCES) loads the DLL without resolving imports or running
    /// its entry point, only to look up the contract export. An engine without that export stops
    /// install before the service is created or changed.
    /// </summary>
    private static void RequireServiceContract(string directory) {
        IntPtr module = LoadLibraryEx(Path.Combine(directory, "librustdesk.dll"), IntPtr.Zero, 0x0001);
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            if (GetProcAddress(module, "mivelix_service_contract_v1") == IntPtr.Zero)
                throw new InvalidOperationException("此引擎尚未支持后台服务配置与主界面退出分离，未安装或启动服务。");
        } finally { FreeLibrary(module); }
    }

    /// <summary>
    /// Only "check" and "user-path" run without admin rights, and "user-path" runs only its policy
    /// check. Failures are thrown as exceptions, which Main prints.
    /// </summary>
    internal static int Run(string command, string directory) {
        if (command == "user-path") { MivelixServicePolicy.UserInstallPath(directory); return 0; }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        directory = MivelixServicePolicy.InstallPath(directory, programFiles);
        MivelixServicePolicy.CheckExistingPath(directory, programFiles);
        if (command == "check") { CheckPayload(directory); Console.WriteLine("服务安装目录校验通过"); return 0; }
        if (command != "install" && command != "stop" && command != "remove"
            && command != "prepare" && command != "seal")
            throw new ArgumentException("操作无效。");
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException("后台服务安装、升级与卸载需要管理员权限。");
        if (command == "prepare") { Prepare(directory); return 0; }
        if (command == "seal") { Seal(directory); CheckPayload(directory); return 0; }
        // Create access on the manager is requested only for install, the one command that can
        // call CreateService.
        IntPtr manager = OpenSCManager(null, null, Connect | (command == "install" ? Create : 0));
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        IntPtr service = IntPtr.Zero; bool created = false;
        try {
            service = OpenService(manager, "数智邦远程协作", Query | Change | Start | Stop | Delete);
            // Error 1060 means the service does not exist, which is allowed: stop and remove leave
            // it alone, and install creates it.
            if (service == IntPtr.Zero && Marshal.GetLastWin32Error() != 1060) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (service != IntPtr.Zero) {
                // On install the existing service is matched against the registered directory, not
                // the new one, so an upgrade may move to another folder. Other commands must name
                // the directory that owns the service.
                var registered = command == "install" ? RegisteredDirectory() : directory;
                MivelixServicePolicy.CheckExistingPath(registered, programFiles);
                CheckImage(service, registered);
            }
            if (command == "stop") { if (service != IntPtr.Zero) StopAndWait(); return 0; }
            if (command == "remove") {
                if (service != IntPtr.Zero) { StopAndWait(); Require(DeleteService(service)); }
                // ServiceMode is cleared only when this directory is the registered owner, so a
                // remove that names another path keeps the real marker.
                if (string.Equals(RegisteredDirectory(), directory, StringComparison.OrdinalIgnoreCase))
                    using (var root = Registry())
                    using (var state = root.OpenSubKey(StateKey, true)) if (state != null) state.DeleteValue("ServiceMode", false);
                return 0;
            }
            // The payload and the engine contract are both checked before any service change, so a
            // bad directory leaves an existing service as it was.
            CheckPayload(directory);
            RequireServiceContract(directory);
            if (service == IntPtr.Zero) {
                // 0x10 is an own-process service, 2 is auto-start and 1 is normal error control; a
                // null account means LocalSystem.
                service = CreateService(manager, "数智邦远程协作", "数智邦远程协作", Query | Change | Start | Stop | Delete,
                    0x00000010, 2, 1, MivelixServicePolicy.ImagePath(directory), null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                created = true;
            } else {
                // The service is stopped before its binary path is repointed. The update also sets
                // the account to LocalSystem and resets the display name.
                StopAndWait();
                Require(ChangeServiceConfig(service, 0x00000010, 2, 1, MivelixServicePolicy.ImagePath(directory),
                    null, IntPtr.Zero, null, "LocalSystem", null, "数智邦远程协作"));
            }
            // The marker is written before the start attempt, so a service that fails to start
            // stays recorded unless the rollback below clears ServiceMode.
            SetMarker(directory);
            using (var controller = new ServiceController("数智邦远程协作")) {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            Console.WriteLine("后台服务已启动，启动类型为自动。");
            return 0;
        } catch {
            // Rollback applies only to a service created in this run: it is stopped if possible,
            // deleted, and its ServiceMode cleared. A pre-existing service that failed to
            // reconfigure or start is left as is, and the exception is rethrown in every case.
            if (created && service != IntPtr.Zero) {
                try { StopAndWait(); } catch {}
                DeleteService(service);
                using (var root = Registry())
                using (var state = root.OpenSubKey(StateKey, true)) if (state != null) state.DeleteValue("ServiceMode", false);
            }
            throw;
        } finally {
            // Handles are closed on every path, including the early returns for stop and remove.
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            CloseServiceHandle(manager);
        }
    }
    /// <summary>
    /// "migrate &lt;directory&gt; &lt;snapshot&gt;" checks the install path and payload and
    /// requires admin rights before Migrate runs. Any other call needs exactly a command and a
    /// directory. Every exception message goes to standard error, with exit code 1.
    /// </summary>
    private static int Main(string[] args) {
        try {
            if (args.Length == 3 && args[0] == "migrate") {
                MivelixServicePolicy.CheckExistingPath(args[1],
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                CheckPayload(args[1]);
                using (var identity = WindowsIdentity.GetCurrent())
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                        throw new InvalidOperationException("配置迁移需要管理员权限。");
                Migrate(args[2]);
                return 0;
            }
            if (args.Length != 2) throw new ArgumentException("用法：IxdeTec check|prepare|seal|install|stop|remove <安装目录>");
            return Run(args[0], args[1]);
        } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
}
