using System;

namespace Pritatro.Common.BinarySerializer
{
    /// <summary>
    /// A type that the binary fallback may create, named by its full type name and the simple name
    /// of its assembly. Two infos with the same names are equal.
    /// </summary>
    public class BinarySerializerTypeInfo
    {
        public BinarySerializerTypeInfo(string typeName, string assemblyName)
        {
            this.TypeName = typeName;
            this.AssemblyName = assemblyName;
        }

        /// <summary>
        /// Full type name, for example "Pritatro.Common.NamedPipes.PipeMessage"
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// Simple assembly name, for example "Pritatro.Common.NamedPipes"
        /// </summary>
        public string AssemblyName { get; }

        public override bool Equals(object obj)
        {
            return obj is BinarySerializerTypeInfo other
                && string.Equals(this.TypeName, other.TypeName, StringComparison.Ordinal)
                && string.Equals(this.AssemblyName, other.AssemblyName, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return ((this.TypeName?.GetHashCode() ?? 0) * 397) ^ (this.AssemblyName?.GetHashCode() ?? 0);
        }
    }
}
