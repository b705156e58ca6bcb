/*
 * Receives each log entry with its source type, its level and the values logged.
 */
using Org.Json;
using System;
using DraleRel.Network;
using Windows.Networking.Connectivity;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace DraleRel
{
    interface ILogConsumer {
        void Log(Type t, LogLevel level, params object[] values);
    }
}
