// Stand-in: working replacement for Crucible's operations and peer commands (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible;

public sealed class OperationDescriptor
{
    public string Name { get; }
    public Version Version { get; }
    public OperationDescriptor(string name, Version version) { Name = name; Version = version; }
}

/// <summary>The wire form of an operation's request and reply.</summary>
public interface IOperationCodec<TRequest, TReply>
{
    byte[] EncodeRequest(TRequest value);
    TRequest DecodeRequest(byte[] bytes);
    byte[] EncodeReply(TReply value);
    TReply DecodeReply(byte[] bytes);
}

/// <summary>Completed: the handler replied; Rejected: it refused (see Code); Unknown: the
/// outcome cannot be known and needs recovery.</summary>
public enum OperationState { Completed, Rejected, Unknown }

public sealed class OperationResult<T>
{
    public OperationState State { get; }
    public T Reply { get; }
    public string Code { get; }
    public OperationResult(OperationState state, T reply, string code) { State = state; Reply = reply; Code = code; }
}

/// <summary>A handler's answer: done, refused, lost, or pending with the step to run next frame.</summary>
public sealed class OperationExecution<T>
{
    internal OperationState State { get; }
    internal T Reply { get; }
    internal string Code { get; }
    internal Func<OperationExecution<T>> Next { get; }
    private OperationExecution(OperationState state, T reply, string code, Func<OperationExecution<T>> next)
    { State = state; Reply = reply; Code = code; Next = next; }

    public static OperationExecution<T> Success(T reply) => new(OperationState.Completed, reply, "", null);
    public static OperationExecution<T> Rejected(string code) => new(OperationState.Rejected, default, code, null);
    public static OperationExecution<T> RecoveryRequired() => new(OperationState.Unknown, default, "RecoveryRequired", null);
    public static OperationExecution<T> Pending(Func<OperationExecution<T>> next) => new(OperationState.Unknown, default, "", next);
}

/// <summary>Who asked, in which world and session, under which request id.</summary>
public sealed record RequestIdentity(string ActorId, long WorldId, string SessionId, string RequestId);

/// <summary>What a handler knows about the request it runs.</summary>
public abstract class CallContext
{
    /// <summary>The session as it was when the request was made.</summary>
    public CrucibleSession Session { get; }
    public RequestIdentity Identity { get; }
    public bool IsLocal { get; }
    public string SenderId { get; }
    /// <summary>Set once the handler acted; cancelling no longer stops the request.</summary>
    public bool DecisionMade { get; private set; }
    private protected CallContext(CrucibleSession session, RequestIdentity identity, bool isLocal, string senderId)
    { Session = session; Identity = identity; IsLocal = isLocal; SenderId = senderId; }
    public void MarkDecisionMade() => DecisionMade = true;
}

/// <summary>Context of an operation run on the authority.</summary>
public sealed class AuthorityContext : CallContext
{
    public string ActorId { get; }
    internal AuthorityContext(CrucibleSession session, RequestIdentity identity, bool isLocal, string senderId)
        : base(session, identity, isLocal, senderId) => ActorId = identity.ActorId;
}

/// <summary>Context of a command run on the peer it was sent to.</summary>
public sealed class PeerCommandContext : CallContext
{
    /// <summary>The sender's connection was verified by the server (always so for a local command).</summary>
    public bool ServerConnectionVerified { get; }
    internal PeerCommandContext(CrucibleSession session, RequestIdentity identity, bool isLocal, string senderId, bool verified)
        : base(session, identity, isLocal, senderId) => ServerConnectionVerified = verified;
}

internal interface IPendingCall
{
    /// <summary>Runs one step; true once finished.</summary>
    bool Step();
}

internal static class PendingCalls
{
    private static readonly List<IPendingCall> pending = new();

    internal static void Add(IPendingCall call) { if (!call.Step()) pending.Add(call); }

    internal static void Poll()
    {
        foreach (var call in pending.ToArray())
            if (call.Step()) pending.Remove(call);
    }
}

/// <summary>One running request: its handler step is run now and then once a frame while
/// pending; the reply travels through the codec as it would on the wire.</summary>
internal sealed class Call<TReply> : IPendingCall
{
    private readonly TaskCompletionSource<OperationResult<TReply>> done = new();
    private readonly CallContext context;
    private readonly CancellationToken cancellation;
    private readonly Func<TReply, TReply> wire;
    private readonly Func<RequestIdentity, OperationExecution<TReply>> recover;
    private Func<OperationExecution<TReply>> next;

    internal Call(CallContext context, CancellationToken cancellation, Func<TReply, TReply> wire,
        Func<OperationExecution<TReply>> first, Func<RequestIdentity, OperationExecution<TReply>> recover)
    { this.context = context; this.cancellation = cancellation; this.wire = wire; next = first; this.recover = recover; }

    internal Task<OperationResult<TReply>> Task => done.Task;

    public bool Step()
    {
        if (cancellation.IsCancellationRequested && !context.DecisionMade) { done.TrySetCanceled(cancellation); return true; }
        OperationExecution<TReply> execution;
        try { execution = next(); }
        catch
        {
            try { execution = recover?.Invoke(context.Identity) ?? OperationExecution<TReply>.RecoveryRequired(); }
            catch { execution = OperationExecution<TReply>.RecoveryRequired(); }
        }
        if (execution.Next != null) { next = execution.Next; return false; }
        var reply = execution.Reply;
        if (execution.State == OperationState.Completed)
        {
            try { reply = wire(reply); }
            catch { done.TrySetResult(new OperationResult<TReply>(OperationState.Unknown, default, "MalformedReply")); return true; }
        }
        done.TrySetResult(new OperationResult<TReply>(execution.State, reply, execution.Code));
        return true;
    }

    internal static Task<OperationResult<TReply>> Refused(string code)
        => System.Threading.Tasks.Task.FromResult(new OperationResult<TReply>(OperationState.Rejected, default, code));
}

/// <summary>Operations run by the session's authority, by name.</summary>
public sealed class OperationRegistry
{
    internal readonly Dictionary<string, object> Handlers = new(StringComparer.Ordinal);

    internal sealed class Handler<TRequest, TReply>
    {
        internal IOperationCodec<TRequest, TReply> Codec;
        internal Func<AuthorityContext, TRequest, OperationExecution<TReply>> Execute;
        internal Func<RequestIdentity, OperationExecution<TReply>> Recover;
    }

    /// <summary>Registers the handler of an operation and, for requests whose step failed,
    /// its recovery by request identity.</summary>
    public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
        IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> execute,
        Func<RequestIdentity, OperationExecution<TReply>> recover)
    {
        Registry.Check(registration, descriptor, Handlers);
        var handler = new Handler<TRequest, TReply> { Codec = codec, Execute = execute, Recover = recover };
        Handlers.Add(descriptor.Name, handler);
        return new Unregister(() => { if (Handlers.TryGetValue(descriptor.Name, out var h) && h == handler) Handlers.Remove(descriptor.Name); });
    }
}

/// <summary>Commands run on one named peer.</summary>
public sealed class PeerCommandRegistry
{
    internal readonly Dictionary<string, object> Handlers = new(StringComparer.Ordinal);

    internal sealed class Handler<TCommand, TReply>
    {
        internal IOperationCodec<TCommand, TReply> Codec;
        internal Func<PeerCommandContext, TCommand, OperationExecution<TReply>> Execute;
    }

    public IDisposable Register<TCommand, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
        IOperationCodec<TCommand, TReply> codec, Func<PeerCommandContext, TCommand, OperationExecution<TReply>> execute)
    {
        Registry.Check(registration, descriptor, Handlers);
        var handler = new Handler<TCommand, TReply> { Codec = codec, Execute = execute };
        Handlers.Add(descriptor.Name, handler);
        return new Unregister(() => { if (Handlers.TryGetValue(descriptor.Name, out var h) && h == handler) Handlers.Remove(descriptor.Name); });
    }
}

internal static class Registry
{
    internal static void Check(ProductRegistration registration, OperationDescriptor descriptor, Dictionary<string, object> handlers)
    {
        if (registration == null || registration.Disposed) throw new InvalidOperationException("A live product registration is required.");
        if (descriptor == null || string.IsNullOrEmpty(descriptor.Name)) throw new ArgumentException("Operation name required.");
        if (handlers.ContainsKey(descriptor.Name)) throw new InvalidOperationException("Operation already registered: " + descriptor.Name);
    }

    internal static RequestIdentity Identity(CrucibleSession session, string requestId)
        => new(session.ActorId, session.WorldId, session.SessionId, requestId);
}

/// <summary>Sends operation requests to the session's authority. This stand-in has no
/// network: the authority's handler runs in this process.</summary>
public sealed class OperationClient
{
    internal OperationClient() { }

    public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operation, TRequest request, CancellationToken cancellation)
    {
        var session = Plugin.Session;
        if (!Plugin.IsReady || !session.AuthorityReady) return Call<TReply>.Refused("SessionUnavailable");
        if (!Plugin.Services.Operations.Handlers.TryGetValue(operation, out var found) || found is not OperationRegistry.Handler<TRequest, TReply> handler)
            return Call<TReply>.Refused("OperationUnavailable");
        TRequest received;
        try { received = handler.Codec.DecodeRequest(handler.Codec.EncodeRequest(request)); }
        catch { return Call<TReply>.Refused("MalformedRequest"); }
        var context = new AuthorityContext(session.Snapshot(), Registry.Identity(session, Guid.NewGuid().ToString("N")), true, session.PeerId);
        var call = new Call<TReply>(context, cancellation, r => handler.Codec.DecodeReply(handler.Codec.EncodeReply(r)),
            () => handler.Execute(context, received), handler.Recover);
        PendingCalls.Add(call);
        return call.Task;
    }
}

/// <summary>Sends commands to a peer by its id. Only this machine's own peer is
/// reachable in this stand-in; any other peer refuses with "PeerUnreachable".</summary>
public sealed class PeerCommandClient
{
    internal PeerCommandClient() { }

    public Task<OperationResult<TReply>> SendAsync<TCommand, TReply>(string peer, string command, string requestId, TCommand value,
        CancellationToken cancellation)
    {
        var session = Plugin.Session;
        if (!Plugin.IsReady || !session.AuthorityReady) return Call<TReply>.Refused("SessionUnavailable");
        if (peer != session.PeerId) return Call<TReply>.Refused("PeerUnreachable");
        if (!Plugin.Services.PeerCommands.Handlers.TryGetValue(command, out var found) || found is not PeerCommandRegistry.Handler<TCommand, TReply> handler)
            return Call<TReply>.Refused("CommandUnavailable");
        TCommand received;
        try { received = handler.Codec.DecodeRequest(handler.Codec.EncodeRequest(value)); }
        catch { return Call<TReply>.Refused("MalformedRequest"); }
        var context = new PeerCommandContext(session.Snapshot(), Registry.Identity(session, requestId), true, session.PeerId, true);
        var call = new Call<TReply>(context, cancellation, r => handler.Codec.DecodeReply(handler.Codec.EncodeReply(r)),
            () => handler.Execute(context, received), null);
        PendingCalls.Add(call);
        return call.Task;
    }
}
