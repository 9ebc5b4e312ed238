/*
 * Immutable display rows for benchmark results, each holding preformatted text and a flag marking
 * the best result.
 */
using Jalvitec.Core.Interfaces;

namespace Jalvitec.UI.ViewModels;

public sealed record AutoTuningBenchmarkRow(AutoTuningLevel Level, string SpeedText, bool IsBest);

public sealed record BinaryBenchmarkRow(string StateText, string ResultText, bool IsBest);
