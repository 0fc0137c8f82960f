/*
 * The fixed wording is static and looked up through Tr.T on every read. Only Countdown depends on
 * the instance, putting the seconds in Left into its sentence.
 */
using Galnevia.Client.Localization;

namespace Galnevia.Client.Sessions;

/// <summary>What the panel asks before it gives up an adopted machine, and how long it offers the viewer to think.</summary>
internal sealed record YieldQuestion(int Left)
{
    public static string Title => Tr.T("Give this PC up?");
    public static string Text => Tr.T("Another person who uses this PC wants to connect to it now.");
    public static string Consequence => Tr.T("If you give it up, your session ends. If you keep it, they are told that the PC is in use.");
    public static string GiveUp => Tr.T("Give it up");
    public static string Keep => Tr.T("Keep it");
    public string Countdown => Tr.F("Without an answer the PC goes to them in {0} s.", Left);
}
