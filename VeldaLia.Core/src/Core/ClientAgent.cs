namespace VeldaLia.Core;

/// <summary>The User-Agent both processes send to the API.</summary>
public static class ClientAgent
{
    public static string Value { get; } =
        $"VeldaLia-Windows/{typeof(ClientAgent).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"}";
}
