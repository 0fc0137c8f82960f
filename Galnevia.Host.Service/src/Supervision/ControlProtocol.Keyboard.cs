/*
 * The table cell of a keyboard install line: base64 text of at most the wire's budget. A table
 * that is missing, is no base64 or is too long reads as empty, which the install then answers as
 * an invalid table, so the request still gets its answer.
 */
using System.Text.Json;
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Service.Supervision;

public static partial class ControlProtocol
{
    /// <summary>The bytes of an install line's table; empty where they cannot be read.</summary>
    private static byte[] ReadKeyboardTable(JsonElement root)
    {
        var text = ReadKeyboardString(root, KeyboardControlProtocol.TableProperty);
        if (text is null || text.Length > KeyboardControlProtocol.MaxBase64Length)
        {
            return [];
        }

        var bytes = new byte[KeyboardControlProtocol.MaxTableBytes];
        return Convert.TryFromBase64String(text, bytes, out var written) ? bytes[..written] : [];
    }
}
