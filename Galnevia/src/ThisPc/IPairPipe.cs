/*
 * The caller builds its line from the service's hello, and a PairPipeResult comes back; the token
 * can cancel the exchange.
 */
using Galnevia.Protocol.Pairs;

namespace Galnevia.Client.ThisPc;

internal interface IPairPipe
{
    /// <summary>
    /// Sends the line made for the service's hello, reads back what the service answers.
    /// </summary>
    Task<PairPipeResult> ExchangeAsync(Func<PairHello, CancellationToken, Task<string?>> lineFor,
        CancellationToken cancellationToken);
}
