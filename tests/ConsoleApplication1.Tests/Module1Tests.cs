/*
 * These tests drive the console program through standard input, each against its own copy of a
 * seed registry directory. They then check the printed messages and, where a test changes state,
 * read the copy's values.xml files to confirm what was written. CopySeed and ValuesFile agree on
 * one directory layout, and Run ties a copy to one child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ConsoleApplication1.Tests;

// Each test starts the program under mono as a child process, since ProjectData.EndApp ends the
// process and Mono reads MONO_REGISTRY_PATH once per process, on a fresh copy of stubs/registry.
public class Module1Tests
{
    /// <summary>
    /// These are HKLM-relative key paths. ValuesFile lowercases them and turns the backslashes into
    /// directory separators inside a copied registry.
    /// </summary>
    private const string TcpKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\rdpwd\\Tds\\tcp";
    private const string RdpTcpKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp";
    private const string SessionEnvKey = "SYSTEM\\CurrentControlSet\\Services\\SessionEnv";
    private const string TermServiceKey = "SYSTEM\\CurrentControlSet\\Services\\TermService";

    private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Only files are copied, so directories with no files are not recreated. Each call gets a new
    /// GUID-named temp directory, so tests never share or alter each other's registry state.
    /// </summary>
    private static string CopySeed()
    {
        string seed = Path.GetFullPath(Path.Combine(BaseDirectory, "../../../../../stubs/registry"));
        string copy = Path.Combine(Path.GetTempPath(), "rdp-registry-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(seed, "*", SearchOption.AllDirectories))
        {
            // This keeps the path relative to the seed: seed/LocalMachine/a/values.xml becomes
            // copy/LocalMachine/a/values.xml.
            string target = copy + file.Substring(seed.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }

    /// <summary>
    /// For example, TermServiceKey maps to
    /// LocalMachine/system/currentcontrolset/services/termservice/values.xml under the copy.
    /// </summary>
    private static string ValuesFile(string registry, string key) =>
        Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

    /// <summary>
    /// Single throws if the value is missing or listed twice, so the test fails rather than
    /// checking the wrong entry.
    /// </summary>
    private static XElement ReadValue(string registry, string key, string name) =>
        XDocument.Load(ValuesFile(registry, key)).Root.Elements("value")
            .Single(value => (string)value.Attribute("name") == name);

    private static string Run(string registry, string input)
    {
        // The exe path is quoted so that spaces in the output directory do not split the argument.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDirectory, "ConsoleApplication1.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        // This sets a UTF-8 locale for the child so that its bytes match StandardOutputEncoding
        // and the Chinese messages compare equal.
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing input gives the program end-of-input instead of leaving it blocked on another
        // line.
        process.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return output;
    }

    /// <summary>
    /// Port 0 lets the OS choose a port. Stopping the listener frees that port again, although
    /// another process could take it before the program checks it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ShowsCurrentPortOrTheMissingKeyMessage()
    {
        // The seed copy holds port 3389, and input 0 exits without changing anything.
        Assert.Contains("当前端口：3389", Run(CopySeed(), "0\n"));

        string registry = CopySeed();
        Directory.Delete(Path.GetDirectoryName(ValuesFile(registry, TcpKey)), true);
        string output = Run(registry, "0\n");
        Assert.Contains("读取注册表原端口信息出错。", output);
        Assert.DoesNotContain("请输入新端口", output);
    }

    [Fact]
    public void RefusesInvalidAndUsedPortsThenZeroLeavesTheKeys()
    {
        // The listener stays open through Run, so its port counts as in use, and it is stopped in
        // finally.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int used = ((IPEndPoint)listener.LocalEndpoint).Port;
        string registry = CopySeed();
        try
        {
            // 70000 is above 65535, and 99999999999 is beyond the int range.
            string output = Run(registry, "70000\n99999999999\n" + used + "\n0\n");
            Assert.Contains("70000 为无效的端口号，请更换其它端口。", output);
            Assert.Contains("99999999999 为无效的端口号，请更换其它端口。", output);
            Assert.Contains(used + " 端口已被占用，请更换其它端口。", output);
        }
        finally
        {
            listener.Stop();
        }
        // After all the refusals and the final 0, both keys still hold the seed value.
        Assert.Equal("3389", ReadValue(registry, TcpKey, "PortNumber").Value);
        Assert.Equal("3389", ReadValue(registry, RdpTcpKey, "PortNumber").Value);
    }

    [Fact]
    public void WritesAFreePortToBothKeys()
    {
        string registry = CopySeed();
        int port = FreePort();
        Run(registry, port + "\n");
        foreach (string key in new[] { TcpKey, RdpTcpKey })
        {
            XElement value = ReadValue(registry, key, "PortNumber");
            Assert.Equal("int", (string)value.Attribute("type"));
            Assert.Equal(port.ToString(), value.Value);
        }
    }

    [Fact]
    public void RestartsBothServices()
    {
        string registry = CopySeed();
        // Setting Status 1 (Stopped) means TermService should only be started, while SessionEnv is
        // stopped and then started.
        File.WriteAllText(ValuesFile(registry, TermServiceKey), "<values>\n<value name=\"Status\"\ntype=\"int\">1</value>\n</values>\n");
        string output = Run(registry, FreePort() + "\n");
        Assert.Contains("正在停止Remote Desktop Configuration服务\n服务已停止。\n正在启动Remote Desktop Configuration服务\n服务已启动并运行。", output);
        Assert.DoesNotContain("正在停止Remote Desktop Services服务", output);
        Assert.Contains("正在启动Remote Desktop Services服务\n服务已启动并运行。。", output);
        Assert.Equal("4", ReadValue(registry, SessionEnvKey, "Status").Value);
        Assert.Equal("4", ReadValue(registry, TermServiceKey, "Status").Value);
    }

    [Fact]
    public void AMissingServiceIsReportedAndTheProgramStillEnds()
    {
        string registry = CopySeed();
        // With the TermService key gone, the error should be printed after SessionEnv restarts,
        // and the closing lines must still appear.
        Directory.Delete(Path.GetDirectoryName(ValuesFile(registry, TermServiceKey)), true);
        string output = Run(registry, FreePort() + "\n");
        Assert.Contains("服务已启动并运行。\n操作服务时发生错误: ", output);
        Assert.Contains("建议手动重启电脑\n完成，按任意键退出。", output);
    }
}
