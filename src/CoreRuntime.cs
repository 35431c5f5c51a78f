/*
 * Describes a disposable running core with exit status and connection monitor, plus recovery
 * actions.
 */
using System;

namespace DordeVia
{
    internal interface ICoreRuntime : IDisposable
    {
        bool HasExited { get; }
        int ExitCode { get; }
        ConnectionMonitor Monitor { get; }
    }

    internal enum RecoveryAction
    {
        None,
        ResetConnections,
        Restart,
    }
}
