/*
 * IClock implementation that reads the real UTC time, exposed through a shared static Instance.
 */
using System;

namespace EvraFen.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
