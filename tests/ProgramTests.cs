using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BTFix.Tests
{
  // Runs the built program as the README's start command does, with the stand-ins from stubs/, on a
  // device list and service folder that each test writes. xunit runs the tests of one class one
  // after another, as the program's one-copy rule needs.
  public class ProgramTests : IDisposable
  {
    const string Adapter = @"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974} USB\VID_8087&PID_0A2A";
    const string OtherDevice = @"{4d36e972-e325-11ce-bfc1-08002be10318} PCI\VEN_8086&DEV_15BB";

    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string dir = Directory.CreateTempSubdirectory("btfix").FullName;

    string Services => Path.Combine(dir, "services");
    string StubLog => Path.Combine(dir, "stub.log");

    // With no devices, no device list is written.
    Process Start(string ibtsiva, params string[] devices)
    {
      if (devices.Length > 0) File.WriteAllLines(Path.Combine(dir, "devices.txt"), devices);
      Directory.CreateDirectory(Services);
      if (ibtsiva != null) File.WriteAllText(Path.Combine(Services, "ibtsiva"), ibtsiva);
      var program = Path.Combine(Root, "src/bin/Debug/net48/BTFix");
      var info = new ProcessStartInfo("xvfb-run", $"-a {program} {program}.exe") { RedirectStandardError = true };
      info.Environment["SETUPAPI_DEVICES"] = Path.Combine(dir, "devices.txt");
      info.Environment["SERVICES_DIR"] = Services;
      info.Environment["STUB_LOG"] = StubLog;
      info.Environment["LD_LIBRARY_PATH"] = info.Environment["MONO_PATH"] = Path.Combine(Root, "stubs/bin");
      info.Environment["PATH"] = Path.Combine(dir, "bin") + ":" + Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
      return Process.Start(info);
    }

    Process Run(string ibtsiva, params string[] devices)
    {
      var program = Start(ibtsiva, devices);
      Assert.True(program.WaitForExit(30000), "the program did not end");
      return program;
    }

    // The program does not wait for sc.exe, so its line may come after it ends.
    string[] Log(int lines)
    {
      for (int i = 0; i < 50 && ReadLog().Length < lines; i++) Thread.Sleep(100);
      return ReadLog();
    }

    string[] ReadLog() => File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];

    void AssertRepaired(string[] log)
    {
      Assert.Equal(new[] { "ibtsiva.exe -remove", "ibtsiva.exe -install", "sc.exe start ibtsiva" }, log);
    }

    [Fact]
    public void StoppedServiceIsReinstalledAndStarted()
    {
      // An ibtsiva.exe that takes its time: each step must end before the next one begins.
      Directory.CreateDirectory(Path.Combine(dir, "bin"));
      File.WriteAllText(Path.Combine(dir, "bin/ibtsiva.exe"), "#!/bin/sh\ncase $1 in -remove) sleep 4 ;; *) sleep 0.5 ;; esac\n" +
        $"exec {Root}/stubs/ibtsiva.exe \"$@\"\n");
      File.SetUnixFileMode(Path.Combine(dir, "bin/ibtsiva.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      // A Bluetooth device without hardware IDs leaves ERROR_INVALID_DATA as the last error.
      Run("Stopped", "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}", OtherDevice, Adapter);
      AssertRepaired(Log(3));
    }

    [Fact]
    public void RunningServiceIsLeftAlone()
    {
      Run("Running", OtherDevice, Adapter);
      Assert.Empty(ReadLog());
    }

    [Fact]
    public void NothingIsDoneWithoutTheAdapter()
    {
      Run("Stopped",
        @"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974} USB\VID_8087&PID_0026",
        @"{4d36e972-e325-11ce-bfc1-08002be10318} USB\VID_8087&PID_0A2A",
        "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}");
      Assert.Empty(ReadLog());
    }

    [Fact]
    public void ServiceThatAppearsLateIsRepaired()
    {
      var program = Start(null, Adapter);
      Thread.Sleep(1500);
      File.WriteAllText(Path.Combine(Services, "ibtsiva"), "Stopped");
      Assert.True(program.WaitForExit(30000), "the program did not end");
      AssertRepaired(Log(3));
    }

    [Fact]
    public void SecondCopyEndsAtOnce()
    {
      var first = Start(null, Adapter);
      for (int i = 0; i < 100 && Process.GetProcessesByName("BTFix").Length == 0; i++) Thread.Sleep(100);
      Thread.Sleep(1000);
      Assert.True(Start(null, Adapter).WaitForExit(10000), "the second copy did not end");
      Assert.False(first.HasExited, "the first copy did not wait for the service");
      Assert.Empty(ReadLog());
    }

    [Fact]
    public void UnreadableDeviceListIsAnError()
    {
      var program = Run(null);
      Assert.NotEqual(0, program.ExitCode);
      Assert.Contains("SetupDiGetClassDevs", program.StandardError.ReadToEnd());
      Assert.Empty(ReadLog());
    }

    public void Dispose()
    {
      foreach (var copy in Process.GetProcessesByName("BTFix")) copy.Kill();
      Directory.Delete(dir, true);
    }
  }
}
