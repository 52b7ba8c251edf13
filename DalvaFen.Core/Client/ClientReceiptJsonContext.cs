namespace DalvaFen.Core.Client
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true)]
    [JsonSerializable(typeof(ClientReceipt))]
    internal sealed partial class ClientReceiptJsonContext : JsonSerializerContext
    {
    }
}
