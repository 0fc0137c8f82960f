/*
 * The three verdicts a pulse check can give: Fine, Hung or Blind.
 */
namespace Galnevia.Host.Service.Supervision;

public enum PulseVerdict
{
    Fine,
    Hung,
    Blind,
}
