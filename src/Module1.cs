/*
 * Changes the TCP port Remote Desktop listens on. It shows the current value from the registry,
 * then prompts until the user enters a port that is in range and has no active TCP listener. It
 * writes that port to two registry keys and then restarts the SessionEnv and TermService services.
 * Registry or validation failures print a message, wait for input and end the application, while
 * service failures only print advice to restart the computer.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace ConsoleApplication1;

[StandardModule]
internal sealed class Module1
{
    // 检测端口是否被占用的函数
    public static object TestPort(int port)
    {
        bool result = false;
        // Only listening TCP endpoints are checked, so a port used only by UDP or by outgoing
        // connections counts as free; Main compares the boxed bool result to true.
        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        IPEndPoint[] activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();
        foreach (IPEndPoint endPoint in activeTcpListeners)
        {
            if (endPoint.Port == port)
            {
                result = true;
                break;
            }
        }
        return result;
    }

    [STAThread]
    public static void Main()
    {
        Console.WriteLine("远程桌面端口修改程序  作者:ixbeno  2025.03.15\r\n");
        try
        {
            // The key is opened writable just to show PortNumber; if it cannot be opened or read,
            // the catch reports it, waits for input and ends the application through
            // ProjectData.EndApp.
            RegistryKey registryKey = My.MyProject.Computer.Registry.LocalMachine;
            registryKey = registryKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\rdpwd\\Tds\\tcp", writable: true);
            Console.WriteLine(Operators.ConcatenateObject("当前端口：", registryKey.GetValue("PortNumber")));
            registryKey.Close();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            Console.WriteLine("读取注册表原端口信息出错。");
            Console.Read();
            ProjectData.EndApp();
            ProjectData.ClearProjectError();
        }
        int num;
        while (true)
        {
            Console.Write("请输入新端口（0 退出）：");
            // Conversion.Val reads the leading number and ignores trailing text, so "3389abc"
            // gives 3389 and non-numeric input gives 0, which exits. A number beyond int range
            // throws OverflowException and is refused like any other invalid port.
            string input = Console.ReadLine();
            try
            {
                // Val returns a double, which is rounded half to even before the checked cast:
                // input 80.5 gives 80 and 81.5 gives 82.
                num = checked((int)Math.Round(Conversion.Val(input)));
            }
            catch (OverflowException)
            {
                Console.WriteLine(input + " 为无效的端口号，请更换其它端口。");
                continue;
            }
            // Zero, which includes any non-numeric input, ends Main before the registry or any
            // service is touched.
            if (num == 0)
            {
                return;
            }
            try
            {
                // Accepts only 1 to IPEndPoint.MaxPort (65535), so negative values fail here; only
                // an in-range port is then checked against current TCP listeners.
                if (!(int.TryParse(Conversions.ToString(num), out var result) && result >= 1 && result <= IPEndPoint.MaxPort))
                {
                    Console.WriteLine(Conversions.ToString(num) + " 为无效的端口号，请更换其它端口。");
                }
                else if (Operators.ConditionalCompareObjectEqual(TestPort(num), true, TextCompare: false))
                {
                    Console.WriteLine(Conversions.ToString(num) + " 端口已被占用，请更换其它端口。");
                }
                else
                {
                    // Breaking here carries the validated num on to the registry writes below.
                    break;
                }
                continue;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Console.WriteLine("判断端口合法性及检查端口是否被占用时出错。");
                Console.Read();
                ProjectData.EndApp();
                ProjectData.ClearProjectError();
                break;
            }
        }
        try
        {
            RegistryKey registryKey = My.MyProject.Computer.Registry.LocalMachine;
            registryKey = registryKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\rdpwd\\Tds\\tcp", writable: true);
            // The same port is stored as a DWORD under both the Tds tcp key and the RDP-Tcp
            // WinStation key; if the second write fails, the first stays changed.
            registryKey.SetValue("PortNumber", num, RegistryValueKind.DWord);
            registryKey.Close();
            registryKey = My.MyProject.Computer.Registry.LocalMachine;
            registryKey = registryKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp", writable: true);
            registryKey.SetValue("PortNumber", num, RegistryValueKind.DWord);
            registryKey.Close();
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            Console.WriteLine("修改注册表时出错。");
            Console.Read();
            ProjectData.EndApp();
            ProjectData.ClearProjectError();
        }
        string serviceName = "SessionEnv";
        var service = new System.ServiceProcess.ServiceController(serviceName);

        try
        {
            // Stop is called only for a running service; WaitForStatus throws after 30 seconds
            // without reaching the status, and the catch reports that with restart advice.
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                Console.WriteLine("正在停止Remote Desktop Configuration服务");
                service.Stop();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Console.WriteLine("服务已停止。");
            }
            else
            {
                Console.WriteLine("服务未运行，无需停止。");
            }

            Console.WriteLine("正在启动Remote Desktop Configuration服务");
            // Start runs whether or not the service was running before, so a stopped service is
            // started as well.
            service.Start();
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            Console.WriteLine("服务已启动并运行。");
        }
        catch (Exception ex)
        {
            Console.WriteLine("操作服务时发生错误: " + ex.Message);
            Console.WriteLine("建议手动重启电脑");
        }
        finally
        {
            service.Dispose();
        }



        // The same stop-then-start sequence is repeated for TermService with a new controller,
        // because the previous one was disposed.
        serviceName = "TermService";
        service = new System.ServiceProcess.ServiceController(serviceName);

        try
        {
            // 停止服务之前检查状态（避免停止未运行的服务导致异常）
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                Console.WriteLine("正在停止Remote Desktop Services服务");
                service.Stop();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Console.WriteLine("服务已停止。");
            }

            // 启动服务
            Console.WriteLine("正在启动Remote Desktop Services服务");
            service.Start();
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            Console.WriteLine("服务已启动并运行。。");
        }
        catch (Exception ex)
        {
            Console.WriteLine("操作服务时发生错误: " + ex.Message);
            Console.WriteLine("建议手动重启电脑");
        }
        finally
        {
            service.Dispose(); // 确保释放资源
        }


        // Reached even when a service step failed, since those errors are only printed.
        Console.WriteLine("完成，按任意键退出。");
        Console.ReadKey();
    }
}
