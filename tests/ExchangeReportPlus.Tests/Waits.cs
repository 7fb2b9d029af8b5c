using System.Runtime.CompilerServices;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace ExchangeReportPlus.Tests;

/// <summary>
/// Reads of a page after an event. Click/Change/Input return before an async handler ends, and an event queues behind
/// the renderer's background work, so a read retries on each render until it holds (or the timeout ends).
/// </summary>
internal static class Waits
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    [ModuleInitializer]
    internal static void Init() => BunitContext.DefaultWaitTimeout = Timeout;

    public static void Soon<TC>(this IRenderedComponent<TC> cut, Action check) where TC : IComponent => cut.WaitForAssertion(check, Timeout);

    public static T Soon<TC, T>(this IRenderedComponent<TC> cut, Func<T> read) where TC : IComponent
    {
        T value = default!;
        cut.WaitForAssertion(() => value = read(), Timeout);
        return value;
    }
}
