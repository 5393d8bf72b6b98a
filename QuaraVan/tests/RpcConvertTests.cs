/*
 * Checks RpcConvert's mapping between [DataMember] classes and RPC values. Serializing turns
 * objects into structs keyed by the attribute's Name or the property name. Deserializing reads
 * back from an RpcCallResult wrapped by RoundTrip. Item records whether its Init ran with a name
 * set, and Order's Shape uses a ConditionalTypeDescriptor to choose Circle from the struct's kind
 * member. Other tests cover default-value handling, single values wrapped into collections,
 * mismatched types and unsupported input.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraVan.Attributes;
using QuaraVan.Rpc.Types;
using QuaraVan.Utils;
using Xunit;

namespace QuaraVan.Tests
{
    public class RpcConvertTests
    {
        /// <summary>
        /// Init runs after deserialization. Initialized is true only when Name was filled in by
        /// then.
        /// </summary>
        public class Item : IInitializableMember
        {
            [DataMember(Name = "id")] public long Id { get; set; }
            /// <summary>
            /// The attribute sets no Name, so the struct key is the property name "Name", as
            /// asserted below.
            /// </summary>
            [DataMember] public string Name { get; set; }
            [DataMember(EmitDefaultValue = false)] public string Note { get; set; }
            public bool Initialized { get; private set; }
            public void Init() => Initialized = Name != null;
        }

        public class Shape
        {
            [DataMember(Name = "kind")] public string Kind { get; set; }
        }

        public class Circle : Shape
        {
            [DataMember(Name = "radius")] public double Radius { get; set; }
        }

        public class Order
        {
            [DataMember(Name = "items")] public List<Item> Items { get; set; }
            /// <summary>
            /// A circle is created when the struct's kind member equals "circle"; for any other
            /// kind the declared Shape is created.
            /// </summary>
            [DataMember(Name = "shape")]
            [ConditionalTypeDescriptor(RpcMemberName = "kind", Value = "circle", CreateType = typeof(Circle))]
            public Shape Shape { get; set; }
            [DataMember(Name = "codes")] public byte[] Codes { get; set; }
            [DataMember(Name = "tags")] public string[] Tags { get; set; }
        }

        /// <summary>
        /// Deserialize reads from a call result, so the value is wrapped in a 200 result with no
        /// error.
        /// </summary>
        static T RoundTrip<T>(RpcType value) where T : new() => RpcConvert.Deserialize<T>(new RpcCallResult(200, null, false, value));

        [Fact]
        public void DataMemberClassesGoThroughStructsAndBack()
        {
            var order = new Order
            {
                Items = new List<Item> { new Item { Id = 7, Name = "pen" } },
                Shape = new Circle { Kind = "circle", Radius = 2 },
                Codes = new byte[] { 1, 2 },
                Tags = new[] { "a", "b" },
            };

            var rpc = RpcConvert.Serialize(order).GetAsStruct();
            var item = rpc["items"].GetAsArray()[0].GetAsStruct();
            Assert.Equal(7L, (long) item["id"]);
            Assert.Equal("pen", (string) item["Name"]);
            // A null Note still appears as an E_NULL member under the default handling, despite
            // EmitDefaultValue = false.
            Assert.Equal(RpcTypeId.E_NULL, item["Note"].TypeId);
            // byte[] becomes binary data rather than an array, while string[] becomes an array.
            Assert.Equal(RpcTypeId.E_BINARY_DATA, rpc["codes"].TypeId);

            var back = RoundTrip<Order>(rpc);
            Assert.Equal("pen", back.Items[0].Name);
            Assert.True(back.Items[0].Initialized);
            Assert.Equal(2, Assert.IsType<Circle>(back.Shape).Radius);
            Assert.Equal(new byte[] { 1, 2 }, back.Codes);
            Assert.Equal(new[] { "a", "b" }, back.Tags);
        }

        [Fact]
        public void DefaultValueHandlingDropsDefaults()
        {
            var item = new Item();
            // A new Item has only default values, so Ignore leaves zero members.
            Assert.Equal(0, RpcConvert.Serialize(item, RpcDefaultValueHandling.Ignore).GetAsStruct().GetMembersCount());
            // This mode keeps id even at 0, but drops Note, whose attribute sets EmitDefaultValue
            // to false.
            var emitted = RpcConvert.Serialize(item, RpcDefaultValueHandling.EmitDefaultValuesOnly).GetAsStruct();
            Assert.True(emitted.ExistMember("id"));
            Assert.False(emitted.ExistMember("Note"));
        }

        [Fact]
        public void SingleValuesWrapAndMismatchesGiveDefaults()
        {
            var shape = new RpcStruct();
            shape.AddMember("kind", "square");
            var rpc = new RpcStruct();
            // A single struct where a list is expected becomes a list of one. It has no Name, so
            // its Initialized stays false.
            rpc.AddMember("items", new RpcStruct());
            rpc.AddMember("shape", shape);
            // A single string becomes a one-element array, and an RpcNull for codes leaves it
            // null.
            rpc.AddMember("tags", "only");
            rpc.AddMember("codes", new RpcNull());

            var order = RoundTrip<Order>(rpc);
            Assert.Single(order.Items);
            Assert.False(order.Items[0].Initialized);
            Assert.IsType<Shape>(order.Shape);
            Assert.Equal(new[] { "only" }, order.Tags);
            Assert.Null(order.Codes);
            // A null value gives a null object, and a decimal cannot be serialized.
            Assert.Null(RpcConvert.Deserialize<Order>(new RpcCallResult(200, null, false, null)));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => RpcConvert.Serialize(1.5m));
        }
    }
}
