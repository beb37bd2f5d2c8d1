using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroNo.Shared.Lis;

/// <summary>
/// In-memory log of device test codes that were received but have no explicit
/// mapping — VelroNo used the code as-is. These need attention before going live.
/// </summary>
public static class UnknownCodeLog
{
    /// <summary>
    /// The log is static and shared by every connection, guarded by _lock, and lost when the
    /// process exits.
    /// </summary>
    private static readonly List<UnknownCode> _codes = new();
    private static readonly object _lock = new();

    public class UnknownCode
    {
        public string Device { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string SampleValue { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public DateTime LastSeen { get; set; } = DateTime.Now;
        public int Count { get; set; } = 1;
    }

    /// <summary>Record an unmapped code — increments count if already known.</summary>
    public static void Record(string device, string code, string value, string unit)
    {
        lock (_lock)
        {
            // An entry is keyed by device plus code, compared case-sensitively.
            var existing = _codes.FirstOrDefault(c =>
                c.Device == device && c.Code == code);

            if (existing != null)
            {
                existing.Count++;
                existing.LastSeen = DateTime.Now;
                // Repeat sightings update the value and time, but Unit keeps its first-seen value.
                existing.SampleValue = value;
            }
            else
            {
                _codes.Add(new UnknownCode
                {
                    Device = device,
                    Code = code,
                    SampleValue = value,
                    Unit = unit,
                });
            }
        }
    }

    /// <summary>All recorded codes, sorted by last seen descending.</summary>
    public static List<UnknownCode> GetAll()
    {
        // The returned list is a new copy, but its entries are the same objects the log holds.
        lock (_lock) return _codes.OrderByDescending(c => c.LastSeen).ToList();
    }

    /// <summary>Remove one code (e.g. after it was mapped).</summary>
    public static void Remove(string device, string code)
    {
        // Removes every entry for that device and code; nothing happens if none matches.
        lock (_lock) _codes.RemoveAll(c => c.Device == device && c.Code == code);
    }

    /// <summary>Clear the whole log.</summary>
    public static void Clear()
    {
        lock (_lock) _codes.Clear();
    }
}
