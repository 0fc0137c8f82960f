/*
 * Holds settings for simulated packet loss, delay, jitter and a bottleneck rate, parses them from
 * comma-separated key=value text and formats them back for display. TryParse starts from the
 * property defaults and replaces one property per recognized key with a with-expression. Keys left
 * out keep their defaults (seed 1, queue 250 ms), and a repeated key overrides its earlier value.
 * IsActive tells whether any setting would alter traffic.
 */
using System.Globalization;

namespace Galnevia.Transport;

/// <summary>Deterministic network impairment between the sockets: an
/// independently seeded drop draw, a one-way delay plus uniformly distributed
/// jitter per datagram, and a simulated bottleneck rate with a bounded
/// queue.</summary>
public sealed record LinkImpairment
{
    /// <summary>Independent drop probability per datagram, 0 - 100.</summary>
    public double LossPercent { get; init; }
    /// <summary>Fixed one-way delay added to every datagram.</summary>
    public TimeSpan Delay { get; init; }
    /// <summary>Random one-way delay spread added on top of <see cref="Delay"/>,
    /// uniformly distributed in [0, Jitter].</summary>
    public TimeSpan Jitter { get; init; }
    /// <summary>Seeds the drop decisions.</summary>
    public int Seed { get; init; } = 1;

    /// <summary>Simulated bottleneck bandwidth in kbit/s; zero disables it.</summary>
    public double RateKbps { get; init; }

    /// <summary>Capacity of that bottleneck's queue, in transmission time at
    /// <see cref="RateKbps"/>.</summary>
    public TimeSpan QueueLimit { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Seed and QueueLimit alone never make this true; the queue only matters once RateKbps is
    /// above zero.
    /// </summary>
    public bool IsActive => LossPercent > 0
                            || Delay > TimeSpan.Zero
                            || Jitter > TimeSpan.Zero
                            || RateKbps > 0;

    /// <summary>Parses "loss=5, delay=40, jitter=20, rate=4000, queue=250, seed=2"
    /// (units: percent, ms, ms, kbit/s, ms). Keys may be omitted for the
    /// defaults.</summary>
    public static bool TryParse(string text, out LinkImpairment impairment)
    {
        // Set before the empty check so the out value holds the defaults even when false is
        // returned.
        impairment = new LinkImpairment();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Empty entries are dropped, so "loss=5,,delay=40," parses like "loss=5,delay=40".
        foreach (string part in text.Split(',',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A limit of two splits at the first '=' only: "loss" yields one element and is
            // rejected, and "loss=5=6" leaves the value "5=6", which fails the number parse.
            string[] keyValue = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // Invariant culture makes '.' the decimal separator everywhere, and a negative, NaN or
            // infinite value rejects the whole string.
            if (keyValue.Length != 2
                || !double.TryParse(keyValue[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out double number)
                || number < 0 || !double.IsFinite(number))
            {
                return false;
            }

            // Keys match in any case, so "LOSS=5" is accepted.
            switch (keyValue[0].ToLowerInvariant())
            {
                // Above 100 the guard fails and control reaches the default case, so "loss=150"
                // returns false.
                case "loss" when number <= 100:
                    impairment = impairment with {LossPercent = number};
                    break;
                case "delay":
                    impairment = impairment with {Delay = TimeSpan.FromMilliseconds(number)};
                    break;
                case "jitter":
                    impairment = impairment with {Jitter = TimeSpan.FromMilliseconds(number)};
                    break;
                case "seed":
                    // The cast drops any fraction: "seed=2.9" gives 2.
                    impairment = impairment with {Seed = (int)number};
                    break;
                case "rate":
                    impairment = impairment with {RateKbps = number};
                    break;
                case "queue":
                    impairment = impairment with {QueueLimit = TimeSpan.FromMilliseconds(number)};
                    break;
                default:
                    return false;
            }
        }

        // Also reached when text holds only separators, such as ",", with every property at its
        // default.
        return true;
    }

    /// <summary>
    /// Rate and queue are appended only when RateKbps is nonzero, and Seed is never shown: loss 2.5
    /// with delay 40 formats as "loss 2.5 %, delay 40 ms, jitter 0 ms".
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant(
            $"loss {LossPercent:0.##} %, delay {Delay.TotalMilliseconds:0} ms, jitter {Jitter.TotalMilliseconds:0} ms")
        + (RateKbps == 0 ? "" : FormattableString.Invariant(
            $", rate {RateKbps:0} kbit/s, queue {QueueLimit.TotalMilliseconds:0} ms"));
}
