/*
 * Extends a file entry with assembly identity; the public key byte array is written as a base64
 * attribute.
 */
using System.Xml.Serialization;

namespace Ixrodor.Versioning;

[XmlType("assembly")]
public class AssemblyComponent : FileComponent
{
	[XmlAttribute("assemblyName")]
	public string AssemblyName;

	[XmlAttribute("assemblyVersion")]
	public string AssemblyVersion;

	[XmlAttribute("publicKey")]
	public byte[] PublicKey;
}
