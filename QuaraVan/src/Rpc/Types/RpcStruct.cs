/*
 * RpcStruct keeps named RpcType members in a dictionary and offers typed AddMember overloads that
 * wrap raw values and delegate to the RpcType overload. Reads go through GetMember, the indexer or
 * enumeration, and lookups never throw for a missing name. JsonSerializer writes a struct as a
 * JSON object, and WwwFormUrlSerializer treats a member keyed "/" as a path segment. DebugToString
 * renders either a one-line JSON-like form or an indented multi-line dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuaraVan.Rpc.Types
{
    /// <summary>
    /// Named members with unique keys; enumeration order follows the dictionary and is not
    /// guaranteed to be insertion order.
    /// </summary>
    public class RpcStruct : RpcType, IEnumerable<KeyValuePair<string, RpcType>>
    {
        /// <summary>
        /// Keys use the default string comparer, so names are case-sensitive, and a null name
        /// throws on add or lookup.
        /// </summary>
        readonly Dictionary<string, RpcType> m_Members;

        public RpcStruct()
            : base(RpcTypeId.E_STRUCT)
        {
            m_Members = new Dictionary<string, RpcType>();
        }

        public void AddMember(string memberName, RpcType value)
        {
            // A duplicate name throws rather than replacing the existing member.
            m_Members.Add(memberName, value);
        }

        /// <summary>
        /// Each typed overload goes through the RpcType overload, so it also throws on a duplicate
        /// name.
        /// </summary>
        public void AddMember(string memberName, long value)
        {
            AddMember(memberName, new RpcLong(value));
        }

        public void AddMember(string memberName, double value)
        {
            AddMember(memberName, new RpcDouble(value));
        }

        public void AddMember(string memberName, bool value)
        {
            AddMember(memberName, new RpcBool(value));
        }

        public void AddMember(string memberName, string value)
        {
            AddMember(memberName, new RpcString(value));
        }

        public void AddMember(string memberName, DateTime value)
        {
            AddMember(memberName, new RpcDateTime(value));
        }

        public void AddMember(string memberName, byte[] data)
        {
            AddMember(memberName, new RpcBinaryData(data));
        }

        public int GetMembersCount()
        {
            return m_Members.Count;
        }

        public bool ExistMember(string memberName)
        {
            return m_Members.ContainsKey(memberName);
        }

        /// <summary>
        /// Missing members give null here and from the indexer; the overload below returns a chosen
        /// default instead.
        /// </summary>
        public RpcType GetMember(string memberName)
        {
            // TryGetValue leaves result as null when the name is missing, and that null is what
            // the method returns.
            m_Members.TryGetValue(memberName, out var result);
            return result;
        }

        public RpcType GetMember(string memberName, RpcType defaultValue)
        {
            // A member that exists but holds null returns null here, not defaultValue, because
            // only absence selects the default.
            if (!m_Members.TryGetValue(memberName, out var result))
            {
                return defaultValue;
            }
            return result;
        }

        public RpcType this[string memberName]
        {
            get
            {
                // The indexer has no setter and the class has no remove method, so a member cannot
                // be replaced or dropped once added.
                m_Members.TryGetValue(memberName, out var result);
                return result;
            }
        }

        public IEnumerator<KeyValuePair<string, RpcType>> GetEnumerator()
        {
            return m_Members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Members.GetEnumerator();
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            var result = String.Empty;

            if (jsonFormat)
            {
                result += prefix + '{';
                // Keys are quoted but not escaped, and members are joined as "key": value on one
                // line.
                result += string.Join(", ", m_Members.Select(m => "\"" + m.Key + "\": " + m.Value.DebugToString(prefix, jsonFormat)));
                result += '}';
            }
            else
            {
                result = prefix + "struct {";
                // With no members the dump stays on one line, e.g. prefix "" gives "struct {}"
                // plus a newline.
                if (m_Members.Count > 0)
                {
                    result += Environment.NewLine;
                    foreach (KeyValuePair<string, RpcType> value in m_Members)
                    {
                        // For prefix "" and a member count = 5 this line starts with a tab, then
                        // "count = ", and the scalar's own dump ends the line.
                        result += prefix + '\t' + value.Key + " = ";
                        // Same layout as the array dump: containers go on a new, deeper-indented
                        // line, scalars follow "=" directly.
                        switch (value.Value.TypeId)
                        {
                            case RpcTypeId.E_ARRAY:
                            case RpcTypeId.E_STRUCT:
                                result += "\n";
                                result += value.Value.DebugToString(prefix + "\t\t");
                                break;
                            default:
                                result += value.Value.DebugToString("");
                                break;
                        }
                    }
                }

                // The closing brace takes the caller's prefix so it lines up with the "struct {"
                // line.
                result += prefix + "}\n";
            }
            return result;
        }
    }
}
