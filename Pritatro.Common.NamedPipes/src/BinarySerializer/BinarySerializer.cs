using System;
using System.Collections.Generic;
using System.Formats.Nrbf;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Pritatro.Common.BinarySerializer
{
    /// <summary>
    /// Reads a payload written by BinaryFormatter (NRBF) without running BinaryFormatter: only a
    /// root object of an allowed type, whose members are primitives or strings, is created.
    /// </summary>
    public class BinarySerializer
    {
        private SerializationRecord root;

        /// <summary>
        /// Decodes the payload; invalid NRBF data throws SerializationException.
        /// </summary>
        /// <param name="bytes">The payload</param>
        /// <returns>This serializer, ready to Deserialize</returns>
        public BinarySerializer Parse(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                this.root = NrbfDecoder.Decode(stream);
            }

            return this;
        }

        /// <summary>
        /// Creates the root object when its type is in allowedTypes and sets its fields from the
        /// payload. Anything else is refused with a SerializationException.
        /// </summary>
        /// <param name="allowedTypes">Types that may be created</param>
        /// <param name="binder">Resolves the type; null resolves it by its type and assembly names</param>
        /// <returns>The new object</returns>
        public object Deserialize(ISet<BinarySerializerTypeInfo> allowedTypes, SerializationBinder binder)
        {
            if (!(this.root is ClassRecord record))
            {
                throw new SerializationException("The payload's root is not a class record");
            }

            string typeName = record.TypeName.FullName;
            string assemblyName = record.TypeName.AssemblyName?.Name;
            if (!allowedTypes.Contains(new BinarySerializerTypeInfo(typeName, assemblyName)))
            {
                throw new SerializationException($"Type `{typeName}` from assembly `{assemblyName}` is not allowed");
            }

            Type type = binder != null
                ? binder.BindToType(record.TypeName.AssemblyName.FullName, typeName)
                : Type.GetType(typeName + ", " + assemblyName, true);

            object result = FormatterServices.GetUninitializedObject(type);
            foreach (string memberName in record.MemberNames)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object value = record.GetRawValue(memberName);
                if (field == null || value is SerializationRecord)
                {
                    throw new SerializationException($"Member `{memberName}` of `{typeName}` cannot be read");
                }

                field.SetValue(result, value);
            }

            return result;
        }
    }
}
