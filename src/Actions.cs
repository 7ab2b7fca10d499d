using System;
using DorriVio.Net;
using DorriVio.Packets;
using SimHub.Plugins;

namespace DorriVio
{
    /// <summary>
    /// Button-mappable actions. Each one sends a command packet, repeated a few
    /// times at a fixed spacing so a single lost datagram does not lose the press.
    /// Shown as "<plugin name> / <action>" in SimHub's button mapping UI.
    /// </summary>
    internal static class Actions
    {
        /// <summary>
        /// The action names here are what SimHub's button mapping stores, so renaming one breaks
        /// any binding already made to it.
        /// </summary>
        public static void Register(DorriVioPlugin plugin)
        {
            plugin.AddAction("NextPanel", (mgr, arg) => Send(plugin, Protocol.Command.NextPanel, null));
            plugin.AddAction("PrevPanel", (mgr, arg) => Send(plugin, Protocol.Command.PrevPanel, null));
            plugin.AddAction("GotoPanel1", (mgr, arg) => Send(plugin, Protocol.Command.GotoPanel, 1));
            plugin.AddAction("GotoPanel2", (mgr, arg) => Send(plugin, Protocol.Command.GotoPanel, 2));
            plugin.AddAction("GotoPanel3", (mgr, arg) => Send(plugin, Protocol.Command.GotoPanel, 3));
            plugin.AddAction("GotoIdle",
                (mgr, arg) => Send(plugin, Protocol.Command.GotoIdle, null));
            plugin.AddAction("ScrollBoardDown", (mgr, arg) => Send(plugin, Protocol.Command.ScrollBoard, 1));
            plugin.AddAction("ScrollBoardUp", (mgr, arg) => Send(plugin, Protocol.Command.ScrollBoard, -1));
        }

        private static readonly MsgPackWriter SharedWriter = new MsgPackWriter();
        private static readonly object WriterLock = new object();

        /// <summary>
        /// The command byte picks the action, and the argument is a panel number for 2, a scroll
        /// step of 1 or -1 for 4, and absent otherwise.
        /// </summary>
        private static void Send(DorriVioPlugin plugin, byte command, int? arg)
        {
            try
            {
                var udp = plugin.Sender;
                // With no sender yet, or none any more, the press is dropped without logging.
                if (udp == null) return;

                var packet = new CommandPacket { Command = command, Arg = arg };

                // Serialize then enqueue synchronously, holding the lock across
                // both so SharedWriter.Buffer can't be overwritten by a concurrent
                // action before EnqueueRepeated has copied it into its own
                // per-slot buffer.
                lock (WriterLock)
                {
                    SharedWriter.Reset();
                    packet.Serialize(SharedWriter, Protocol.UptimeMs());
                    // Each press goes out 3 times, 40 ms apart, so the last copy leaves about 80
                    // ms after the first.
                    udp.EnqueueRepeated(Protocol.PacketType.Command, SharedWriter.Buffer, SharedWriter.Length, repeats: 3, spacingMs: 40);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception is swallowed so a failed press
                // never escapes into SimHub's action dispatch.
                SimHub.Logging.Current.Error("DorriVio: Command action failed: " + ex.Message);
            }
        }
    }
}
