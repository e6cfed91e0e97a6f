/*
 * Finds a yard for Big John's near a requested spot without stalling the game. Start fills a list
 * of nearby candidate sites. Each FrameTick call then advances one fit probe by one step. Choose
 * moves him to the first site that fits. If he then fails to open there, TryNext resumes with the
 * remaining candidates. All of this state is static and shared, so Start (or Rescue) must run
 * before FrameTick has anything to do, and Clear drops it all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BaseBuilder;

/// <summary>
/// Ring of candidate yards around where someone asked for Big John's, in every facing, tried one step per
/// frame so the game never stops, until one fits.
/// </summary>
internal static class MerchantRoom
{
    /// <summary>
    /// How many picked yards may fail to open before TryNext stops resuming and sends him back to
    /// _home.
    /// </summary>
    private const int MaxOpenings = 3;
    private static readonly List<MerchantSite> Candidates = new();
    /// <summary>
    /// Failure counts keyed by each probe's Plain text; when every candidate fails, the most
    /// frequent one is shown to the host.
    /// </summary>
    private static readonly Dictionary<string, int> Reasons = new();
    /// <summary>
    /// _index is the next candidate to probe; _openings counts the yards Choose has picked in this
    /// hunt.
    /// </summary>
    private static int _index, _openings;
    private static bool _searching;
    private static MerchantSite? _requested, _chosen, _home;
    private static long _started;
    private static double _stepTotal;
    private static int _steps;
    internal static readonly double[] SlowestByPhase = new double[4];
    private static MerchantShowroom.FitProbe? _probe;

    internal static bool Searching => _searching;
    /// <summary>
    /// Stays true after a pick until FrameTick sees the showroom standing on that site and clears
    /// _chosen.
    /// </summary>
    internal static bool Waiting => _searching || _chosen != null;
    internal static double SlowestStepMs { get; private set; }
    internal static double AverageStepMs => _steps == 0 ? 0 : _stepTotal / _steps;
    internal static int SpotsTried { get; private set; }
    /// <summary>One line on how the last hunt ended, for the notice button.</summary>
    internal static string LastOutcome { get; private set; } = "";
    /// <summary>
    /// Yards already rescued, so Rescue starts at most one hunt per stuck yard; only Clear empties
    /// this.
    /// </summary>
    private static readonly List<MerchantSite> Rescued = new();

    /// <summary>
    /// Big John's could not open where he was stored, so the host looks for another yard nearby; once per yard.
    /// </summary>
    internal static bool Rescue(MerchantSite stuck)
    {
        var mod = BuilderMod.Instance;
        // Only the host with a ready world rescues, and never while a hunt is already running.
        if (mod is not { IsHost: true, WorldReady: true } || _searching || Rescued.Any(r => MerchantPlot.Same(r, stuck))) return false;
        Rescued.Add(stuck.Copy());
        Start(stuck, "Big John's couldn't open where he was, so he's looking for room nearby...");
        return true;
    }

    internal static void Start(MerchantSite requested, string notice = "Finding room for Big John's here...")
    {
        Candidates.Clear();
        Reasons.Clear();
        _index = _openings = 0;
        SpotsTried = 0;
        SlowestStepMs = 0;
        _requested = requested.Copy();
        _chosen = null;
        // The showroom's site at the start becomes the fallback if picked yards fail to open.
        _home = MerchantShowroom.Ready ? MerchantShowroom.Site.Copy() : null;
        _searching = true;
        MerchantShowroom.PrepareQuickFit();
        _stepTotal = 0;
        _steps = 0;
        _probe = null;
        Array.Clear(SlowestByPhase);
        _started = Stopwatch.GetTimestamp();
        // Facings in trial order: the requested one, a quarter turn each way, then the opposite;
        // for example, first = 3 gives 3, 0, 2, 1.
        int first = requested.Rotation & 3;
        var turns = new[] { first, (first + 1) & 3, (first + 3) & 3, (first + 2) & 3 };
        // Adds one position in all four facings, rounded to half metres, keeping the requested
        // height.
        void Add(float dx, float dz)
        {
            foreach (int rotation in turns)
                Candidates.Add(new MerchantSite
                {
                    X = MathF.Round((requested.X + dx) * 2f) / 2f,
                    Y = requested.Y,
                    Z = MathF.Round((requested.Z + dz) * 2f) / 2f,
                    Rotation = rotation,
                });
        }
        // Centre first, then six rings from 4 m to 24 m with eight spokes 45° apart: 49 positions
        // times 4 facings gives 196 candidates, nearest first. For example, spoke 2 at radius 4
        // gives dx ≈ 0 and dz = 4.
        Add(0f, 0f);
        foreach (float radius in new[] { 4f, 8f, 12f, 16f, 20f, 24f })
            for (int spoke = 0; spoke < 8; spoke++)
                Add(MathF.Cos(spoke * MathF.PI / 4f) * radius, MathF.Sin(spoke * MathF.PI / 4f) * radius);
        BuilderMod.Instance?.Notify(notice, 8f);
    }

    /// <summary>
    /// Drives the trial placements one step per frame, so the game never stops, until a candidate fits or
    /// they have all failed. A hit moves Big John's there.
    /// </summary>
    internal static void FrameTick()
    {
        var mod = BuilderMod.Instance;
        if (_chosen != null && !_searching && MerchantShowroom.Ready && MerchantPlot.Same(MerchantShowroom.Site, _chosen))
            _chosen = null;
        if (!_searching) return;
        // Losing host status or the world mid-hunt abandons the hunt without a notice.
        if (mod is not { IsHost: true, WorldReady: true }) { _searching = false; _probe = null; return; }
        // Every candidate is used and no probe is in flight, so the hunt has failed.
        if (_probe == null && _index >= Candidates.Count)
        {
            _searching = false;
            _chosen = null;
            string best = Reasons.Count == 0 ? "" :
                Reasons.OrderByDescending(p => p.Value).First().Key;
            mod.LoggerInstance.Msg(
                $"No room for Big John's near {_requested!.X}, {_requested.Z} after {SpotsTried} spots in {Seconds():F1} s (slowest step {SlowestStepMs:F1} ms): " +
                string.Join("; ", Reasons.OrderByDescending(p => p.Value).Select(p => $"{p.Key} x{p.Value}")));
            LastOutcome = "no room: " + best;
            // An earlier pick failed to open, so he goes back home rather than staying there.
            if (_openings > 0 && _home != null)
            {
                mod.Notify("Big John's couldn't open near there, so he's back where he was.", 6f);
                mod.MoveMerchantTo(_home);
                return;
            }
            mod.Notify("Big John's can't fit near here" + (best.Length == 0 ? "" : ": " + best) +
                ". Try open, fairly flat grass away from roads and buildings.", 8f);
            return;
        }
        if (_probe == null)
        {
            // One probe covers one candidate across several Step calls, so SpotsTried counts
            // candidates, not steps.
            _probe = new MerchantShowroom.FitProbe(Candidates[_index++]);
            SpotsTried++;
        }
        long t0 = Stopwatch.GetTimestamp();
        // Phase is read before Step so the timing is charged to the phase that actually ran.
        int testing = _probe.Phase;
        MerchantShowroom.Step(_probe, mod.State);
        _steps++;
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        _stepTotal += ms;
        SlowestStepMs = Math.Max(SlowestStepMs, ms);
        if (testing is >= 0 and < 4) SlowestByPhase[testing] = Math.Max(SlowestByPhase[testing], ms);
        if (!_probe.Done) return;
        var probe = _probe;
        _probe = null;
        // A fit ends the hunt; a miss tallies its reason, and the next call starts the next
        // candidate.
        if (probe.Fits) Choose(mod, probe.Site);
        else Reasons[probe.Plain] = Reasons.GetValueOrDefault(probe.Plain) + 1;
    }

    private static double Seconds() => (Stopwatch.GetTimestamp() - _started) / (double)Stopwatch.Frequency;

    private static void Choose(BuilderMod mod, MerchantSite site)
    {
        _searching = false;
        _chosen = site;
        _openings++;
        LastOutcome = "";
        // Distance on the ground plane only; under 2 m, the notice says he set up right here.
        float meters = MathF.Sqrt((site.X - _requested!.X) * (site.X - _requested.X) +
            (site.Z - _requested.Z) * (site.Z - _requested.Z));
        mod.LoggerInstance.Msg(
            $"Room for Big John's found at {site.X}, {site.Z} facing {site.Rotation}, {meters:F0} m from where the host asked, after {SpotsTried} spots in {Seconds():F1} s (slowest step {SlowestStepMs:F1} ms).");
        mod.Notify(meters < 2f
            ? "Big John's is setting up here."
            : $"Big John's is setting up {MathF.Round(meters):F0} m from where you stood, the nearest spot with room.", 6f);
        mod.MoveMerchantTo(site);
    }

    /// <summary>
    /// When he still stands where the search put him, resumes the search with the next candidate, or sends him
    /// home once too many openings have failed.
    /// </summary>
    internal static bool TryNext()
    {
        // Acts only while the showroom still stands on the pick, i.e. the move happened but
        // opening failed.
        if (_chosen == null || !MerchantPlot.Same(MerchantShowroom.Site, _chosen)) return false;
        _chosen = null;
        // Resumes at _index, so the remaining candidates follow in order while Reasons and
        // SpotsTried keep accumulating.
        if (_openings < MaxOpenings && _index < Candidates.Count) { _searching = true; return true; }
        var mod = BuilderMod.Instance;
        if (mod == null || _home == null) return false;
        mod.Notify("Big John's couldn't open near there, so he's back where he was.", 6f);
        mod.MoveMerchantTo(_home);
        return true;
    }

    /// <summary>
    /// Unlike Start, this also forgets rescued yards, but it leaves the timing figures and
    /// LastOutcome as they are.
    /// </summary>
    internal static void Clear()
    {
        Candidates.Clear();
        Reasons.Clear();
        Rescued.Clear();
        _index = _openings = 0;
        _searching = false;
        _probe = null;
        _home = null;
        _chosen = null;
        _requested = null;
    }
}
