using System;
using System.IO;
using Front;
using LoyaltyService;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>
    /// A front stand-in run on the plug-in of this bin folder, with a configs folder under a private
    /// temporary root; WithConfig also starts the service stand-in (example seed) on loopback and
    /// writes the plug-in's config for it. Dispose removes what the run wrote, /usr/share/ZenraLor too.
    /// </summary>
    internal sealed class FrontRun : IDisposable
    {
        private static readonly string Share = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenraLor");
        private readonly bool shareExisted = Directory.Exists(Share);
        public readonly string Root = Directory.CreateTempSubdirectory("zl-front").FullName;
        public LoyaltyServiceHost Service;

        public FrontRun() { Directory.CreateDirectory(Configs, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }

        public string Configs => Path.Combine(Root, "configs");

        /// <param name="extra">More config members, each written as <c>,"key":value</c>.</param>
        /// <param name="offline">The seed's "offline" entry (leases granted), instead of null.</param>
        public FrontRun WithConfig(string extra = "", string offline = null)
        {
            string seed = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(seed, "stubs/LoyaltyService/seed.example.json"))) seed = Path.GetDirectoryName(seed);
            Service = LoyaltyServiceHost.Start(File.ReadAllText(Path.Combine(seed, "stubs/LoyaltyService/seed.example.json")).Replace("\"offline\": null", "\"offline\": " + (offline ?? "null")));
            WriteConfig(Service.Url, "pos-token-example-1", extra);
            return this;
        }

        /// <summary>Writes the plug-in's config (mode 600) for a back-end at this url.</summary>
        public void WriteConfig(string url, string token, string extra = "")
        {
            string file = Path.Combine(Configs, Core.Config.FileName);
            File.WriteAllText(file, "{\"api_url\":\"" + url + "\",\"token\":\"" + token + "\",\"outbox_dir\":\"" + Path.Combine(Root, "outbox") + "\"" + extra + "}");
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        /// <summary>
        /// Runs the front on these command lines and gives back what it printed. The cashier starts
        /// after the plug-in's timers have ticked once at start-up, as at a till: a press while that
        /// tick runs (the setup report, the first flush) may be skipped by the plug-in on purpose.
        /// </summary>
        public string Run(params string[] commands)
        {
            var output = new StringWriter();
            FrontHost.Run(AppContext.BaseDirectory, Configs, new StringReader("wait 1\n" + string.Join("\n", commands)), output);
            return output.ToString();
        }

        public void Dispose()
        {
            Service?.Dispose();
            Directory.Delete(Root, true);
            if (!shareExisted && Directory.Exists(Share)) Directory.Delete(Share, true);
        }
    }
}
