/*
 * Describes the JSON shape of a notification: a Note holds a type string and a NotePayload with an
 * id, date, level, source component and message. The JsonPropertyName attributes fix the wire
 * names, so renaming a C# property does not change the JSON.
 */
using Cyvelio.GroundModel.Core_forPro3_7;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cyvelio
{
    internal struct Note
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("payload")]
        public NotePayload Payload { get; set; }
    }

    public struct NotePayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("date")]
        public string date { get; set; }

        /// <summary>
        /// The level is written under the key "type", the same key that Note uses one level higher.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public NotificationType LogLevel { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("sourceComponent")]
        public string SourceComponent { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
