/*
 * Validates where a user-chosen application folder and a background service folder may be
 * installed, and builds a receiver options configuration from incoming TOML text. The path checks
 * compare each candidate with its normalized full path, reject protected or reserved folders, and
 * walk up the parent chain looking for files and reparse points. For the service folder, every
 * existing level up to the Program Files root must also have a trusted owner and grant write-like
 * rights only to trusted accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

internal static class MivelixServicePolicy {
    internal const string Product = "数智邦远程协作";
    internal const string RegistryPath = @"Software\Eltevex\RemoteInstaller";

    /// <summary>
    /// Example: commonData "C:\ProgramData" gives "C:\ProgramData\&lt;Product&gt;服务\config".
    /// </summary>
    internal static string ServiceConfigPath(string commonData) {
        return Path.Combine(commonData, Product + "服务", "config");
    }

    /// <summary>
    /// The candidate must be an absolute local path with a drive, with no quote or newline and no
    /// colon after the drive position. Its full path must equal the candidate, ignoring case and
    /// trailing backslashes, so "D:\apps\..\x" is rejected because normalization changes it.
    /// </summary>
    internal static string UserInstallPath(string candidate) {
        if (string.IsNullOrWhiteSpace(candidate) || candidate.Length < 3 || candidate.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0 || candidate.IndexOf(':', 2) >= 0 || !Path.IsPathRooted(candidate) || candidate.StartsWith(@"\\"))
            throw new InvalidOperationException("请选择本机的应用安装文件夹。");
        string path = Path.GetFullPath(candidate), trimmed = path.TrimEnd('\\');
        if (!string.Equals(trimmed, candidate.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || trimmed == Path.GetPathRoot(trimmed).TrimEnd('\\')) throw new InvalidOperationException("请选择应用文件夹，不能直接安装到磁盘根目录。");
        Environment.SpecialFolder[] protectedFolders = {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile
        };
        // A folder that matches a listed folder exactly is rejected, but only the Windows folder
        // also rejects its descendants. Folders that resolve to an empty path are skipped.
        foreach (Environment.SpecialFolder folder in protectedFolders) {
            string protectedPath = Environment.GetFolderPath(folder).TrimEnd('\\');
            if (protectedPath.Length > 0 && (trimmed.Equals(protectedPath, StringComparison.OrdinalIgnoreCase) || (folder == Environment.SpecialFolder.Windows && trimmed.StartsWith(protectedPath + @"\", StringComparison.OrdinalIgnoreCase)))) throw new InvalidOperationException("请选择单独的应用文件夹。");
        }
        // The folder under Program Files that shares the product name plus 服务 is kept for the
        // service, so it and everything below it are refused here.
        string serviceDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Product + "服务");
        if (trimmed.Equals(serviceDirectory, StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith(serviceDirectory + @"\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("该目录由系统组件使用，请选择其他安装文件夹。");
        // Path.GetDirectoryName returns null at the drive root, which ends the loop. Levels that
        // do not exist yet pass, but any existing file or reparse point on the chain is rejected.
        for (string current = trimmed; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            if (File.Exists(current)) throw new InvalidOperationException("安装目录与现有文件冲突。");
            if (Directory.Exists(current) && ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)) throw new InvalidOperationException("请选择直接的本机文件夹，不能使用目录联接。");
        }
        return trimmed;
    }

    /// <summary>
    /// The path must lie strictly below programFiles. With "C:\Program Files", "C:\Program
    /// Files\App" passes, while the root itself and "C:\Program FilesX\App" fail because of the
    /// appended backslash.
    /// </summary>
    internal static string InstallPath(string candidate, string programFiles) {
        if (string.IsNullOrWhiteSpace(candidate) || candidate.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0 || !Path.IsPathRooted(candidate) || candidate.IndexOf(':', 2) >= 0)
            throw new InvalidOperationException("安装目录无效。");
        string path = Path.GetFullPath(candidate), root = Path.GetFullPath(programFiles).TrimEnd('\\'), trimmed = path.TrimEnd('\\');
        if (!trimmed.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase) || !string.Equals(trimmed, candidate.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.IndexOf(':', 2) >= 0)
            throw new InvalidOperationException("后台服务需要安装在 Program Files 的受保护应用文件夹中。");
        return trimmed;
    }

    /// <summary>
    /// The executable path is quoted so that spaces in it stay part of one argument, for example
    /// "C:\Program Files\A\&lt;Product&gt;.exe" --service.
    /// </summary>
    internal static string ImagePath(string directory) {
        return "\"" + Path.Combine(directory, Product + ".exe") + "\" --service";
    }

    internal static bool TrustedSid(SecurityIdentifier sid) {
        // Trusted accounts are LocalSystem, the Administrators group and one fixed service SID.
        return sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    }

    /// <summary>
    /// A null DACL is rejected, as is an owner that is not trusted. Inherited and explicit rules
    /// are both read, and only Allow rules can cause a rejection.
    /// </summary>
    internal static void CheckSecurity(FileSystemSecurity security) {
        byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
        RawSecurityDescriptor raw = new RawSecurityDescriptor(descriptor, 0);
        if (raw.DiscretionaryAcl == null) throw new InvalidOperationException("安装目录缺少访问限制。");
        if (!TrustedSid((SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidOperationException("安装目录所有者不符合后台服务要求。");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            SecurityIdentifier sid = (SecurityIdentifier)rule.IdentityReference;
            // Inherit-only CREATOR OWNER entries do not apply to this directory itself, so they
            // are skipped.
            if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid) && (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            uint rights = (uint)rule.FileSystemRights;
            // These generic write and generic all bits are tested on the raw rights value because
            // the named flags in the mask below do not cover them.
            const uint genericWriteOrAll = 0x40000000 | 0x10000000;
            if (rule.AccessControlType == AccessControlType.Allow && (((rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0) || (rights & genericWriteOrAll) != 0) && !TrustedSid(sid)) throw new InvalidOperationException("安装目录允许普通用户修改，不能用于系统服务。");
        }
    }

    internal static void CheckExistingPath(string directory, string programFiles) {
        string checkedPath = InstallPath(directory, programFiles), protectedRoot = Path.GetFullPath(programFiles).TrimEnd('\\');
        // The walk stops once the path becomes shorter than the Program Files root, so the root
        // itself is still checked. Levels that do not exist are skipped, which lets a folder that
        // has not been created yet pass.
        for (string current = checkedPath; current != null && current.Length >= protectedRoot.Length; current = Path.GetDirectoryName(current)) {
            if (File.Exists(current)) throw new InvalidOperationException("安装目录与文件冲突。");
            if (!Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("后台服务目录不能使用符号链接或目录联接。");
            CheckSecurity(Directory.GetAccessControl(current));
        }
    }

    /// <summary>
    /// Only these keys are copied from the incoming configuration; all other keys are dropped.
    /// </summary>
    private static readonly HashSet<string> Options = new HashSet<string>(StringComparer.Ordinal) {"stop-service","mivelix-temporary-mode","mivelix-single-protected","mivelix-single-day","mivelix-today-protected","mivelix-today-day"};

    internal static string ReceiverOptions(string toml, string idServer, string relay, string key) {
        // The 1 MiB limit is counted in UTF-8 bytes, not characters.
        if (toml == null || Encoding.UTF8.GetByteCount(toml) > 1048576) throw new InvalidOperationException("设备配置过大。");
        SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        bool inOptions = false;
        foreach (string original in toml.Split('\n')) {
            string line = original.Trim();
            // Any section header switches parsing on or off, so only lines under an [options]
            // header are read.
            if (line.StartsWith("[")) { inOptions = line == "[options]"; continue; }
            if (!inOptions || line.Length == 0 || line.StartsWith("#")) continue;
            // A value must use matching quotes around at most 8192 restricted characters. A
            // non-matching line is ignored, not rejected.
            Match match = Regex.Match(line, "^([a-z0-9-]+)\\s*=\\s*(['\"])([A-Za-z0-9+/=_:.-]{0,8192})\\2\\s*$");
            if (!match.Success || !Options.Contains(match.Groups[1].Value)) continue;
            string name = match.Groups[1].Value, raw = match.Groups[3].Value;
            // A repeated allowed key is an error, even if both values are identical.
            if (values.ContainsKey(name)) throw new InvalidOperationException("设备配置存在重复字段。");
            if (name == "stop-service" && raw != "" && raw != "Y") throw new InvalidOperationException("协助开关无效。");
            if (name == "mivelix-temporary-mode" && raw != "single" && raw != "today") throw new InvalidOperationException("临时密码模式无效。");
            values.Add(name, raw);
        }
        // Quotes are outside the allowed character set, so these values cannot break out of the
        // single-quoted output.
        foreach (string address in new[] {idServer,relay,key}) if (string.IsNullOrEmpty(address) || !Regex.IsMatch(address, @"\A[A-Za-z0-9+/=.:_-]{1,256}\z")) throw new InvalidOperationException("远控节点配置无效。");
        // These keys are not in the allow-list, so only the arguments and the fixed policy below
        // can set them.
        values["custom-rendezvous-server"] = idServer;
        values["relay-server"] = relay;
        values["key"] = key;
        values["temporary-password-length"] = "6";
        values["verification-method"] = "use-both-passwords";
        values["approve-mode"] = "password";
        // When stop-service is missing it defaults to "Y", while an explicit empty value is kept.
        if (!values.ContainsKey("stop-service")) values["stop-service"] = "Y";
        values["mivelix-receiver-initialized"] = "1";
        // The ordinal SortedDictionary gives a stable key order, for example "approve-mode =
        // 'password'" comes first, and lines end in CRLF.
        StringBuilder output = new StringBuilder("[options]\r\n");
        foreach (KeyValuePair<string, string> item in values) output.Append(item.Key).Append(" = '").Append(item.Value).Append("'\r\n");
        return output.ToString();
    }
}
