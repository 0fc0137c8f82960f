/*
 * Two lowercase reason codes, hung and blind, as plain strings.
 */
namespace Galnevia.Protocol.Reports;

/// <summary>The reasons the service gives to a connection it finds hung or blind.</summary>
public static class HangReasons
{
    public const string Hung = "hung";
    public const string Blind = "blind";
}
