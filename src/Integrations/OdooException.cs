/*
 * An exception that carries a message and a fixed Name.
 */
using System.Net.Http;
using System.Text.Json;

namespace IxveLix.Integrations;

internal sealed class OdooException : Exception
{
    public OdooException(string message, string name) : base(message) { Name = name; }
    public string Name { get; }
}
