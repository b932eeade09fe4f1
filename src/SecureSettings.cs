/*
 * Holds a set of settings together with an RSA provider and a lazily produced key and IV, and
 * converts them to and from XML. The Description and Level setters discard the cached key and IV,
 * and Description also replaces the RSA provider, so the next read of Key or Iv calls
 * KeyLoader.GenerateKeyAndIv. ToXml and LoadXml wrap WriteElements and ReadElements, which share
 * one element vocabulary. Writing reads Key and Iv through their getters, so serializing can
 * trigger generation, while reading assigns fields directly and bypasses the setters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class SecureSettings
{
	private string title;

	private string description;

	private int level;

	private bool isEnabled;

	private ViewMode mode;

	private bool isDefault;

	private RSACryptoServiceProvider rsaProvider;

	/// <summary>
	/// Null means not yet produced; the Description and Level setters reset it to null.
	/// </summary>
	private byte[] key;

	private byte[] iv;

	public string Title
	{
		get
		{
			return title;
		}
		set
		{
			title = value;
		}
	}

	public string Description
	{
		get
		{
			return description;
		}
		set
		{
			// Only a real change resets state: assigning the same text keeps the current provider,
			// key and IV.
			if (value != description)
			{
				description = value;
				rsaProvider = RsaXmlHelper.CreateRsaProvider();
				key = null;
				iv = null;
			}
		}
	}

	public int Level
	{
		get
		{
			return level;
		}
		set
		{
			// For example, 32 throws, while 64 and 16384 are both accepted.
			if (value < 64 || value > 16384)
			{
				throw new ArgumentOutOfRangeException("value", $"Only key lengths between 64 and 16384 bits supported, key length {value} was set");
			}
			// An equal value returns before clearing, so the cached key and IV survive.
			if (value == level)
			{
				return;
			}
			key = null;
			iv = null;
			level = value;
		}
	}

	public ViewMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			mode = value;
		}
	}

	public bool IsEnabled
	{
		get
		{
			return isEnabled;
		}
		set
		{
			isEnabled = value;
		}
	}

	public bool IsDefault
	{
		get
		{
			return isDefault;
		}
		set
		{
			isDefault = value;
		}
	}

	public int DefaultCode
	{
		get
		{
			// When not default this returns 1024, otherwise 2096; the constructor sets isDefault
			// to true, so a new instance returns 2096.
			if (!isDefault)
			{
				return 1024;
			}
			return 2096;
		}
	}

	internal RSACryptoServiceProvider RsaProvider => rsaProvider;

	internal byte[] Key
	{
		get
		{
			// A null key is loaded on demand by KeyLoader.GenerateKeyAndIv, which fills this
			// field.
			if (key == null)
			{
				KeyLoader.GenerateKeyAndIv(this);
			}
			return key;
		}
		set
		{
			key = value;
		}
	}

	internal byte[] Iv
	{
		get
		{
			// Uses the same lazy load as Key, so reading either one while it is null triggers
			// generation.
			if (iv == null)
			{
				KeyLoader.GenerateKeyAndIv(this);
			}
			return iv;
		}
		set
		{
			iv = value;
		}
	}

	public virtual void LoadXml(string xml)
	{
		XmlTextReader xmlReader = new XmlTextReader(xml, XmlNodeType.Document, null);
		// DTDs are refused, so input containing a DOCTYPE makes reading throw.
		xmlReader.DtdProcessing = DtdProcessing.Prohibit;
		ReadElements(xmlReader);
		xmlReader.Close();
	}

	public virtual string ToXml(bool includeUserInfo)
	{
		StringWriter stringWriter = new StringWriter();
		XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
		WriteElements(xmlTextWriter, includeUserInfo);
		xmlTextWriter.Close();
		string result = stringWriter.ToString();
		stringWriter.Close();
		return result;
	}

	public virtual void ReadElements(XmlReader reader)
	{
		// Consumes the root element whatever its name, then reads children in any order until the
		// closing tag. A child with an unlisted name throws, and an absent child leaves its field
		// unchanged.
		reader.ReadStartElement();
		while (reader.IsStartElement())
		{
			switch (reader.Name)
			{
			case "PublicKeyOnly":
				title = reader.ReadElementString();
				break;
			case "KeyExchangeAlgorithm":
				description = reader.ReadElementString();
				break;
			case "RsaKeyValue":
				RsaXmlHelper.ReadRsaKey(rsaProvider, reader, "RsaKeyValue");
				break;
			case "Rsa_P":
				key = RsaXmlHelper.ReadNamedBase64Element(reader, "Rsa_P");
				break;
			case "Rsa_Q":
				iv = RsaXmlHelper.ReadNamedBase64Element(reader, "Rsa_Q");
				break;
			case "KeySize":
				// Assigned straight to the field, so Level's 64 to 16384 check and its key reset
				// are not applied to loaded values.
				level = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
				break;
			case "UseExportKeys":
				isEnabled = bool.Parse(reader.ReadElementString());
				break;
			case "KeyStorage":
				mode = Enum.Parse<ViewMode>(reader.ReadElementString());
				break;
			case "LongerKeys":
				isDefault = bool.Parse(reader.ReadElementString());
				break;
			default:
				throw new InvalidOperationException(string.Format("Unknown element '{0}'.", reader.Name));
			}
		}
		reader.ReadEndElement();
	}

	public virtual void WriteElements(XmlWriter writer, bool includeUserInfo)
	{
		writer.WriteStartElement("UserConfiguration");
		writer.WriteElementString("PublicKeyOnly", Title);
		// Without user info the Description element is left out, and the same flag is passed to
		// the RSA key writer.
		if (includeUserInfo)
		{
			writer.WriteElementString("KeyExchangeAlgorithm", Description);
		}
		RsaXmlHelper.WriteRsaKey(RsaProvider, writer, "RsaKeyValue", includeUserInfo);
		writer.WriteElementString("KeySize", Level.ToString(CultureInfo.InvariantCulture));
		writer.WriteElementString("Rsa_P", Convert.ToBase64String(Key));
		writer.WriteElementString("Rsa_Q", Convert.ToBase64String(Iv));
		// UseExportKeys is written only when true, KeyStorage only when not the enum default, and
		// LongerKeys only when false; on load, missing elements keep the instance's current
		// values.
		if (IsEnabled)
		{
			writer.WriteElementString("UseExportKeys", IsEnabled.ToString(CultureInfo.InvariantCulture));
		}
		if (Mode != default(ViewMode))
		{
			writer.WriteElementString("KeyStorage", Mode.ToString());
		}
		if (!IsDefault)
		{
			writer.WriteElementString("LongerKeys", IsDefault.ToString(CultureInfo.InvariantCulture));
		}
		writer.WriteEndElement();
	}

	public SecureSettings()
	{
		// Starts at the smallest level the setter allows; key and IV stay null until first read.
		level = 64;
		isDefault = true;
		rsaProvider = RsaXmlHelper.CreateRsaProvider();
	}
}
