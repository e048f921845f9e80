using System.Text.Json.Serialization;

namespace GarriLia.Anonymizer.Core
{
    // What kind of sensitive thing a token is.
    public enum IdentifierKind { Address, Device, Name, Account, Custom, Other, Fragment }

    // How payload regions are treated in a run.
    [JsonConverter(typeof(JsonStringEnumConverter<PayloadPolicy>))]
    public enum PayloadPolicy { Adaptive, Keep, Truncate, AdaptiveFloor, ZeroAfterBoundary }
}
