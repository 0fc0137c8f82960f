/*
 * Pairs a Windows account with an optional expiry; records with any expiry are skipped when
 * matching.
 */
using Galnevia.Protocol;
namespace Galnevia.Host.Core;
public sealed record ClientAccount(WindowsAccount Account, DateTimeOffset? ExpiredOn = null);
