// Stand-in for REPOLib (REPOLib.Modules): networked events kept by name that print each broadcast
// as `net> EVENT to RECEIVERS: [payload]`, and chat commands kept for the host to run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;

namespace REPOLib.Modules
{
    public sealed class RaiseEventOptions
    {
        public RaiseEventOptions(string receivers)
        {
            Receivers = receivers;
        }

        public string Receivers { get; }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions("Others");
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions("MasterClient");
    }

    public sealed class NetworkedEvent
    {
        private static readonly Dictionary<string, NetworkedEvent> ByName = new Dictionary<string, NetworkedEvent>();

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            EventAction = eventAction;
            ByName[name] = this;
        }

        public string Name { get; }
        public Action<EventData> EventAction { get; }

        /// <summary>
        /// Every event registered so far, by name, as the network layer would route them.
        /// </summary>
        public static IReadOnlyDictionary<string, NetworkedEvent> Registered => ByName;

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Console.WriteLine($"net> {Name} to {raiseEventOptions.Receivers}: {Format(eventContent)}");
        }

        private static string Format(object content)
        {
            object[] items = content as object[] ?? new[] { content };
            return "[" + string.Join(", ", items.Select(i => i is string s ? "\"" + s + "\"" : Convert.ToString(i, CultureInfo.InvariantCulture))) + "]";
        }
    }

    public static class Commands
    {
        private static readonly List<DebugCommandHandler.ChatCommand> Registered = new List<DebugCommandHandler.ChatCommand>();

        public static IReadOnlyList<DebugCommandHandler.ChatCommand> All => Registered;

        public static void RegisterCommand(DebugCommandHandler.ChatCommand command) => Registered.Add(command);
    }
}
