/*
 * Declares ReplayMode, whose two values are Window and Ordered.
 */
namespace Galnevia.Crypto;

public enum ReplayMode { Window, Ordered }
