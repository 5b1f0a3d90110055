/*
 * Defers deserializing a payload into a flex value until a member is first read, then caches it
 * and forwards every IFlexObject member to it.
 */
using System;
using Newtonsoft.Json;
using V.DB.Payload;

namespace V.DB
{
    [System.Diagnostics.DebuggerDisplay("{Type} - {GetDebugDisplay(),nq}")]
    public class FlexLazy : IFlexObject
    {
        IPayload _payload;
        IFlexObject _target;

        public FlexLazy(IPayload payload)
        {
            _payload = payload;
        }

        public IFlexObject Flex
        {
            get
            {
                // The result is cached after the first call; if deserialization yields null, the
                // payload is read again on the next access.
                if (_target == null)
                    _target = _payload.Deserialize<IFlexObject>();

                return _target;
            }
        }


        public FlexObjectTypes Type => this.Flex.Type;

        public bool IsEmpty => this.Flex.IsEmpty;

        public T Convert<T>()
        {
            return this.Flex.Convert<T>();
        }

        public object Convert(Type type)
        {
            return this.Flex.Convert(type);
        }

        public int GetCount()
        {
            return this.Flex.GetCount();
        }

        public object GetValue()
        {
            return this.Flex.GetValue();
        }

        /// <summary>
        /// Hands back the deserialized value's own SafeRef result rather than this wrapper.
        /// </summary>
        public IFlexObject SafeRef()
        {
            return this.Flex.SafeRef();
        }

        public string ToJSON(Formatting indented = Formatting.None)
        {
            return this.Flex.ToJSON(indented);
        }


        /// <summary>
        /// Only wraps the payload; nothing is deserialized until a member is used.
        /// </summary>
        internal static IFlexObject FromPayload(IPayload payload)
        {
            return new FlexLazy(payload);
        }
    }
}
