// Stand-in for the Windows Service Control Manager, which this machine lacks (Mono's
// ServiceController throws NotImplementedException). A service is installed when
// HKLM\SYSTEM\CurrentControlSet\Services\<name> exists, and its state is that key's DWORD Status.
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4,
}

public class ServiceController
{
    private readonly string serviceName;

    public ServiceController(string name)
    {
        serviceName = name;
    }

    public ServiceControllerStatus Status
    {
        get
        {
            using RegistryKey key = OpenKey(writable: false);
            return (ServiceControllerStatus)(int)key.GetValue("Status");
        }
    }

    public void Stop()
    {
        if (Status != ServiceControllerStatus.Running)
        {
            throw new InvalidOperationException("Service " + serviceName + " is not running and cannot be stopped.");
        }
        SetStatus(ServiceControllerStatus.Stopped);
    }

    public void Start()
    {
        if (Status == ServiceControllerStatus.Running)
        {
            throw new InvalidOperationException("Service " + serviceName + " is already running.");
        }
        SetStatus(ServiceControllerStatus.Running);
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (Status != desiredStatus)
        {
            if (waited.Elapsed > timeout)
            {
                throw new TimeoutException("Service " + serviceName + " did not reach " + desiredStatus + " in time.");
            }
            Thread.Sleep(250);
        }
    }

    // Each call opens and closes its own key, so nothing is held between calls.
    public void Dispose()
    {
    }

    private RegistryKey OpenKey(bool writable)
    {
        return Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, writable)
            ?? throw new InvalidOperationException("Service " + serviceName + " was not found on this computer.");
    }

    private void SetStatus(ServiceControllerStatus status)
    {
        using RegistryKey key = OpenKey(writable: true);
        key.SetValue("Status", (int)status, RegistryValueKind.DWord);
    }
}
