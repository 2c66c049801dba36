// Stand-in for Mirror's attributes: [SyncVar], [Command], [TargetRpc] (read by the weaver and RemoteCalls),
// [Server] (a marker only).
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerAttribute : Attribute { }
}
