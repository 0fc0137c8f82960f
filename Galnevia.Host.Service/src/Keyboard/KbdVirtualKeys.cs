/*
 * Chooses one virtual key per template key, using only the template's own set of virtual keys. A
 * key whose layout base character is a letter found on exactly one key gets that letter's virtual
 * key. Other keys keep their template key if it is still free, and any remaining keys take what is
 * left in ascending order.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Service.Keyboard;

public static class KbdVirtualKeys
{
    public static byte[] Assign(KeyboardLayoutTable table, IReadOnlyList<KbdTemplateKey> keys)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(keys);
        Span<int> letters = stackalloc int[26];
        letters.Fill(-1);
        Span<bool> available = stackalloc bool[256];
        for (var index = 0; index < keys.Count; index++)
        {
            var key = keys[index];
            if (key.Index != index || key.UsVk is 0 || available[key.UsVk])
                throw new ArgumentException("Expected distinct template virtual keys in index order.", nameof(keys));
            available[key.UsVk] = true;
            // Usage 0x2C, and any usage the table lacks, never claims a letter.
            if (key.Usage == 0x2C || !table.TryGet(key.Usage, out var entry)) continue;
            var letter = entry.Base is >= 'a' and <= 'z' ? entry.Base - 0x20u : entry.Base;
            if (letter is >= 'A' and <= 'Z')
            {
                var value = (int)(letter - 'A');
                // -1 means no key has this letter yet, and -2 means several keys do, in which case
                // none of them gets the letter's vk.
                letters[value] = letters[value] == -1 ? index : -2;
            }
        }

        var assignment = new byte[keys.Count];
        for (var letter = 0; letter < letters.Length; letter++)
        {
            if (letters[letter] < 0) continue;
            var vk = (byte)('A' + letter);
            if (!available[vk])
                throw new ArgumentException("A letter virtual key is missing from the template.", nameof(keys));
            assignment[letters[letter]] = vk;
            available[vk] = false;
        }

        for (var index = 0; index < keys.Count; index++)
        {
            var vk = keys[index].UsVk;
            if (assignment[index] == 0 && available[vk])
            {
                assignment[index] = vk;
                available[vk] = false;
            }
        }

        // Each key consumes exactly one distinct template vk, so a free one always remains. For
        // example, if 'a' sits on the key whose own vk is 0x51, that key takes 0x41, and the key
        // whose own vk was 0x41 later gets the lowest one left, such as 0x51.
        var next = 0x01;
        for (var index = 0; index < assignment.Length; index++)
        {
            if (assignment[index] != 0) continue;
            while (!available[next]) next++;
            assignment[index] = (byte)next++;
        }
        return assignment;
    }
}
