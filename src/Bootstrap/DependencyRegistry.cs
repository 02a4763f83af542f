/*
 * Builds the shared services once per instance: a trace delegate that forwards to ModLog.Verbose,
 * a GameClock, and a CommandDispatcher that is given that same trace.
 */
using System;
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Integrations.Valheim;

namespace FocusFollowedPlayer.Bootstrap
{
    /// <summary>
    /// The composition root: builds the trace writer, the clock and the
    /// command dispatcher.
    /// </summary>
    internal sealed class DependencyRegistry
    {
        internal Action<String> Trace { get; private set; }
        internal IClock Clock { get; private set; }
        internal CommandDispatcher Commands { get; private set; }

        /// <summary>
        /// Trace is assigned before the dispatcher is created, because the dispatcher receives it.
        /// </summary>
        internal DependencyRegistry()
        {
            // The trace delegate is built exactly once, here
            Trace = delegate (String line) { ModLog.Verbose(line); };
            Clock = new GameClock();
            Commands = new CommandDispatcher(Trace);
        }
    }
}
