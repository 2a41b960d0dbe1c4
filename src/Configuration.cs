/*
 * Declares a delegate type for methods that take one string and return nothing.
 */
using System.Net.Sockets;

namespace RouterControl
{
    public delegate void poplateTextBoxDelegate(string text);
}
