/*
 * A sealed exception that carries only a message.
 */
namespace App.Commands;

public sealed class UtilityException : Exception
{
    public UtilityException(string message) : base(message) { }
}
