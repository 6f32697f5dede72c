/*
 * Gives a shorthand for UTF-8 encoding a string.
 */
using System.Text;

namespace Lorvalor.Protocol;

internal static class Utf8Text
{
    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);
}
