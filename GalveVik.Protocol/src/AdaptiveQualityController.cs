/*
 * Adjusts an encode bitrate from latency samples. Each Tick smooths the sample, then cuts the rate
 * when smoothed latency is high and still rising, or raises it toward the starting ceiling after a
 * run of low readings. Reset returns to the ceiling and clears all history.
 */
namespace GalveVik.Protocol;

public sealed class AdaptiveQualityController
{
    private readonly int _userCeilingBitrate;
    private readonly int _initialBitrate;
    private double _smoothedLatency;
    private double _prevSmoothedLatency;
    private int _goodTicks;
    private int _degradeLockout;
    private int _activeBitrate;

    public double DegradeLatencyMs = 100;
    public double UpgradeLatencyMs = 40;
    public double DegradeStepFactor = 0.75;
    public double UpgradeStepFactor = 1.15;
    public int UpgradeHysteresisTicks = 5;
    public int DegradeCooldownTicks = 6;
    public int MinBitrateKbps = 300;
    public double SmoothingAlpha = 0.3;

    public int ActiveBitrateKbps => _activeBitrate;
    public double SmoothedLatencyMs => _smoothedLatency;

    public AdaptiveQualityController(int userPreferredBitrateKbps)
    {
        // Field initializers run before this body, so the floor here is the default 300; e.g. a
        // request of 200 yields a 300 ceiling.
        _userCeilingBitrate = Math.Max(MinBitrateKbps, userPreferredBitrateKbps);
        _initialBitrate = _userCeilingBitrate;
        _activeBitrate = _userCeilingBitrate;
        _smoothedLatency = 0;
    }

    public bool Tick(double observedLatencyMs)
    {
        _prevSmoothedLatency = _smoothedLatency;
        // Zero stands for no sample yet, so the first reading is taken raw; e.g. smoothed 100 and
        // observed 200 give 0.3×200 + 0.7×100 = 130.
        _smoothedLatency = _smoothedLatency == 0
            ? observedLatencyMs
            : SmoothingAlpha * observedLatencyMs + (1 - SmoothingAlpha) * _smoothedLatency;

        if (_degradeLockout > 0) _degradeLockout--;

        var oldBitrate = _activeBitrate;
        var latencyRising = _smoothedLatency >= _prevSmoothedLatency;

        // The cooldown counts down at the start of each tick, so the next cut can come six ticks
        // later at the earliest; e.g. 4000 becomes 3000, never below MinBitrateKbps.
        if (_smoothedLatency > DegradeLatencyMs && _degradeLockout == 0 && latencyRising)
        {
            _activeBitrate = Math.Max(MinBitrateKbps, (int)(_activeBitrate * DegradeStepFactor));
            _goodTicks = 0;
            _degradeLockout = DegradeCooldownTicks;
        }
        else if (_smoothedLatency < UpgradeLatencyMs && _activeBitrate < _userCeilingBitrate)
        {
            _goodTicks++;
            if (_goodTicks >= UpgradeHysteresisTicks)
            {
                _activeBitrate = Math.Min(_userCeilingBitrate, (int)(_activeBitrate * UpgradeStepFactor));
                _goodTicks = 0;
            }
        }
        else
        {
            _goodTicks = 0;
        }

        return _activeBitrate != oldBitrate;
    }

    public void Reset()
    {
        _activeBitrate = _userCeilingBitrate;
        _smoothedLatency = 0;
        _prevSmoothedLatency = 0;
        _goodTicks = 0;
        _degradeLockout = 0;
    }
}
