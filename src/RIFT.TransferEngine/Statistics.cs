/*
 * Defines the immutable progress and queue records the transfer engine exchanges, plus
 * AdaptiveWindow, which tunes the parallel transfer limit from successive throughput samples.
 */
using RIFT.Core;
namespace RIFT.TransferEngine;
public sealed record TransferStatistics(long Bytes, long Total, double CurrentBytesPerSecond, double AverageBytesPerSecond, double PeakBytesPerSecond, int Active, int Complete, int Remaining, TimeSpan? RemainingTime, bool IsPaused = false, bool HasFailures = false, TransferDirection? Direction = null);
public sealed record QueueDocument(int Version, long Sequence, List<TransferJob> Jobs);
public sealed record QueueEvent(long Sequence, TransferJob Job);
/// <summary>
/// Each Observe compares the rate with the previous sample, then stores it. Overload halves Limit.
/// A drop below 88% reverses direction and steps once, so Limit 4, baseline 100, rate 80 gives
/// direction -1 and Limit 3. Otherwise Limit grows while climbing or above 104%. The first sample
/// after Reset only sets the baseline.
/// </summary>
public sealed class AdaptiveWindow{public int Limit { get; private set; } = 2; private int direction = 1; private double baseline; public void Reset(int max){Limit = Math.Min(2, max);baseline = 0;direction = 1;} public void Observe(double rate,int maximum,bool overloaded){if(overloaded){Limit = Math.Max(1,Limit / 2);direction = -1;}else if(baseline > 0){if(rate < baseline * 0.88){direction = -direction;Limit = Math.Clamp(Limit + direction,1,maximum);}else if(rate > baseline * 1.04 || direction > 0)Limit = Math.Min(maximum,Limit + 1);}baseline = rate;}}
