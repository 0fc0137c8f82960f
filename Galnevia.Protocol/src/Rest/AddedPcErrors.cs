/*
 * Refusal messages for adding a PC; the nine-digit rule and the 100-PC limit appear here only as
 * text.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>Why a PC could not be added to the user's list.</summary>
public static class AddedPcErrors
{
    public const string BadNumber = "The number of a PC is nine digits.";
    public const string NoSuchPc = "No PC has this number.";
    public const string OwnPc = "This PC is one of your devices already.";
    public const string Full = "The list holds 100 PCs at most.";
}
