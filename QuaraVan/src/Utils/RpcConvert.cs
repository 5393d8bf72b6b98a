/*
 * Converts between .NET objects and the RpcType tree. Serialize maps primitives to their Rpc
 * counterparts, arrays and IList<> values to RpcArray, and other classes to an RpcStruct built
 * from properties marked with DataMemberAttribute, recursing through members and items.
 * Deserialize goes the other way through ConvertRpcType. That method tries direct assignment
 * first, then collections, then filling a class from struct members, and returns the target type's
 * default instead of throwing when shapes don't match. ConditionalTypeDescriptorAttribute on a
 * property lets a member value inside the struct choose which derived type gets created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using QuaraVan.Attributes;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Utils
{
    public sealed class RpcConvert
    {
        /// <summary>
        /// A missing payload gives default(T), which is null for classes; otherwise the whole
        /// payload is converted to T.
        /// </summary>
        public static T Deserialize<T>(RpcCallResult res) where T : new()
        {
            if (res.Result == null)
            {
                return default(T);
            }

            return (T) ConvertRpcType(res.Result, typeof(T));
        }

        /// <summary>
        /// Serializes value to the RpcType structure
        /// </summary>
        /// <param name="value">Value to be serialized</param>
        /// <param name="defHandling">Default value handling</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static RpcType Serialize(object value, RpcDefaultValueHandling defHandling = RpcDefaultValueHandling.Include)
        {
            if (value == null)
            {
                return new RpcNull();
            }

            var type = value.GetType();

            if (type == typeof(long))
            {
                return new RpcLong((long) value);
            }

            // int and float are widened to RpcLong and RpcDouble. Other numeric types such as
            // short or decimal match nothing here and end at the exception below.
            if (type == typeof(int))
            {
                return new RpcLong((int) value);
            }

            if (type == typeof(string))
            {
                return new RpcString((string) value);
            }

            if (type == typeof(DateTime))
            {
                return new RpcDateTime((DateTime) value);
            }

            if (type == typeof(bool))
            {
                return new RpcBool((bool) value);
            }

            if (type == typeof(double))
            {
                return new RpcDouble((double) value);
            }

            if (type == typeof(float))
            {
                return new RpcDouble((float) value);
            }

            // byte[] is tested before the general array branch, and string before the class
            // branch. That way they become binary data and a string, not an array of numbers or a
            // struct.
            if (type == typeof(byte[]))
            {
                return new RpcBinaryData((byte[]) value);
            }

            if (type.IsArray)
            {
                var rpcArr = new RpcArray();
                SerializeArray(value, rpcArr, defHandling);
                return rpcArr;
            }

            // A List<T> or any other IList<T> becomes an array. Other collection classes, such as
            // a Dictionary, fall through to the struct branch and become a struct of their
            // DataMember properties.
            if (ImplementsInterface(type, typeof(IList<>), out _))
            {
                var rpcArr = new RpcArray();
                SerializeArray(value, rpcArr, defHandling);
                return rpcArr;
            }

            if (type.GetTypeInfo().IsClass)
            {
                var rpcObj = new RpcStruct();
                SerializeStruct(value, rpcObj, defHandling);
                return rpcObj;
            }

            // Reached for value types not handled above, such as enums and user-defined structs.
            throw new ArgumentOutOfRangeException(nameof(value), "Value has unsupported type: " + type.FullName);
        }

        private static void SerializeStruct(object o, RpcStruct parentStruct, RpcDefaultValueHandling defHandling)
        {
            foreach (PropertyInfo pI in o.GetType().GetRuntimeProperties().Where(prop => prop.IsDefined(typeof(DataMemberAttribute), false)).ToList())
            {
                DataMemberAttribute dataMemberAttribute = pI.GetCustomAttribute<DataMemberAttribute>();
                object value = pI.GetValue(o);
                
                // Ignore drops any property equal to its type's default, such as an int 0 or a
                // null string. EmitDefaultValuesOnly drops defaults only on members whose
                // attribute sets EmitDefaultValue to false. Any other setting keeps every
                // property.
                bool ignoreDefaultValues = defHandling == RpcDefaultValueHandling.Ignore;
                bool emitDefaultValuesOnly = defHandling == RpcDefaultValueHandling.EmitDefaultValuesOnly && !dataMemberAttribute.EmitDefaultValue;
                
                //skip default values
                if (ignoreDefaultValues || emitDefaultValuesOnly)
                {
                    if (Equals(GetDefault(pI.PropertyType), value))
                    {
                        continue;
                    }
                }
                
                // The same default handling is passed on to nested objects and list items.
                RpcType rpcMember = Serialize(value, defHandling);
                string rpcMemberName = dataMemberAttribute.Name;
                // An empty or whitespace DataMember name falls back to the property name.
                // ConvertRpcType applies the same rule, so member names match in both directions.
                if (string.IsNullOrWhiteSpace(rpcMemberName))
                {
                    rpcMemberName = pI.Name;
                }

                parentStruct.AddMember(rpcMemberName, rpcMember);
            }
        }

        private static void SerializeArray(object o, RpcArray parentArray, RpcDefaultValueHandling defHandling)
        {
            // A value that is not IEnumerable leaves parentArray empty.
            if (!(o is IEnumerable arr))
            {
                return;
            }
            
            foreach (var item in arr)
            {
                RpcType rpcItem = Serialize(item, defHandling);
                parentArray.Add(rpcItem);
            }
        }

        private static object GetDefault(Type type)
        {
            if (type.GetTypeInfo().IsValueType)
            {
                return Activator.CreateInstance(type);   
            }

            return null;
        }

        private static object ConvertRpcType(RpcType rpcType, Type targetType, ConditionalTypeDescriptorAttribute[] conditionalTypeCreators = null)
        {
            // A value whose Rpc type fits the target directly is returned as it is; everything
            // below handles changes of shape.
            if (rpcType.CanAssignTo(targetType))
            {
                return rpcType.GetValue();
            }

            if (rpcType.TypeId == RpcTypeId.E_NULL)
            {
                // Null becomes null for reference types and the zero value for value types, for
                // example 0 for int.
                return DefaultValue(targetType);
            }

            Type itemType;
            if (rpcType.TypeId == RpcTypeId.E_ARRAY)
            {
                RpcArray rpcArr = (RpcArray) rpcType;
                IList arr;
                if (targetType.IsArray)
                {
                    itemType = targetType.GetElementType();
                    arr = Array.CreateInstance(itemType, rpcArr.Count);
                    for (int i = 0; i < rpcArr.Count; i++)
                    {
                        // The property's conditional descriptors choose each element's type, but
                        // the recursive call gets none, so the element's own members don't inherit
                        // them.
                        Type targetItemType = GetTargetType(itemType, conditionalTypeCreators, rpcArr[i]);

                        arr[i] = ConvertRpcType(rpcArr[i], targetItemType);
                    }
                }
                else if (ImplementsInterface(targetType, typeof(IList<>), out itemType))
                {
                    // The target has to be a concrete list type with a parameterless constructor,
                    // because it is created through Activator.
                    arr = (IList) Activator.CreateInstance(targetType);
                    foreach (var item in rpcArr)
                    {
                        Type targetItemType = GetTargetType(itemType, conditionalTypeCreators, item);

                        object convertedItem = ConvertRpcType(item, targetItemType);
                        arr.Add(convertedItem);
                    }
                }
                else
                {
                    // An array payload requested as any other type yields the default instead of
                    // an error.
                    return DefaultValue(targetType);
                }

                return arr;
            }

            // A single value requested as an array or list is wrapped in a one-element collection;
            // for example, one struct requested as Foo[] becomes an array of length 1.
            if (targetType.IsArray)
            {
                itemType = targetType.GetElementType();
                IList arr = Array.CreateInstance(itemType, 1);
                arr[0] = ConvertRpcType(rpcType, itemType, conditionalTypeCreators);
                return arr;
            }

            if (ImplementsInterface(targetType, typeof(IList<>), out itemType))
            {
                IList arr = (IList) Activator.CreateInstance(targetType);

                arr.Add(ConvertRpcType(rpcType, itemType, conditionalTypeCreators));
                return arr;
            }

            if (rpcType.TypeId == RpcTypeId.E_STRUCT)
            {
                // A struct payload fills only reference types; a value-type target gets its
                // default.
                if (!targetType.GetTypeInfo().IsClass)
                {
                    return DefaultValue(targetType);
                }

                RpcStruct rpcObj = (RpcStruct) rpcType;
                targetType = GetTargetType(targetType, conditionalTypeCreators, rpcObj);

                // The properties come from the chosen type, so a derived type's own members are
                // filled too.
                List<PropertyInfo> props = targetType.GetRuntimeProperties().Where(prop => prop.IsDefined(typeof(DataMemberAttribute), false)).ToList();

                // The chosen type needs a parameterless constructor.
                var obj = Activator.CreateInstance(targetType);
                foreach (PropertyInfo prop in props)
                {
                    DataMemberAttribute dataMemberAttribute = prop.GetCustomAttribute<DataMemberAttribute>();

                    string rpcMemberName = dataMemberAttribute.Name;
                    if (string.IsNullOrWhiteSpace(rpcMemberName))
                    {
                        rpcMemberName = prop.Name;
                    }

                    // A property whose member comes back null keeps whatever the constructor set,
                    // and struct members with no matching property are ignored.
                    RpcType rpcMember = rpcObj.GetMember(rpcMemberName);
                    if (rpcMember != null)
                    {
                        // The descriptors are read from the property being filled and passed down,
                        // so they steer the type of this member or of the items in its collection.
                        var conditionalTypeCreatorsAttributes = prop.GetCustomAttributes<ConditionalTypeDescriptorAttribute>().ToArray();

                        object val = ConvertRpcType(rpcMember, prop.PropertyType, conditionalTypeCreatorsAttributes);
                        prop.SetValue(obj, val);
                    }
                }

                // Init runs after every property has been set, so it can rely on the filled
                // values.
                if (obj is IInitializableMember declaredObject)
                {
                    declaredObject.Init();
                }

                return obj;
            }

            // Any other mismatch yields the target's default value.
            return DefaultValue(targetType);
        }

        private static Type GetTargetType(Type targetType, ConditionalTypeDescriptorAttribute[] condTypeCreators, RpcType rpc)
        {
            // With no descriptors, or when the payload is not a struct, the declared type is used
            // unchanged.
            if (condTypeCreators == null || condTypeCreators.Length == 0)
            {
                return targetType;
            }

            if (!(rpc is RpcStruct rs))
            {
                return targetType;
            }

            // The first descriptor whose member value equals its Value wins. object.Equals
            // compares the boxed values, so the types have to match as well as the values.
            foreach (ConditionalTypeDescriptorAttribute attr in condTypeCreators)
            {
                RpcType member = rs[attr.RpcMemberName];
                if (member != null && object.Equals(member.GetValue(), attr.Value))
                {
                    return attr.CreateType;
                }
            }

            return targetType;
        }

        private static bool ImplementsInterface(Type type, Type iface, out Type argumentType)
        {
            // The first generic interface matching iface is taken, and its first type argument
            // becomes the element type; for example, List<string> yields string.
            Type iType = type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(i =>
                                                                                     i.GetTypeInfo().IsGenericType &&
                                                                                     i.GetGenericTypeDefinition() == iface);
            argumentType = iType?.GetTypeInfo().GenericTypeArguments[0];
            return argumentType != null;
        }

        private static object DefaultValue(Type targetType)
        {
            if (targetType.GetTypeInfo().IsValueType)
            {
                return Activator.CreateInstance(targetType);
            }

            return null;
        }
    }
}
