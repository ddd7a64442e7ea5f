namespace Lanverex.Hardware.Scales
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, WriteIndented = false, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lanverex.Hardware.Scales.ScaleHostMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lanverex.Hardware.Scales.ScaleSendRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lanverex.Hardware.Scales.ScaleSendReply))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lanverex.Hardware.Scales.ScaleSalePart))]
    public sealed partial class ScaleHostJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
