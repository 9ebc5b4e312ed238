/*
 * Immutable record of one command line with its timestamp, success flag and detail text.
 */
using System;

namespace Jalvitec.UI.ViewModels;

public sealed record CommandLogEntry(DateTime Timestamp, string CommandLine, bool Success, string Detail);
