// Stand-in for the Wildcat XMPP server: the command line and a console for what the Wildcat back end does on its own.
using System;
using System.Collections.Generic;
using System.Threading;

namespace WildcatServer
{
    internal static class Program
    {
        private const string Usage = "usage: WildcatServer --domain DOMAIN --user NAME:PASSWORD [--user NAME:PASSWORD ...] [--url http://127.0.0.1:5280/http-bind/]";

        private const string Help = "commands:\n"
            + "  delete NODE                  delete a node; its subscribers get a delete event\n"
            + "  publish NODE ISSUER XML      publish a notification entry into an account node\n"
            + "  notify USER ISSUER XML       send a node-less notification to USER@DOMAIN\n"
            + "  help | quit";

        private static int Main(string[] args)
        {
            var url = "http://127.0.0.1:5280/http-bind/";
            string domain = null;
            var users = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : "";
                var colon = value.IndexOf(':');
                if (args[i] == "--url" && value != "")
                {
                    url = value;
                }
                else if (args[i] == "--domain" && value != "")
                {
                    domain = value;
                }
                else if (args[i] == "--user" && colon > 0)
                {
                    users[value.Substring(0, colon)] = value.Substring(colon + 1);
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            if (domain == null || users.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var server = new Server(url, domain, users);
            server.Start();
            Console.WriteLine("serving " + domain + " at " + url + " (pub-sub " + server.PubSubJid + "); type help");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                var command = words.Length > 0 ? words[0] : "";
                if (command == "quit")
                {
                    server.Stop();
                    return 0;
                }
                if (command == "delete" && words.Length == 2)
                {
                    Console.WriteLine(server.DeleteNode(words[1]) ? "deleted" : "no such node");
                }
                else if (command == "publish" && words.Length == 4)
                {
                    Console.WriteLine(server.PublishNotification(words[1], words[2], words[3]) ? "published" : "no such node");
                }
                else if (command == "notify" && words.Length == 4)
                {
                    Console.WriteLine("sent to " + server.SendNotification(words[1], words[2], words[3]) + " session(s)");
                }
                else if (command != "")
                {
                    Console.WriteLine(Help);
                }
            }
            // Standard input closed: keep serving until the process is ended.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
