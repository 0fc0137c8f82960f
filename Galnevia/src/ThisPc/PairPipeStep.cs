/*
 * Six steps are listed; NoService comes first, so it is the default value.
 */
namespace Galnevia.Client.ThisPc;

internal enum PairPipeStep
{
    NoService,
    NotTheService,
    NoHello,
    NothingSent,
    NoResult,
    Answered
}
