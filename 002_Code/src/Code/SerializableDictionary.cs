/*
 * Adds XML serialization to a Dictionary by writing each pair as an item element holding key and
 * value elements. The contents of those elements come from one XmlSerializer per key type and one
 * per value type. The serializers are static, so each closed generic type shares them across all
 * its instances. ReadXml expects exactly the layout that WriteXml produces.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Ixrodor
{
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue>
		: Dictionary<TKey, TValue>, IXmlSerializable
	{
		static readonly XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
		static readonly XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

		public SerializableDictionary()
		{
		}

		public SerializableDictionary(IEqualityComparer<TKey> comparer)
			: base(comparer)
		{
		}

		public XmlSchema GetSchema()
		{
			// IXmlSerializable requires this member, and returning null is the accepted value when
			// no schema is provided.
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				// Consumes the self-closing wrapper so the caller's reader is positioned past it,
				// leaving the dictionary unchanged.
				reader.Read();
				return;
			}

			reader.ReadStartElement();

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				reader.ReadStartElement("item");

				var key = ReadElement<TKey>("key", reader, keySerializer);
				var value = ReadElement<TValue>("value", reader, valueSerializer);

				reader.ReadEndElement();
				// Skips whitespace between items so the loop test sees the next item or the
				// closing wrapper.
				reader.MoveToContent();

				// Add throws if the XML repeats a key, or if it already exists in this instance.
				this.Add(key, value);
			}

			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			// Only the items are written; the enclosing element is written by the caller's
			// serializer.
			foreach (var pair in this)
			{
				writer.WriteStartElement("item");
				WriteElement("key", writer, keySerializer, pair.Key);
				WriteElement("value", writer, valueSerializer, pair.Value);
				writer.WriteEndElement();
			}
		}

		static T ReadElement<T>(string name, XmlReader reader, XmlSerializer serializer)
		{
			reader.ReadStartElement(name);
			var obj = (T)serializer.Deserialize(reader);
			reader.ReadEndElement();
			return obj;
		}

		static void WriteElement<T>(string name, XmlWriter writer, XmlSerializer serializer, T value)
		{
			writer.WriteStartElement(name);
			serializer.Serialize(writer, value);
			writer.WriteEndElement();
		}
	}
}
