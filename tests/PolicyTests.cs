/*
 * Tests the install-path rules, the ACL check and the receiver options builder against a private
 * temporary folder. Helpers build security descriptors in memory, so the ACL cases need no real
 * directory. The path cases rely on a Unix-style runtime, where '/' is the separator and ln
 * creates links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

public class PolicyTests : IDisposable {
    static readonly SecurityIdentifier Administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own GUID-named folder, and
    /// Dispose removes it with its contents.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixdetec-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// Checks both the exception type and its exact message, so a different rejection path fails
    /// the test.
    /// </summary>
    static void Refused(string message, Action action) {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);
    }

    [Fact]
    public void InstallPathTakesOnlyFoldersStrictlyBelowTheRoot() {
        // The policy separates levels with '\', which Mono keeps as a plain character in a name.
        Assert.Equal(temp + @"\app", MivelixServicePolicy.InstallPath(temp + @"\app\", temp));
        const string refused = "后台服务需要安装在 Program Files 的受保护应用文件夹中。";
        // The root itself fails because the path must start with the root followed by a backslash.
        Refused(refused, () => MivelixServicePolicy.InstallPath(temp, temp));
        // A sibling whose name only starts with the root's name fails the same prefix test.
        Refused(refused, () => MivelixServicePolicy.InstallPath(temp + @"X\app", temp));
        // GetFullPath collapses "a/..", so the full path no longer equals the candidate.
        Refused(refused, () => MivelixServicePolicy.InstallPath(temp + @"\app/a/../b", temp));
    }

    [Fact]
    public void UserInstallPathRefusesQuotesFilesLinksAndTheHomeFolder() {
        // The double quote is caught by the first character check, before any file system access.
        Refused("请选择本机的应用安装文件夹。", () => MivelixServicePolicy.UserInstallPath(temp + "/a\"b"));
        File.WriteAllText(Path.Combine(temp, "file"), "");
        // The app level does not exist and passes, but its parent is a file, which the parent walk
        // rejects.
        Refused("安装目录与现有文件冲突。", () => MivelixServicePolicy.UserInstallPath(Path.Combine(temp, "file", "app")));
        Directory.CreateDirectory(Path.Combine(temp, "real"));
        // The relative target resolves inside temp. The link is expected to report the
        // reparse-point attribute that the parent walk rejects.
        using (var ln = Process.Start("ln", "-s real " + Path.Combine(temp, "link"))) ln.WaitForExit();
        Refused("请选择直接的本机文件夹，不能使用目录联接。", () => MivelixServicePolicy.UserInstallPath(Path.Combine(temp, "link", "app")));
        // An exact match with the user profile is rejected, although its subfolders are not.
        Refused("请选择单独的应用文件夹。", () => MivelixServicePolicy.UserInstallPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }

    /// <summary>
    /// Builds an in-memory descriptor with the given owner and explicit rules, with nothing written
    /// to disk.
    /// </summary>
    static DirectorySecurity Owned(SecurityIdentifier owner, params FileSystemAccessRule[] rules) {
        var security = new DirectorySecurity();
        security.SetOwner(owner);
        foreach (var rule in rules) security.AddAccessRule(rule);
        return security;
    }

    [Fact]
    public void CheckSecurityAcceptsTheProtectedAclAndRefusesWritableOnes() {
        // ProtectedAcl is non-public, so it is reached by reflection. Both publicRead variants
        // must pass the check.
        MethodInfo protectedAcl = typeof(IxdeTec).GetMethod("ProtectedAcl", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (bool publicRead in new[] { true, false })
            MivelixServicePolicy.CheckSecurity((FileSystemSecurity)protectedAcl.Invoke(null, new object[] { true, publicRead }));
        // This passes because Deny rules never cause a rejection and the inherit-only CREATOR
        // OWNER entry is skipped.
        MivelixServicePolicy.CheckSecurity(Owned(Administrators,
            new FileSystemAccessRule(Users, FileSystemRights.Write, AccessControlType.Deny),
            new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow)));

        const string writable = "安装目录允许普通用户修改，不能用于系统服务。";
        // Modify includes write and delete bits from the named mask, and Users is not a trusted
        // SID.
        Refused(writable, () => MivelixServicePolicy.CheckSecurity(Owned(Administrators,
            new FileSystemAccessRule(Users, FileSystemRights.Modify, AccessControlType.Allow))));
        // This bit lies outside the named mask and is caught only by the raw rights test.
        Refused(writable, () => MivelixServicePolicy.CheckSecurity(Owned(Administrators,
            new FileSystemAccessRule(Users, (FileSystemRights)0x40000000, AccessControlType.Allow))));
        // With no rules at all, the untrusted owner alone is enough for rejection.
        Refused("安装目录所有者不符合后台服务要求。", () => MivelixServicePolicy.CheckSecurity(Owned(Users)));
        var open = new DirectorySecurity();
        // A descriptor with null ACLs, loaded in binary form, leaves DiscretionaryAcl null, so the
        // first check fires.
        var raw = new RawSecurityDescriptor(ControlFlags.SelfRelative, Administrators, null, null, null);
        byte[] bytes = new byte[raw.BinaryLength];
        raw.GetBinaryForm(bytes, 0);
        open.SetSecurityDescriptorBinaryForm(bytes);
        Refused("安装目录缺少访问限制。", () => MivelixServicePolicy.CheckSecurity(open));
    }

    [Fact]
    public void ReceiverOptionsKeepsAllowedKeysInSortedOrder() {
        // Traced: unknown and key are not allowed keys, and key is later set from the argument.
        // The bad line does not match and is ignored. The double-quoted value is accepted. The
        // [other] header stops reading, so mivelix-today-day is dropped and stop-service defaults
        // to Y.
        string toml = "[options]\r\nmivelix-temporary-mode = 'today'\r\nunknown = 'x'\r\nkey = 'other'\r\nbad line\r\n"
            + "mivelix-single-day = \"3\"\r\n[other]\r\nmivelix-today-day = '5'\r\n";
        Assert.Equal("[options]\r\napprove-mode = 'password'\r\ncustom-rendezvous-server = 'id.local:21116'\r\n"
            + "key = 'Key+/='\r\nmivelix-receiver-initialized = '1'\r\nmivelix-single-day = '3'\r\n"
            + "mivelix-temporary-mode = 'today'\r\nrelay-server = 'relay.local'\r\nstop-service = 'Y'\r\n"
            + "temporary-password-length = '6'\r\nverification-method = 'use-both-passwords'\r\n",
            MivelixServicePolicy.ReceiverOptions(toml, "id.local:21116", "relay.local", "Key+/="));
        // An explicit empty stop-service is kept, and a last line without a newline is still
        // parsed.
        Assert.Contains("\r\nstop-service = ''\r\n", MivelixServicePolicy.ReceiverOptions("[options]\nstop-service = ''", "a", "b", "c"));
    }

    [Fact]
    public void ReceiverOptionsRefusesBadInput() {
        // The duplicate is refused even though both values are the same.
        Refused("设备配置存在重复字段。", () => MivelixServicePolicy.ReceiverOptions("[options]\nstop-service = 'Y'\nstop-service = 'Y'", "a", "b", "c"));
        Refused("协助开关无效。", () => MivelixServicePolicy.ReceiverOptions("[options]\nstop-service = 'N'", "a", "b", "c"));
        Refused("临时密码模式无效。", () => MivelixServicePolicy.ReceiverOptions("[options]\nmivelix-temporary-mode = 'always'", "a", "b", "c"));
        // 349,526 three-byte characters stay under 1 MiB of characters but pass 1 MiB of UTF-8 bytes.
        Refused("设备配置过大。", () => MivelixServicePolicy.ReceiverOptions(new string('数', 349526), "a", "b", "c"));
        // The empty TOML passes the size check. The quote in the first address then fails the
        // address pattern.
        Refused("远控节点配置无效。", () => MivelixServicePolicy.ReceiverOptions("", "a'b", "b", "c"));
    }

    [Fact]
    public void ImagePathQuotesTheExecutableBeforeTheServiceFlag() {
        // The forward-slash directory is combined by the runtime. Quoting keeps the space inside
        // one argument before --service.
        Assert.Equal("\"/opt/Program Files/A/数智邦远程协作.exe\" --service", MivelixServicePolicy.ImagePath("/opt/Program Files/A"));
    }
}
