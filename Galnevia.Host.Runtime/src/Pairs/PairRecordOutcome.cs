/*
 * Result of recording a pairing, separating new and renewed records from the limit and failure
 * cases.
 */
namespace Galnevia.Host.Runtime.Pairs;

public enum PairRecordOutcome
{
    Recorded = 0,
    Renewed = 1,
    Limit = 2,
    Failed = 3,
}
