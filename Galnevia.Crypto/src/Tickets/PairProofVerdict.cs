/*
 * Declares the verdicts for a pair proof check; only Ok means passed.
 */
namespace Galnevia.Crypto.Tickets;

public enum PairProofVerdict { Ok, NoKeys, BadSignature, WrongDevice, WrongNonce, WrongSid }
