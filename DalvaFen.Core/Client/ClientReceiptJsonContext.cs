namespace DalvaFen.Core.Client
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true)]
    [JsonSerializable(typeof(global::DalvaFen.Core.Client.ClientReceipt))]
    internal sealed partial class ClientReceiptJsonContext : JsonSerializerContext
    {
    }
}
