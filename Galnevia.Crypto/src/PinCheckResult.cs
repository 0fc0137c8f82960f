/*
 * Declares PinCheckResult, whose values are FirstUse, Match and Mismatch.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galnevia.Crypto;

public enum PinCheckResult { FirstUse, Match, Mismatch }
