/*
 * Json.NET contract resolver that caps string properties on read: every property declared as
 * string gets a value provider whose SetValue truncates to a limit, while GetValue passes values
 * through, so only deserialization shortens text. The limit comes from a DataAnnotations MaxLength
 * attribute, where a negative Length means no limit, or else from DefaultMaxLength.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq.Mapping;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.FiskalyService
{
    public class StringTruncatingPropertyResolver : DefaultContractResolver
    {
        public int DefaultMaxLength { get; private set; }

        public StringTruncatingPropertyResolver(int defaultMaxLength)
        {
            DefaultMaxLength = defaultMaxLength;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = base.CreateProperties(type, memberSerialization);
            foreach (var stringProp in props.Where(p => p.PropertyType == typeof(string)))
            {
                var maxLength = stringProp.AttributeProvider.GetAttributes(inherit: true)
                    .OfType<System.ComponentModel.DataAnnotations.MaxLengthAttribute>()
                    .FirstOrDefault();
                // Example: MaxLength(5) with input "ABCDEFGH" stores "ABCDE"; with no attribute
                // and a default of 10, up to 10 characters are kept.
                var finalSize = (maxLength != null) ? (maxLength.Length < 0 ? int.MaxValue : maxLength.Length) : DefaultMaxLength;
                stringProp.ValueProvider = new StringTruncatingValueProvider(stringProp.ValueProvider, finalSize);
            }
            return props;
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

            public object GetValue(object target)
            {
                return InnerValueProvider.GetValue(target);
            }

            public void SetValue(object target, object value)
            {
                string s = (string)value;
                // Null values and strings within the limit pass through unchanged.
                if (s != null && s.Length > MaxLength)
                    s = s.Substring(0, MaxLength);
                InnerValueProvider.SetValue(target, s);
            }
        }
    }
}
