/*
 * Immutable record with only an Online flag, and no file list or byte count.
 */
namespace Galnevia.Protocol.Reports;

public sealed record CollectLogsResponse(bool Online);
