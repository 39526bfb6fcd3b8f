using System;
using System.Globalization;

namespace HighspeedMonitor;

/// <summary>
/// Formats a download/upload rate in EXACTLY the configured unit.
/// In Auto mode the "ideal" unit (Kbit/s, Mbit/s or Gbit/s) is chosen per value
/// and then held, so the value positions do not jitter.
/// </summary>
public sealed class RateFormatter
{
    // Hysteresis against oscillation: a step UP to a larger unit is immediate
    // (never understate speed); a step DOWN only once MinHold has passed since the
    // last switch and the value is below (threshold × 0.85) — no flickering between units.
    private const double DownFactor = 0.85;
    private static readonly TimeSpan MinHold = TimeSpan.FromSeconds(3);

    private RateUnit _held = RateUnit.Mbitps;   // currently held unit (Auto mode)
    /// <summary>
    /// MinValue makes the hold already elapsed on the first call, so an initial low rate can step
    /// down at once.
    /// </summary>
    private DateTime _heldSinceUtc = DateTime.MinValue;

    /// <param name="minNumberChars">Minimum character width of the numeric part.
    /// Padding the number to a fixed width keeps the text width stable, so when the
    /// value changes the unit does not move.</param>
    public string Format(double bps, RateUnit configured, int minNumberChars = 0)
    {
        // Fixed units never read or change the held unit.
        if (configured != RateUnit.Auto)
            return FormatFixed(bps, configured, minNumberChars);

        // Auto mode with stickiness: hold the last unit for at least MinHold.
        var ideal = IdealUnit(bps);
        var now = DateTime.UtcNow;
        if (ideal != _held)
        {
            bool elapsed = (now - _heldSinceUtc) >= MinHold;
            if (Rank(ideal) > Rank(_held))
            {
                // Upward step: immediately, so the unit never understates the speed
                _held = ideal;
                _heldSinceUtc = now;
            }
            else if (elapsed && bps < UnitThresholdBps(_held) * DownFactor)
            {
                // Downward step: only when below (threshold × 0.85) and after MinHold
                _held = ideal;
                _heldSinceUtc = now;
            }
        }
        return FormatFixed(bps, _held, minNumberChars);
    }

    /// <summary>Returns the worst-case string of the CONFIGURED unit (for MeasureText).</summary>
    public static string WorstCase(RateUnit unit) => unit switch
    {
        RateUnit.Kbitps => "999.99 KBit/s",
        RateUnit.Mbitps => "9999.99 MBit/s",
        RateUnit.Gbitps => "999.99 GBit/s",
        RateUnit.KBps => "999.99 KB/s",
        RateUnit.MBps => "9999.99 MB/s",
        RateUnit.GBps => "999.99 GB/s",
        _ => "9999.99 MBit/s",
    };

    /// <summary>
    /// Auto mode only ever holds the three bit units, and any other unit ranks with Mbit/s.
    /// </summary>
    private static int Rank(RateUnit u) => u switch
    {
        RateUnit.Kbitps => 0,
        RateUnit.Mbitps => 1,
        RateUnit.Gbitps => 2,
        _ => 1
    };

    /// <summary>Step-down threshold relative to the HELD unit:
    /// Mbps → below DownFactor·1 Mbps, Gbps → below DownFactor·1 Gbps.</summary>
    private static double UnitThresholdBps(RateUnit u) => u switch
    {
        RateUnit.Mbitps => 1000.0 * 1000.0,      // 1 Mbps in bit/s
        RateUnit.Gbitps => 1000.0 * 1000.0 * 1000.0, // 1 Gbps in bit/s
        _ => 0
    };

    /// <summary>
    /// Zero, negative and NaN rates all fall through to Kbit/s.
    /// </summary>
    private static RateUnit IdealUnit(double bps)
    {
        if (bps >= 1000.0 * 1000.0 * 1000.0) return RateUnit.Gbitps; // 1 Gbps
        if (bps >= 1000.0 * 1000.0) return RateUnit.Mbitps;          // 1 Mbps
        return RateUnit.Kbitps;
    }

    public static string FormatFixed(double bps, RateUnit unit, int minNumberChars = 0)
    {
        double value;
        string u;
        switch (unit)
        {
            case RateUnit.Kbitps: value = bps / 1000.0; u = "KBit/s"; break;
            case RateUnit.Mbitps: value = bps / 1000000.0; u = "MBit/s"; break;
            case RateUnit.Gbitps: value = bps / 1000000000.0; u = "GBit/s"; break;
            case RateUnit.KBps: value = bps / 8.0 / 1000.0; u = "KB/s"; break;
            case RateUnit.MBps: value = bps / 8.0 / 1000000.0; u = "MB/s"; break;
            case RateUnit.GBps: value = bps / 8.0 / 1000000000.0; u = "GB/s"; break;
            // Auto and any unlisted unit are rendered as Mbit/s.
            default: return FormatFixed(bps, RateUnit.Mbitps, minNumberChars);
        }

        // Invariant culture keeps the period as decimal separator whatever the system locale, so
        // 12,345,678 bit/s in Mbit/s gives "12.35".
        var num = value.ToString("0.00", CultureInfo.InvariantCulture);
        // PadLeft only widens and never truncates a longer number.
        if (minNumberChars > 0) num = num.PadLeft(minNumberChars);
        return num + " " + u;
    }
}
