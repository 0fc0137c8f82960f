/*
 * Enumerates display path kinds, host session phases, lock state and unlock attribution.
 */
namespace Galnevia.Host.Core;
public enum DisplayPathKind { Physical, Virtual }
public enum HostSessionState { Idle, Connecting, Active, LocalChallenge, Terminating }
enum PcLock { Locked, Unlocked, Unknown }
enum UnlockBy { Client, PersonWithEvidence, Unclear }
