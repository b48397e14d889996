/*
 * Converts IPipeMessage objects to UTF-8 JSON bytes and back while limiting which types a payload
 * may name. DeserializeMessage first tries JSON with a binder that admits only PipeMessage; if
 * that throws for any reason it falls back to the binary parser with its own one-entry allow list
 * and casts the result to IPipeMessage.
 */
using Pritatro.Common.BinarySerializer;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Text;

namespace Pritatro.Common.NamedPipes
{
    public static class Serializers
    {
        /// <summary>
        /// Shared by both directions; the binder is consulted only when the JSON carries type
        /// names.
        /// </summary>
        private static JsonSerializerSettings options = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            SerializationBinder = new PipeMessageSecureSerializationBinder()
        };

        /// <summary>
        /// Types allowed to be deserialized by the binary fallback
        /// </summary>
        private static readonly HashSet<BinarySerializerTypeInfo> _allowedTypes = new HashSet<BinarySerializerTypeInfo>()
        {
            new BinarySerializerTypeInfo("Pritatro.Common.NamedPipes.PipeMessage", "Pritatro.Common.NamedPipes"),
        };

        /// <summary>
        /// This nested class implements a serialization for the min-required types for existing protocol of IPC communication
        /// </summary>
        public class PipeMessageSecureSerializationBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
        {
            /// <summary>
            /// Types allowed to be used in this protocol along with optional assembly
            /// </summary>
            private static readonly List<Tuple<string, string>> _allowedTypes = new List<Tuple<string, string>>()
            {
                Tuple.Create("Pritatro.Common.NamedPipes.PipeMessage", "Pritatro.Common.NamedPipes"),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (var r in _allowedTypes)
                {
                    // The type name is matched by prefix, and the assembly must match exactly
                    // unless the entry leaves it empty.
                    if (typeName.StartsWith(r.Item1))
                    {
                        if (string.IsNullOrEmpty(r.Item2) || assemblyName.Equals(r.Item2))
                            return base.BindToType(assemblyName, typeName);
                    }
                }

                // Any other type aborts deserialization with this exception, which
                // DeserializeMessage catches before trying the binary path.
                throw new Newtonsoft.Json.JsonSerializationException($"Request type `{typeName}` from assembly `{assemblyName}` not supported");
            }
        }

        /// <summary>
        /// Converts the message string passed to byte[] to be send to pipe for sending
        /// </summary>
        /// <param name="message">message</param>
        /// <returns></returns>
        public static byte[] SerializeMessage(IPipeMessage message)
        {
            // A null message serializes to the JSON text null.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, options));
        }

        /// <summary>
        /// This method converts the bMessage byte[] to the PipeMessage structure
        /// </summary>
        /// <param name="bMessage"></param>
        /// <returns></returns>
        public static IPipeMessage DeserializeMessage(byte[] bMessage)
        {
            try
            {
                // The target is the concrete PipeMessage, so plain JSON without type names still
                // deserializes; malformed text throws and leads to the fallback.
                return JsonConvert.DeserializeObject<Pritatro.Common.NamedPipes.PipeMessage>(Encoding.UTF8.GetString(bMessage), options);
            }
            catch (Exception)
            {
                var result = new BinarySerializer.BinarySerializer().Parse(bMessage).Deserialize(_allowedTypes, null);

                // Gives null if the binary payload yields an object that is not an IPipeMessage.
                return result as IPipeMessage;
            }
        }
    }
}
