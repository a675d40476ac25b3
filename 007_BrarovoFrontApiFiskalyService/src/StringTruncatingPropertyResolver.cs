/*
 * A Json.NET contract resolver that limits string lengths on deserialization. Every string
 * property's value provider is wrapped, so a value longer than its limit is cut before it is
 * stored. Reading values for serialization passes through unchanged. The limit comes from a
 * MaxLengthAttribute on the property, otherwise from DefaultMaxLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;


namespace Brarovo.Front.Api.FiskalyService
{
    public class StringTruncatingPropertyResolver : DefaultContractResolver
    {
        public int DefaultMaxLength { get; private set; }

        public StringTruncatingPropertyResolver(int defaultMaxLength) : base()
        {
            DefaultMaxLength = defaultMaxLength;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);

            // Only apply this logic to properties of JSON serializable classes with type string.
            foreach (JsonProperty property in properties.Where(p => p.PropertyType == typeof(string)))
            {
                var maxLengthAttribute = property.AttributeProvider.GetAttributes(inherit: true).OfType<System.ComponentModel.DataAnnotations.MaxLengthAttribute>().FirstOrDefault();
                // A negative attribute length, such as the -1 that a parameterless MaxLength sets,
                // means no limit. For example, with [MaxLength(10)] an incoming twelve-character
                // string keeps its first ten characters.
                int maxLength = maxLengthAttribute != null ? (maxLengthAttribute.Length < 0 ? int.MaxValue : maxLengthAttribute.Length) : DefaultMaxLength;
                property.ValueProvider = new StringTruncatingValueProvider(property.ValueProvider, maxLength);
            }

            return properties;
        }

        private class StringTruncatingValueProvider : IValueProvider
        {
            private IValueProvider InnerValueProvider { get; set; }

            private int MaxLength { get; set; }

            public StringTruncatingValueProvider(IValueProvider innerValueProvider, int maxLength)
            {
                InnerValueProvider = innerValueProvider;
                MaxLength = maxLength;
            }

            /// <summary>
            /// No truncation happens on this path, so serialized output keeps its full length.
            /// </summary>
            public object GetValue(object target)
			{
                return InnerValueProvider.GetValue(target);
            }

            /// <summary>
            /// Null passes through untouched; values at or under the limit are stored as they are.
            /// </summary>
            public void SetValue(object target, object value)
            {
                var actualValue = (string)value;
                if (actualValue != null && actualValue.Length > MaxLength)
                    actualValue = actualValue.Substring(0, MaxLength);
                InnerValueProvider.SetValue(target, actualValue);
            }
        }
    }
}
