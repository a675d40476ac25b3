using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Brarovo.Front.CaterBookPlugin
{
    internal static class ExtensionXML
    {

        /// <summary>
        /// Serializes with the runtime type, so a derived instance writes its own fields. A null
        /// instance throws NullReferenceException at GetType.
        /// </summary>
        public static string XmlSerializeToString(this object objectInstance)
        {
            var serializer = new XmlSerializer(objectInstance.GetType());
            var sb = new StringBuilder();

            using (TextWriter writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, objectInstance);
            }

            return sb.ToString();
        }

        public static T XmlDeserializeFromString<T>(this string objectData)
        {
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        /// <summary>
        /// Throws InvalidOperationException when the text is not valid XML for the given type.
        /// </summary>
        public static object XmlDeserializeFromString(this string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);
            object result;

            using (TextReader reader = new StringReader(objectData))
            {
                result = serializer.Deserialize(reader);
            }

            return result;
        }


    }
}
