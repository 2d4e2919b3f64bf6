// Stand-in for the Windows service manager: the services are the files in the folder named by
// SERVICES_DIR, each file's name the service's name and its text the service's status word.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
  public enum ServiceControllerStatus
  {
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
  }

  public class ServiceController
  {
    public ServiceController(string name)
    {
      ServiceName = name;
    }

    public string ServiceName { get; }

    public ServiceControllerStatus Status
    {
      get
      {
        string text = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR"), ServiceName));
        return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), text.Trim());
      }
    }

    public static ServiceController[] GetServices()
    {
      return Directory.GetFiles(Environment.GetEnvironmentVariable("SERVICES_DIR"))
        .Select(path => new ServiceController(Path.GetFileName(path))).ToArray();
    }
  }
}
