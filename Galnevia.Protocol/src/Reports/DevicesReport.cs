/*
 * Immutable value carrying device counts plus the text of each problem.
 */
namespace Galnevia.Protocol.Reports;

public sealed record DevicesReport(int Offered, int Opened, int Failed, IReadOnlyList<string> Problems);
