/*
 * Compiler-generated equality treats two reports with identical fields as equal.
 */
using System;
using System.Runtime.CompilerServices;
namespace Galnevia.Protocol.Reports;
/// <summary>
/// Stores values unchecked, including negative Seconds or null Side and Cause.
/// </summary>
public sealed record StallReport(DateTimeOffset At, int Stream, double Seconds, string Side, string Cause);
