/*
 * Ranks connection endpoints and platform-probe results for a Windows Forms client, then starts
 * the main form. Candidates are filtered by capability, health, cooldown, location and protocol,
 * ordered by a fixed chain of tiebreakers, and Connect tries them in that order, tearing down each
 * failure. Probe results record which target platforms an endpoint reached, and coverage ranking
 * prefers more platforms, then non-German locations, then lower average latency. Cooldowns double
 * per failure up to a cap, and AlreriaLayout converts 96-dpi logical pixels into device pixels.
 */
namespace Alreria.Client;
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Set before the form is constructed, so network code started from it already sees TLS
        // 1.2/1.3 as the allowed protocols.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        ApplicationConfiguration.Initialize();
        // The first command-line argument, or null when there is none, is the only input handed to
        // the form.
        System.Windows.Forms.Application.Run(new MainForm(args.FirstOrDefault()));
    }
}
/// <summary>
/// A lower Priority sorts earlier in Rank, and a null LatencyMs sorts after every measured latency.
/// </summary>
internal sealed record AlreriaCandidate(string EndpointId, string Location, string Protocol, string Capability, int Priority = 100, EndpointHealth Health = EndpointHealth.Unknown, int? LatencyMs = null, bool LastKnownGood = false, int Failures = 0, DateTimeOffset? CooldownUntil = null);
internal sealed record AlreriaPlatformProbeResult(string EndpointId, IReadOnlyDictionary<string, int> ReachableLatencyMs)
{
    internal int AvailableCount => ReachableLatencyMs.Count;
    /// <summary>
    /// Positive infinity would push a zero-reach result last, though RankPlatformCoverage already
    /// drops such results.
    /// </summary>
    internal double AverageLatencyMs => AvailableCount == 0 ? double.PositiveInfinity : ReachableLatencyMs.Values.Average();
}
internal static class AlreriaAutomatic
{
    internal const int InitialCooldownSeconds = 60, MaximumCooldownSeconds = 900;
    internal const string AutomaticLocation = "Автоматически";
    /// <summary>
    /// Only the protocol names AWG3 and Hysteria2 get the UDP weak-signal probe; every other name
    /// falls back to TCP reachability.
    /// </summary>
    internal static ProbeKind ProbeKindFor(string protocol) => protocol is "AWG3" or "Hysteria2" ? ProbeKind.UdpWeakSignal : ProbeKind.TcpReachability;
    internal static TimeSpan CooldownForFailures(int failures)
    {
        int seconds = InitialCooldownSeconds;
        // Doubles from 60 seconds once per failure beyond the first: 0 or 1 failures give 60, 2
        // give 120, 4 give 480, and 5 give min(900, 960) = 900. The clamp to 32 bounds the loop,
        // and it stops early once the cap is reached.
        for (int i = 1; i < Math.Clamp(failures, 1, 32) && seconds < MaximumCooldownSeconds; i++) seconds = Math.Min(MaximumCooldownSeconds, seconds * 2);
        return TimeSpan.FromSeconds(seconds);
    }
    /// <summary>
    /// A cooldown equal to now counts as expired, and a null location or protocol disables that
    /// filter. Ordering puts the connected active endpoint first, then last-known-good, health
    /// rank, fewer failures, lower latency, lower Priority and finally EndpointId.
    /// </summary>
    internal static IReadOnlyList<AlreriaCandidate> Rank(IEnumerable<AlreriaCandidate> source, ISet<string> capabilities, DateTimeOffset now, string? location = null, string? manualProtocol = null, string? activeEndpoint = null)
        => source.Where(c => capabilities.Contains(c.Capability) && c.Health != EndpointHealth.Unavailable && (c.CooldownUntil is not { } until || until <= now))
        .Where(c => location is null || c.Location == location).Where(c => manualProtocol is null || c.Protocol == manualProtocol)
        .OrderBy(c => c.EndpointId == activeEndpoint && c.Health == EndpointHealth.Connected ? 0 : 1)
        .ThenBy(c => c.LastKnownGood ? 0 : 1).ThenBy(c => HealthOrder(c.Health)).ThenBy(c => c.Failures).ThenBy(c => c.LatencyMs ?? int.MaxValue).ThenBy(c => c.Priority).ThenBy(c => c.EndpointId).ToList();
    private static int HealthOrder(EndpointHealth health) => health switch
    {
        EndpointHealth.Connected => 0,
        EndpointHealth.Available => 1,
        EndpointHealth.Unknown or EndpointHealth.Probing => 2,
        EndpointHealth.Degraded => 3,
        _ => 4
    };
    /// <summary>
    /// Returns the spelling stored in available, matched case-insensitively, so "paris" yields
    /// "Paris". It falls back to AutomaticLocation when the choice was not explicit, is blank, or
    /// has no match.
    /// </summary>
    internal static string ResolveLocationPreference(string? requested, IEnumerable<string> available, bool explicitlyChosen)
        => explicitlyChosen && !string.IsNullOrWhiteSpace(requested) ? available.FirstOrDefault(location => string.Equals(location, requested, StringComparison.OrdinalIgnoreCase)) ?? AutomaticLocation : AutomaticLocation;
    internal static IReadOnlyList<AlreriaPlatformProbeResult> BestPlatformCoverage(IEnumerable<AlreriaPlatformProbeResult> source, IReadOnlyDictionary<string, string>? locations = null)
    {
        var ranked = RankPlatformCoverage(source, locations);
        if (ranked.Count == 0) return ranked;
        // The list is sorted by descending AvailableCount, so its first entry holds the maximum.
        int maximum = ranked[0].AvailableCount;
        var strongest = ranked.Where(result => result.AvailableCount == maximum).ToList();
        // A missing map or location entry becomes an empty string, which counts as outside
        // Germany. If every top-scoring endpoint is German, they are all returned rather than
        // none.
        var outsideGermany = strongest.Where(result => !IsGermanyLocation(locations?.TryGetValue(result.EndpointId, out var location) == true ? location! : "")).ToList();
        return outsideGermany.Count > 0 ? outsideGermany : strongest;
    }
    internal static IReadOnlyList<AlreriaPlatformProbeResult> RankPlatformCoverage(IEnumerable<AlreriaPlatformProbeResult> source, IReadOnlyDictionary<string, string>? locations = null)
        => source.Where(result => !string.IsNullOrWhiteSpace(result.EndpointId) && result.AvailableCount > 0)
            .OrderByDescending(result => result.AvailableCount)
            .ThenBy(result => IsGermanyLocation(locations?.TryGetValue(result.EndpointId, out var location) == true ? location! : "") ? 1 : 0)
            .ThenBy(result => result.AverageLatencyMs).ThenBy(result => result.EndpointId, StringComparer.Ordinal).ToList();
    internal static bool IsGermanyLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return false;
        // Underscores and hyphens become spaces, so "de-fra" later splits into the tokens "de" and
        // "fra".
        var normalized = location.Trim().Replace('_', ' ').Replace('-', ' ').ToLowerInvariant();
        if (normalized.Contains("germany", StringComparison.Ordinal) || normalized.Contains("deutschland", StringComparison.Ordinal) || normalized.Contains("герман", StringComparison.Ordinal)) return true;
        // Matching whole tokens keeps "denmark" from counting, while a standalone "de" or "deu"
        // does.
        return normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(part => part is "de" or "deu");
    }
    /// <summary>
    /// Tries candidates in the given order and returns the first whose attempt succeeds. Each
    /// failure is torn down before the next attempt, and null is returned when the sequence is
    /// empty or all attempts fail.
    /// </summary>
    internal static AlreriaCandidate? Connect(IEnumerable<AlreriaCandidate> candidates, Func<AlreriaCandidate, bool> attempt, Action<AlreriaCandidate> teardown)
    {
        foreach (var candidate in candidates)
            if (attempt(candidate)) return candidate;
            else teardown(candidate);
        return null;
    }
}
internal static class AlreriaPlatformAvailability
{
    /// <summary>
    /// Both 2xx and 3xx statuses count as reachable, so a redirect is treated as success.
    /// </summary>
    internal static bool IsReachableHttpStatus(int statusCode) => statusCode is >= 200 and < 400;
    internal static readonly IReadOnlyDictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Telegram"] = "https://web.telegram.org/", ["YouTube"] = "https://www.youtube.com/generate_204", ["Instagram"] = "https://www.instagram.com/",
        ["Threads"] = "https://www.threads.net/", ["WhatsApp"] = "https://web.whatsapp.com/", ["Discord"] = "https://discord.com/app",
        ["TikTok"] = "https://www.tiktok.com/", ["AnimeOn.cc"] = "https://animeon.cc/", ["Canva.com"] = "https://www.canva.com/",
        ["old.yummyani.me"] = "https://old.yummyani.me/", ["ChatGPT.com"] = "https://chatgpt.com/", ["Claude.ai"] = "https://claude.ai/", ["Speedtest"] = "https://www.speedtest.net/", ["MyInstants"] = "https://www.myinstants.com/",
        ["Envato Elements"] = "https://elements.envato.com/", ["Clash Royale"] = "https://supercell.com/en/games/clashroyale/", ["Brawl Stars"] = "https://supercell.com/en/games/brawlstars/",
        ["NFS No Limits"] = "https://www.ea.com/games/need-for-speed/need-for-speed-no-limits", ["Angry Birds 2"] = "https://www.angrybirds.com/games/angry-birds-2/", ["X"] = "https://x.com/", ["Facebook"] = "https://www.facebook.com/"
    };
}
internal static class AlreriaLayout
{
    /// <summary>
    /// A dpi of zero or less is treated as 96. For example, 720 logical pixels at 144 dpi gives 720
    /// × 1.5 = 1080.
    /// </summary>
    internal static int Scale(int logicalPixels, int dpi) => (int)Math.Round(logicalPixels * ((dpi > 0 ? dpi : 96) / 96d), MidpointRounding.AwayFromZero);
    /// <summary>
    /// The content width is capped at 720 logical pixels and otherwise leaves a 52-logical-pixel
    /// margin, never dropping below 1.
    /// </summary>
    internal static int ContentWidth(int canvasWidth, int dpi) => Math.Min(Scale(720, dpi), Math.Max(1, canvasWidth - Scale(52, dpi)));
    internal static int ChildWidth(int contentWidth, int horizontalPadding, int dpi) => Math.Max(1, contentWidth - horizontalPadding - Scale(18, dpi));
}
