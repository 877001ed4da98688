/*
 * Maps a component's name and byte size to attributes of a file element.
 */
using System.Xml.Serialization;

namespace Ixrodor.Versioning;

[XmlType("file")]
public class FileComponent
{
	[XmlAttribute("fileName")]
	public string FileName;

	[XmlAttribute("fileSize")]
	public long FileSize;
}
