/*
 * Lets a type build itself from a JSON node through a static factory and write itself back.
 */
using System.Text.Json.Nodes;

namespace Clap.Core;

internal interface ISwiftCodable<TSelf> where TSelf : ISwiftCodable<TSelf>
{
    static abstract TSelf FromJson(JsonNode node);
    JsonNode ToJson();
}
