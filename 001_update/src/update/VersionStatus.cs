/*
 * XmlSerializer attributes map a versionstatus document of release elements, each with version
 * attributes, comma-joined tags and a list of file or assembly components.
 */
using System;
using System.Xml.Serialization;

namespace Ixrodor.Versioning;

public enum ReleaseType
{
	latest,
	stable,
	development
}

[XmlRoot("versionstatus")]
public class VersionStatus
{
	/// <summary>
	/// Each release element sits directly under the root, with no wrapping element.
	/// </summary>
	[XmlElement("release")]
	public ReleaseInfo[] Releases;
}

[XmlType("release")]
public class ReleaseInfo
{
	[XmlAttribute("version")]
	public string Version;

	[XmlAttribute("platformVersion")]
	public string PlatformVersion = "4.0";

	[XmlAttribute("strictVersion")]
	public string StrictVersion;

	[XmlAttribute("tags")]
	public string _tags;

	[XmlIgnore]
	public string[] Tags
	{
		get
		{
			return _tags.Split(',');
		}
		set
		{
			_tags = string.Join(",", value);
		}
	}

	[XmlAttribute("downloadUrl")]
	public string DownloadFilePath;

	[XmlAttribute("announceUrl")]
	public string AnnouncePagePath;

	/// <summary>
	/// The element name picks the type, so an assembly entry is read back as an AssemblyComponent.
	/// </summary>
	[XmlArray("components")]
	[XmlArrayItem("file", typeof(FileComponent))]
	[XmlArrayItem("assembly", typeof(AssemblyComponent))]
	public FileComponent[] Components;
}
