/*
 * Repeatable property or field attribute that only stores a member name, an object value and a
 * type.
 */
using System;

namespace QuaraVan.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ConditionalTypeDescriptorAttribute : Attribute
    {
        public String RpcMemberName { get; set; }
        public Object Value { get; set; }
        public Type CreateType { get; set; }
    }
}
