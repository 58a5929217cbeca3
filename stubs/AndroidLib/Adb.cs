// Stand-in for AndroidLib (namespace RegawMOD.Android, in the modified build the project calls),
// which is not served. It offers the members the Controller calls and does the work by running
// the adb program (the setting ADB_PATH, an environment variable, else "adb" on the PATH) and
// reading its answers. Every call ends within its timeout; without adb or a device it answers as
// "no tablet": an empty list, no device, "" or a non-zero exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RegawMOD.Android
{
    public enum DeviceState { ONLINE, OFFLINE, UNAUTHORIZED, UNKNOWN }

    public class Device
    {
        public string SerialNumber { get; set; }
        public DeviceState State { get; set; }
    }

    /// <summary>The arguments of one adb run and how long it may take.</summary>
    public class AdbCommand
    {
        internal AdbCommand(IEnumerable<string> arguments)
        {
            Arguments = arguments.ToList();
        }

        internal List<string> Arguments { get; }

        internal int Timeout { get; private set; } = 10000;

        public AdbCommand WithTimeout(int milliseconds)
        {
            Timeout = milliseconds;
            return this;
        }
    }

    public static class Adb
    {
        public static int AdbPort => 5037;

        public static AdbCommand FormAdbCommand(string command, params object[] args) => new AdbCommand(new[] { command }.Concat(args.Select(a => a.ToString())));

        public static AdbCommand FormAdbCommand(Device device, string command, params object[] args) => new AdbCommand(new[] { "-s", device.SerialNumber, command }.Concat(args.Select(a => a.ToString())));

        /// <summary>A shell command on the device (through su when rootShell); its words are joined.</summary>
        public static AdbCommand FormAdbShellCommand(Device device, bool rootShell, params object[] args)
        {
            string line = string.Join(" ", args);
            return new AdbCommand(rootShell ? new[] { "-s", device.SerialNumber, "shell", "su", "-c", "\"" + line + "\"" } : new[] { "-s", device.SerialNumber, "shell", line });
        }

        /// <summary>Runs adb; the exit code (-1 when it cannot run or times out) and its output.</summary>
        internal static (int, string) Run(AdbCommand command)
        {
            try
            {
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("ADB_PATH") ?? "adb") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                command.Arguments.ForEach(start.ArgumentList.Add);
                using (var process = Process.Start(start))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(command.Timeout))
                    {
                        process.Kill(true);
                        return (-1, "");
                    }
                    return (process.ExitCode, output.Result);
                }
            }
            catch (Exception)
            {
                return (-1, "");
            }
        }

        public static string ExecuteAdbCommand(AdbCommand command) => Run(command).Item2.Trim();

        public static void ExecuteAdbCommandNoReturn(AdbCommand command) => Run(command);

        public static int ExecuteAdbCommandReturnExitCode(AdbCommand command) => Run(command).Item1;

        public static bool PortForward(Device device, int localPort, int remotePort) => Run(FormAdbCommand(device, "forward", "tcp:" + localPort, "tcp:" + remotePort)).Item1 == 0;
    }

    public class AndroidController
    {
        public static AndroidController Instance { get; } = new AndroidController();

        /// <summary>The devices "adb devices" lists, with their states.</summary>
        public List<Device> GetConnectedDevices(Action<string> log)
        {
            var (exitCode, output) = Adb.Run(Adb.FormAdbCommand("devices"));
            log?.Invoke("adb devices: " + exitCode);
            return output.Split('\n').Skip(1).Select(l => l.Trim().Split('\t')).Where(p => p.Length == 2).Select(p => new Device
            {
                SerialNumber = p[0],
                State = p[1] == "device" ? DeviceState.ONLINE : p[1] == "offline" ? DeviceState.OFFLINE : p[1] == "unauthorized" ? DeviceState.UNAUTHORIZED : DeviceState.UNKNOWN
            }).ToList();
        }

        /// <summary>The first online device, or null.</summary>
        public Device GetConnectedDevice(Action<string> log) => GetConnectedDevices(log).FirstOrDefault(d => d.State == DeviceState.ONLINE);

        public bool HasConnectedDevices(Action<string> log) => GetConnectedDevice(log) != null;
    }
}
