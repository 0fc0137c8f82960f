/*
 * Declares the verdicts for an owner proof check; only Ok means passed.
 */
namespace Galnevia.Crypto.Tickets;

public enum OwnerProofVerdict { Ok, NoKeys, BadSignature, WrongSession, WrongDevice }
