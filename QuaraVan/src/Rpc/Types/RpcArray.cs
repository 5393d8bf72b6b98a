/*
 * RpcArray is the ordered list value of the RPC type tree. It wraps a Collection of RpcType and
 * exposes ICollection operations over it. Typed Add overloads box plain .NET values into their
 * matching Rpc wrappers. DebugToString renders the list either as a JSON-like list or as an
 * indented, indexed listing, recursing into each element's own DebugToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaraVan.Rpc.Types
{
    public class RpcArray : RpcType, ICollection<RpcType>
    {
        /// <summary>
        /// Internal rather than private, so other types in the assembly can reach the list
        /// directly. Elements may be null, because Collection accepts null; the renderer
        /// substitutes RpcNull for those slots.
        /// </summary>
        readonly internal Collection<RpcType> m_Array;

        public RpcArray()
            : base(RpcTypeId.E_ARRAY)
        {
            m_Array = new Collection<RpcType>();
        }

        public IEnumerator<RpcType> GetEnumerator()
        {
            return m_Array.GetEnumerator();
        }

        public int Count => m_Array.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// Like Collection.Insert, this throws ArgumentOutOfRangeException when index is below zero
        /// or above Count.
        /// </summary>
        public void Insert(int index, RpcType item)
        {
            m_Array.Insert(index, item);
        }

        public void Add(RpcType item)
        {
            m_Array.Add(item);
        }


        /// <summary>
        /// Each typed overload wraps its value in a new Rpc wrapper, so Add(5L) stores an RpcLong
        /// whose Value is 5.
        /// </summary>
        public void Add(long value)
        {
            m_Array.Add(new RpcLong(value));
        }

        public void Add(bool value)
        {
            m_Array.Add(new RpcBool(value));
        }

        public void Add(double value)
        {
            m_Array.Add(new RpcDouble(value));
        }

        public void Add(string value)
        {
            m_Array.Add(new RpcString(value));
        }

        public void Add(DateTime value)
        {
            m_Array.Add(new RpcDateTime(value));
        }

        public void Add(byte[] binaryData)
        {
            m_Array.Add(new RpcBinaryData(binaryData));
        }

        public void Clear()
        {
            m_Array.Clear();
        }

        public bool Contains(RpcType item)
        {
            return m_Array.Contains(item);
        }

        public void CopyTo(RpcType[] array, int arrayIndex)
        {
            m_Array.CopyTo(array, arrayIndex);
        }

        public bool Remove(RpcType item)
        {
            return m_Array.Remove(item);
        }

        /// <summary>
        /// The indexer only reads; replacing an element takes a Remove followed by an Insert.
        /// </summary>
        public RpcType this[int index] => m_Array[index];

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            var result = string.Empty;

            if (jsonFormat)
            {
                result += prefix + '[';

                for (var i = 0; i < m_Array.Count; i++)
                {
                    // Null slots print as null rather than throwing. The last element gets no
                    // trailing comma, so a long 1 and a string a render as [1, "a"]. Each element
                    // also receives the same prefix.
                    var value = m_Array[i] ?? new RpcNull();
                    if (i == m_Array.Count - 1)
                    {
                        result += value.DebugToString(prefix, jsonFormat);
                    }
                    else
                    {
                        result += value.DebugToString(prefix, jsonFormat) + ", ";
                    }
                }

                result += ']';
            }
            else
            {
                result += prefix + "array {";

                if (m_Array.Count > 0)
                {
                    result += Environment.NewLine;
                    for (var i = 0; i < m_Array.Count; i++)
                    {
                        var value = m_Array[i] ?? new RpcNull();
                        // Each entry line is the prefix, a tab, the index right-aligned in two
                        // columns, the type id and " = ". For example, an RpcLong of 5 at index 0
                        // gives "\t[ 0](<type id>) = long 5 (0x5)".
                        result += prefix + '\t' + "[" + $"{i,2}" + "]" + "(" + value.TypeId + ") = ";
                        switch (value.TypeId)
                        {
                            // Containers start on a new line with two extra tabs of indent, so
                            // their own listing sits under the entry. Scalars get an empty prefix
                            // because the entry line already supplies the indent, and their own
                            // output ends the line.
                            case RpcTypeId.E_ARRAY:
                            case RpcTypeId.E_STRUCT:
                                result += "\n";
                                result += value.DebugToString(prefix + "\t\t");
                                break;
                            default:
                                result += value.DebugToString("");
                                break;
                        }
                    }
                }

                // An empty array stays on one line; with an empty prefix it renders as "array {}"
                // plus a newline.
                result += prefix + "}\n";
            }

            return result;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_Array.GetEnumerator();
        }
    }
}
