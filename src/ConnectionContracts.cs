/*
 * Defines the contracts shared by transports. An adapter scans for devices and opens a connection
 * with a receive preference. The connection reports incoming lines, transport errors and
 * open-state changes through events, exposes receive counters, and offers line-based sending and
 * closing.
 */
using System;
using System.Collections.Generic;

namespace RALVOVAN.BleBridge
{
    internal enum BleProfileOpenResult
    {
        Unavailable = 0,
        WriteOnly = 1,
        FullDuplex = 2
    }

    internal enum BleReceivePreference
    {
        Prefer = 0,
        Require = 1,
        AllowWriteOnly = 2
    }

    internal interface IBleAdapter
    {
        IList<BleDeviceInfo> Scan(int durationMilliseconds);
        IBleConnection Connect(BleDeviceInfo device, BleReceivePreference receivePreference);
    }

    internal interface IBleConnection : IDisposable
    {
        event Action<string> LineReceived;
        event Action<string> TransportError;
        event Action<bool> ConnectionChanged;
        bool IsOpen { get; }
        string DisplayName { get; }
        string ProfileName { get; }
        bool CanReceiveLines { get; }
        long NotificationByteCount { get; }
        int NotificationFragmentCount { get; }
        int NotificationLineCount { get; }
        int PendingReceiveCharacterCount { get; }
        void SendLine(string line);
        void Close();
    }

    /// <summary>
    /// Lets a caller ask a connection whether a failed write may be retried; the serial connection
    /// answers false.
    /// </summary>
    internal interface IWriteRetryPolicy { bool RetryFailedWrites { get; } }

    internal enum SendKind { Motion, Control, Stop }
}
