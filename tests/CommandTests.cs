/*
 * Runs the command entry point twice: user-path with a fresh folder and with a relative one, then
 * Main with too few arguments.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class CommandTests {
    [Fact]
    public void UserPathAcceptsNewFolderAndRefusesRelativePath() {
        // The GUID-named parent does not exist, so each run names a folder that nothing occupies
        // yet.
        string folder = Path.Combine(Path.GetTempPath(), "ixdetec-" + Guid.NewGuid().ToString("N"), "app");
        Assert.Equal(0, IxdeTec.Run("user-path", folder));
        var error = Assert.Throws<InvalidOperationException>(() => IxdeTec.Run("user-path", "apps/demo"));
        Assert.Equal("请选择本机的应用安装文件夹。", error.Message);
    }

    [Fact]
    public void MainWithOneArgumentPrintsUsage() {
        MethodInfo main = typeof(IxdeTec).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var error = new StringWriter();
        TextWriter saved = Console.Error;
        // Error output is captured and restored in finally, so a failed assertion cannot leave
        // later tests writing into this StringWriter.
        Console.SetError(error);
        try {
            Assert.Equal(1, main.Invoke(null, new object[] { new[] { "check" } }));
        } finally { Console.SetError(saved); }
        Assert.Equal("用法：IxdeTec check|prepare|seal|install|stop|remove <安装目录>" + Environment.NewLine, error.ToString());
    }
}
