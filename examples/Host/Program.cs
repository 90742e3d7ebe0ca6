// Example host: does the Cayuga host's part. It creates the plug-in, starts it, prints what it
// reports, and reads commands: create <name> <id> <ip> <port> | delete <thirdPartyID> | quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SeeTec.VcaApi;
using Plugin = Lanratra.Cayuga.BriefCamPlugin.Plugin;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when fewer than three arguments are given, otherwise 0 once input ends or quit
        /// is read.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Host.exe <briefCamHost> <username> <password>");
                return 2;
            }

            IApiDevice2 plugin = new Plugin();
            // Holds each channel that already has an AlertOccurred handler, so repeated
            // DeviceChanged events never attach a second handler to a channel the set already
            // holds.
            var subscribedChannels = new HashSet<ApiChannel>();
            plugin.DeviceChanged += (sender, e) =>
            {
                Console.WriteLine("DeviceChanged:");
                // Walks a copy of the plug-in's channel list taken at the moment of the event.
                foreach (var channel in plugin.Channels.ToList())
                {
                    Console.WriteLine("  " + Describe(channel));
                    if (subscribedChannels.Add(channel))
                        channel.AlertOccurred += (s, a) => channel.GetAlerts().ForEach(alert => PrintAlert(channel, alert));
                }
            };

            // The port comes from parsing the host as an http URI: "cam:8080" gives 8080, while
            // "cam" gives http's default of 80.
            plugin.SetExternalServiceParameters(args[0], new Uri("http://" + args[0]).Port);
            plugin.SetCredentials(args[1], args[2]);
            // Init runs only after the service parameters and credentials are set.
            plugin.Init();
            Console.WriteLine($"Plug-in: {plugin.PluginManufacture}; {plugin.PluginName}; {plugin.PluginVersion}");

            string line;
            // The loop ends at end of input (ReadLine returns null) or on a line that is "quit"
            // once trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped, so runs of spaces still count as one separator and a
                // blank line gives zero words, which prints nothing.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 5 && words[0] == "create")
                {
                    var channel = plugin.CreateNewChannel(words[1], long.Parse(words[2]), words[3], int.Parse(words[4]));
                    // A null channel is reported as no channel having that name.
                    Console.WriteLine(channel == null ? $"No channel is named {words[1]}." : $"Created: {Describe(channel)}; CameraEndpoint = {channel.CameraEndpoint}");
                }
                else if (words.Length == 2 && words[0] == "delete")
                {
                    plugin.DeleteChannel(words[1]);
                    Console.WriteLine($"Deleted {words[1]}.");
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: create <name> <id> <ip> <port> | delete <thirdPartyID> | quit");
                }
            }

            plugin.Dispose();
            WaitForBackgroundWork();
            Console.WriteLine("Disposed.");
            return 0;
        }

        private static string Describe(ApiChannel channel)
        {
            return $"Name = {channel.Name}; ThirdpartyID = {channel.ThirdpartyID}; ID = {channel.ID}; Enabled = {channel.Enabled}; Rules = [{string.Join(", ", channel.Rules.Select(r => r.Name))}]";
        }

        private static void PrintAlert(ApiChannel channel, Alert alert)
        {
            // An index outside the channel's rule list prints the rule name as "?".
            var rule = alert.AlertingRuleIndex >= 0 && alert.AlertingRuleIndex < channel.Rules.Count ? channel.Rules[alert.AlertingRuleIndex].Name : "?";
            // TimeOfEvent is read as Unix milliseconds and written in UTC round-trip form, so 0
            // prints as 1970-01-01T00:00:00.0000000Z.
            var time = DateTimeOffset.FromUnixTimeMilliseconds(alert.TimeOfEvent).UtcDateTime.ToString("o");
            var o = alert.TObject;
            // A subtype is shown only for human or vehicle objects; other classifications and a
            // missing object give an empty string.
            var subtype = o == null ? "" : o.Classification == TrackingObjectClassification.Human ? o.SubtypeHuman.ToString()
                : o.Classification == TrackingObjectClassification.Vehicle ? o.SubtypeVehicle.ToString() : "";
            Console.WriteLine($"Alert: channel = {channel.Name}; event = {alert.ThirdpartyEventId}; rule = {alert.AlertingRuleIndex} ({rule}); time = {time}; classification = {o?.Classification}; subtype = {subtype}");
        }

        // Dispose stops BriefCam, logging out, on a task of its own: wait, within a bound, for the pool to be idle.
        private static void WaitForBackgroundWork()
        {
            ThreadPool.GetMaxThreads(out int maxWorkers, out _);
            // At most 200 polls of 50 ms each, so the wait is bounded at about 10 seconds.
            for (int i = 0; i < 200; i++)
            {
                Thread.Sleep(50);
                ThreadPool.GetAvailableThreads(out int availableWorkers, out _);
                // All worker threads being available means no pool work is still running.
                if (availableWorkers == maxWorkers) return;
            }
        }
    }
}
