/*
 * Ties an OperationSource to the current async flow, with a process-wide fallback for each
 * database. Begin and Suppress push a frame and return a disposable that restores the previous
 * frame, so scopes nest. ForDatabase returns null when suppressed, otherwise the frame's source,
 * otherwise the source set by ConfigurePrimary.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SELVOBEX.POS.Application.Identity;

/// <summary>
/// ربط مصدر العملية بسياق التنفيذ الحالي. كل عملية تفتح مصدر منشأتها الصحيح.
/// </summary>
public static class OperationSourceScope
{
    /// <summary>
    /// Because this is an AsyncLocal, a frame set inside a child task does not leak back to the
    /// caller.
    /// </summary>
    private static readonly AsyncLocal<Frame?> CurrentFrame = new();

    private static readonly ConcurrentDictionary<string, OperationSource> PrimarySources =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsSuppressed => CurrentFrame.Value?.Suppressed == true;

    /// <summary>
    /// Blank names and ":memory:" share one key, and any other name becomes a full path, so
    /// "data/a.db" and its absolute form match.
    /// </summary>
    private static string Key(string database) =>
        !string.IsNullOrWhiteSpace(database) && !string.Equals(database, ":memory:", StringComparison.Ordinal)
            ? Path.GetFullPath(database)
            : ":memory:";

    /// <summary>مصدر الخلفية للمنشأة عند تحضير bootstrap قبل بداية الطلبات.</summary>
    public static void ConfigurePrimary(string database, OperationSource? source)
    {
        if (source is null)
            PrimarySources.TryRemove(Key(database), out _);
        else
            PrimarySources[Key(database)] = source;
    }

    public static OperationSource? ForDatabase(string database)
    {
        var frame = CurrentFrame.Value;
        if (frame?.Suppressed == true)
            return null;

        if (frame?.Source is { } source)
        {
            // A frame source for another database throws instead of falling back. Keys are
            // compared ignoring case, as in the fallback map.
            if (!string.Equals(Key(source.DatabasePath), Key(database), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("مصدر العملية يخص منشأة أخرى / Operation belongs to another company");

            return source;
        }

        return PrimarySources.IsEmpty
            ? null
            : PrimarySources.GetValueOrDefault(Key(database));
    }

    public static IDisposable Begin(OperationSource source) =>
        Push(new Frame(source, false));

    /// <summary>إيقاف مؤقت لمصدر العملية داخل النطاق الحالي.</summary>
    public static IDisposable Suppress() => Push(new Frame(null, true));

    private static IDisposable Push(Frame frame)
    {
        var previous = CurrentFrame.Value;
        CurrentFrame.Value = frame;
        return new Restore(previous);
    }

    private sealed record Frame(OperationSource? Source, bool Suppressed);

    private sealed class Restore : IDisposable
    {
        private readonly Frame? _previous;
        private bool _disposed;

        public Restore(Frame? previous) => _previous = previous;

        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot undo a frame pushed after this one.
            if (_disposed)
                return;

            _disposed = true;
            CurrentFrame.Value = _previous;
        }
    }
}
