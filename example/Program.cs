using System;
using System.IO;

namespace MiraRix.Example
{
    // Calls the library as the client does: what a link is, then, given a downloaded agent file,
    // marks and validates it under the link's mode.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("uso: LINK [FILE]");
                return 2;
            }
            string link = args[0];
            string deviceId;
            AgentMode mode;
            bool download = UrlPolicy.TryAgentDownload(link, out mode);
            Console.WriteLine("trusted page: " + UrlPolicy.IsTrustedPage(link));
            Console.WriteLine("viewer: " + UrlPolicy.IsViewer(link));
            Console.WriteLine("device id: " + (UrlPolicy.TryDeviceAccessPage(link, out deviceId) ? deviceId : "-"));
            Console.WriteLine("agent download: " + (download ? mode.ToString() : "no"));
            Console.WriteLine("safe external: " + UrlPolicy.IsSafeExternal(link));
            Console.WriteLine("display: " + UrlPolicy.DisplayDestination(link));
            if (args.Length == 1)
            {
                return 0;
            }
            try
            {
                AgentPolicy.MarkInternetZone(args[1]);
                // A link that is no download link leaves mode at Temporary.
                ValidatedAgent agent = AgentPolicy.ValidateFile(args[1], mode);
                Console.WriteLine("sha256: " + agent.Sha256);
                Console.WriteLine("agent device id: " + agent.DeviceId);
                Console.WriteLine("unchanged: " + AgentPolicy.IsUnchanged(agent));
                return 0;
            }
            catch (InvalidDataException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
