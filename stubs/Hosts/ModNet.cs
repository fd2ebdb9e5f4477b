// Stand-in for ModNet, the maker's own networking mod (not to be had): ModNetApi and PlayerInfo over a
// stand-in network session that holds the players and their mod lists. Send hands the payload to the
// handlers registered on its channel, which stand for the other players' copies of the mod.
using System;
using System.Collections.Generic;

namespace ModNet
{
    public sealed class PlayerInfo
    {
        public string Name { get; set; }
        public bool IsMe { get; set; }
        /// <summary>The player's mods: GUID to version.</summary>
        public Dictionary<string, string> Mods { get; } = new Dictionary<string, string>();

        /// <summary>Whether the player has the mod, at that version when one is given.</summary>
        public bool Has(string guid, string version) =>
            Mods.TryGetValue(guid, out var v) && (version == null || v == version);
    }

    public sealed class ModMessage
    {
        public string Channel { get; set; }
        public string Payload { get; set; }
        public PlayerInfo From { get; set; }
    }

    public static class ModNetApi
    {
        static readonly Dictionary<string, List<Action<ModMessage>>> Handlers = new Dictionary<string, List<Action<ModMessage>>>();

        /// <summary>True once the session knows every player's mod list.</summary>
        public static bool Ready { get; set; }
        public static List<PlayerInfo> Players { get; } = new List<PlayerInfo>();
        /// <summary>Every payload sent, oldest first.</summary>
        public static List<ModMessage> Sent { get; } = new List<ModMessage>();

        public static void Register(string channel, Action<ModMessage> handler)
        {
            if (!Handlers.TryGetValue(channel, out var list)) Handlers[channel] = list = new List<Action<ModMessage>>();
            list.Add(handler);
        }

        /// <summary>Sends to one player, or to all when <paramref name="to"/> is null.</summary>
        public static void Send(string channel, string payload, PlayerInfo to)
        {
            var me = Players.Find(p => p.IsMe);
            var message = new ModMessage { Channel = channel, Payload = payload, From = me };
            Sent.Add(message);
            Deliver(message);
        }

        /// <summary>A payload arriving from another player.</summary>
        public static void Receive(string channel, string payload, PlayerInfo from) =>
            Deliver(new ModMessage { Channel = channel, Payload = payload, From = from });

        static void Deliver(ModMessage message)
        {
            if (Handlers.TryGetValue(message.Channel, out var list))
                foreach (var h in list.ToArray()) h(message);
        }
    }
}
