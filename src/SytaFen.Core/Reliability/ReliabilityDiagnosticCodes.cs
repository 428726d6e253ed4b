/*
 * Maps each of the seven reliability boundaries to a fixed diagnostic code string, and the
 * constants can also be used directly where a compile-time value is needed.
 */
namespace SytaFen.Core.Reliability;

using System;

/// <summary>Stable reliability boundaries.</summary>
public enum ReliabilityBoundary
{
    Package,
    Editor,
    Completion,
    Metadata,
    Parser,
    Settings,
    Diagnostics,
}

/// <summary>Stable reliability codes per boundary.</summary>
public static class ReliabilityDiagnosticCodes
{
    public const string Package = "SA-RLY-PKG-001";
    public const string Editor = "SA-RLY-EDT-001";
    public const string Completion = "SA-RLY-CMP-001";
    public const string Metadata = "SA-RLY-MDT-001";
    public const string Parser = "SA-RLY-PRS-001";
    public const string Settings = "SA-RLY-SET-001";
    public const string Diagnostics = "SA-RLY-DIA-001";

    /// <summary>
    /// A value outside the seven named members, such as an integer cast to the enum, throws
    /// ArgumentOutOfRangeException instead of falling back to some default code.
    /// </summary>
    public static string For(ReliabilityBoundary boundary) => boundary switch
    {
        ReliabilityBoundary.Package => Package,
        ReliabilityBoundary.Editor => Editor,
        ReliabilityBoundary.Completion => Completion,
        ReliabilityBoundary.Metadata => Metadata,
        ReliabilityBoundary.Parser => Parser,
        ReliabilityBoundary.Settings => Settings,
        ReliabilityBoundary.Diagnostics => Diagnostics,
        _ => throw new ArgumentOutOfRangeException(nameof(boundary)),
    };
}
