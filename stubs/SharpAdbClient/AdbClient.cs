// Stand-in for SharpAdbClient 2.x, which is not served: the members the Controller calls. It
// does the work by running the adb program (the setting ADB_PATH, an environment variable, else
// "adb" on the PATH) against the adb server at the client's end point, and reads its answers.
// When adb cannot run or answers with an error it throws AdbException, as the library does when
// the server cannot be reached; every run ends within 10 seconds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using SharpAdbClient.Exceptions;

namespace SharpAdbClient
{
    public enum DeviceState { Offline, Online, Unauthorized, Unknown }

    public class DeviceData
    {
        public string Serial { get; set; }
        public DeviceState State { get; set; }
    }

    public class ForwardData
    {
        public string SerialNumber { get; set; }
        public string Local { get; set; }
        public string Remote { get; set; }
    }

    public interface IAdbClient
    {
        List<DeviceData> GetDevices();
        IEnumerable<ForwardData> ListForward(DeviceData device);
        int CreateForward(DeviceData device, string local, string remote, bool allowRebind);
    }

    public static class Factories
    {
        public static Func<EndPoint, IAdbClient> AdbClientFactory { get; set; } = endPoint => new AdbClient(endPoint);
    }

    public class AdbClient : IAdbClient
    {
        private readonly string host;
        private readonly int port;

        public AdbClient(EndPoint endPoint)
        {
            host = endPoint is DnsEndPoint dns ? dns.Host : ((IPEndPoint)endPoint).Address.ToString();
            port = endPoint is DnsEndPoint d ? d.Port : ((IPEndPoint)endPoint).Port;
        }

        private string Run(params string[] arguments)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("ADB_PATH") ?? "adb") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "-H", host, "-P", port.ToString() }.Concat(arguments))
                start.ArgumentList.Add(argument);
            try
            {
                using (var process = Process.Start(start))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill(true);
                        throw new AdbException("adb did not answer");
                    }
                    if (process.ExitCode != 0)
                        throw new AdbException(error.Result.Trim());
                    return output.Result;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new AdbException(ex.Message);
            }
        }

        private static IEnumerable<string[]> Lines(string output, char separator) => output.Split('\n').Select(l => l.Trim().Split(separator)).Where(p => p.Length >= 2);

        public List<DeviceData> GetDevices()
        {
            return Lines(Run("devices"), '\t').Select(p => new DeviceData
            {
                Serial = p[0],
                State = p[1] == "device" ? DeviceState.Online : p[1] == "offline" ? DeviceState.Offline : p[1] == "unauthorized" ? DeviceState.Unauthorized : DeviceState.Unknown
            }).ToList();
        }

        public IEnumerable<ForwardData> ListForward(DeviceData device)
        {
            return Lines(Run("-s", device.Serial, "forward", "--list"), ' ').Where(p => p.Length == 3)
                .Select(p => new ForwardData { SerialNumber = p[0], Local = p[1], Remote = p[2] }).ToList();
        }

        public int CreateForward(DeviceData device, string local, string remote, bool allowRebind)
        {
            var arguments = new List<string> { "-s", device.Serial, "forward" };
            if (!allowRebind)
                arguments.Add("--no-rebind");
            arguments.Add(local);
            arguments.Add(remote);
            return int.TryParse(Run(arguments.ToArray()).Trim(), out int port) ? port : 0;
        }
    }
}

namespace SharpAdbClient.Exceptions
{
    /// <summary>The adb server could not be reached or refused the request.</summary>
    public class AdbException : Exception
    {
        public AdbException(string message) : base(message)
        {
        }
    }
}
