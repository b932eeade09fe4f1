/*
 * Moves RSA keys, symmetric keys and key/value settings in and out of text form, and adds small
 * helpers for files, paths, tracing and hashing. The usual path starts with an RSA provider from
 * CreateRsaProvider. Its key is written to or read from XML as base-64 child elements, and the
 * same provider wraps a symmetric algorithm's Key and IV into one base-64 string. That algorithm,
 * once its Key and IV are set (for instance by UnwrapSymmetricKey), encrypts or decrypts settings
 * XML and strings. The only shared state is two static flags, which steer provider creation and
 * the handling of delete errors for every caller in the process.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class RsaXmlHelper
{
	/// <summary>
	/// Starts from a looked-up value; the LogDeleteErrors setter can change it later, and
	/// DeleteFileSafely reads it on each call.
	/// </summary>
	private static bool logDeleteErrors = ArithmeticHelper.sld(3) != 0;
	/// <summary>
	/// Starts from a looked-up value; CreateRsaProvider reads it on each call through
	/// UseCspProvider.
	/// </summary>
	private static bool useCspProvider = ArithmeticHelper.sld(0) != 0;

	public static bool LogDeleteErrors
	{
		get
		{
			return logDeleteErrors;
		}
		set
		{
			logDeleteErrors = value;
		}
	}

	public static bool UseCspProvider
	{
		get
		{
			return useCspProvider;
		}
		set
		{
			useCspProvider = value;
		}
	}

	/// <summary>
	/// Maps a string, or null, to one of a fixed set of decimal bucket names. The hash is reduced
	/// by the modulus before Math.Abs, so the value passed to Abs is always smaller in magnitude
	/// than the divisor. This keeps int.MinValue away from Math.Abs, which would throw on it. A
	/// null input does not hash; it takes a looked-up seed value, so every null lands in one fixed
	/// bucket.
	/// </summary>
	public static string ComputeBucketKey(string value)
	{
		int num;
		if (value != null)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		int num2 = ((num == 0) ? ComputeStringHash(value) : ArithmeticHelper.sld(0));
		num2 = Math.Abs(num2 % ArithmeticHelper.sld(25));
		return num2.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Copies text, skipping each character that occurs anywhere in characters. A null text returns
	/// null, but characters must not be null. Order is kept: stripping a set of "-" from "a-b-c"
	/// gives "abc".
	/// </summary>
	public static string StripCharacters(string text, string characters)
	{
		if (text == null)
		{
			return null;
		}
		StringBuilder stringBuilder = new StringBuilder();
		for (int j = ArithmeticHelper.sld(0); j < text.Length; j += ArithmeticHelper.sld(3))
		{
			char c = text[j];
			if (characters.IndexOf(c, ArithmeticHelper.sld(0)) < ArithmeticHelper.sld(0))
			{
				stringBuilder.Append(c);
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Reads the element at the reader's position and removes each character of a looked-up set
	/// from its text before base-64 decoding. Text that is still not valid base-64 after stripping
	/// makes Convert throw a FormatException.
	/// </summary>
	public static byte[] ReadBase64Element(XmlReader reader)
	{
		string base64String = reader.ReadElementString();
		return Convert.FromBase64String(StripCharacters(base64String, StringLookup.skx(6663)));
	}

	/// <summary>
	/// Same as ReadBase64Element, but ReadElementString also requires the element to have the given
	/// name.
	/// </summary>
	public static byte[] ReadNamedBase64Element(XmlReader reader, string elementName)
	{
		string base64String = reader.ReadElementString(elementName);
		return Convert.FromBase64String(StripCharacters(base64String, StringLookup.skx(6712)));
	}

	public static void WriteBase64Element(XmlWriter writer, string elementName, byte[] data)
	{
		writer.WriteElementString(elementName, Convert.ToBase64String(data));
	}

	/// <summary>
	/// Writes the modulus and the exponent, and adds the private CRT values and D only when
	/// includePrivateParameters is true. That flag also controls ExportParameters, so a key without
	/// private parts cannot be asked to export them. ReadRsaKey reads this layout back and accepts
	/// its children in any order.
	/// </summary>
	public static void WriteRsaKey(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateParameters)
	{
		RSAParameters rSAParameters = provider.ExportParameters(includePrivateParameters);
		writer.WriteStartElement(elementName);
		WriteBase64Element(writer, StringLookup.skx(6717), rSAParameters.Modulus);
		WriteBase64Element(writer, StringLookup.skx(6709), rSAParameters.Exponent);
		if (includePrivateParameters)
		{
			WriteBase64Element(writer, StringLookup.skx(6690), rSAParameters.P);
			WriteBase64Element(writer, StringLookup.skx(6746), rSAParameters.Q);
			WriteBase64Element(writer, StringLookup.skx(6695), rSAParameters.DP);
			WriteBase64Element(writer, StringLookup.skx(6688), rSAParameters.DQ);
			WriteBase64Element(writer, StringLookup.skx(6744), rSAParameters.InverseQ);
			WriteBase64Element(writer, StringLookup.skx(6737), rSAParameters.D);
		}
		writer.WriteEndElement();
	}

	/// <summary>
	/// Fills an RSAParameters from the named element's children and imports it only after the end
	/// tag, so a partly read key is never imported. Each child is routed by its name length, then
	/// by one character, and most routes then compare the whole name. Names of the shortest length
	/// are matched on their first character alone. Any child that no route accepts ends the loop
	/// with an InvalidOperationException naming it. A child that never appears leaves its field
	/// unset.
	/// </summary>
	public static void ReadRsaKey(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
	{
		RSAParameters parameters = default(RSAParameters);
		reader.ReadStartElement(elementName);
		while (reader.IsStartElement())
		{
			string text = reader.Name;
			if (text != null)
			{
				int length = text.Length;
				if (length <= ArithmeticHelper.sld(18))
				{
					if (length == ArithmeticHelper.sld(3))
					{
						char c = text[ArithmeticHelper.sld(0)];
						if (c == ArithmeticHelper.sld(15))
						{
							parameters.D = ReadBase64Element(reader);
							continue;
						}
						if (c == ArithmeticHelper.sld(13))
						{
							parameters.P = ReadBase64Element(reader);
							continue;
						}
						if (c == ArithmeticHelper.sld(28))
						{
							parameters.Q = ReadBase64Element(reader);
							continue;
						}
					}
					else if (length == ArithmeticHelper.sld(18))
					{
						char c = text[ArithmeticHelper.sld(3)];
						if (c == ArithmeticHelper.sld(13))
						{
							if (text == StringLookup.skx(6781))
							{
								parameters.DP = ReadBase64Element(reader);
								continue;
							}
						}
						else if (c == ArithmeticHelper.sld(28))
						{
							if (text == StringLookup.skx(6768))
							{
								parameters.DQ = ReadBase64Element(reader);
								continue;
							}
						}
					}
				}
				else if (length == ArithmeticHelper.sld(7))
				{
					if (text == StringLookup.skx(6743))
					{
						parameters.Modulus = ReadBase64Element(reader);
						continue;
					}
				}
				else if (length == ArithmeticHelper.sld(16))
				{
					char c = text[ArithmeticHelper.sld(0)];
					if (c == ArithmeticHelper.sld(27))
					{
						if (text == StringLookup.skx(6724))
						{
							parameters.InverseQ = ReadBase64Element(reader);
							continue;
						}
					}
					else if (c == ArithmeticHelper.sld(26))
					{
						if (text == StringLookup.skx(6735))
						{
							parameters.Exponent = ReadBase64Element(reader);
							continue;
						}
					}
				}
			}
			// This is reached only when no branch above hit a continue, whether from the length,
			// the character or the full-name test.
			string format = StringLookup.skx(6775);
			throw new InvalidOperationException(string.Format(format, reader.Name));
		}
		reader.ReadEndElement();
		provider.ImportParameters(parameters);
	}

	/// <summary>
	/// Formats each byte with a looked-up format string and puts a looked-up separator before each
	/// byte whose index is a nonzero multiple of the group size. No separator is added at the start
	/// or the end.
	/// </summary>
	public static string ToHexGrouped(byte[] data)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = ArithmeticHelper.sld(0); i < data.Length; i += ArithmeticHelper.sld(3))
		{
			if (i > ArithmeticHelper.sld(0) && i % ArithmeticHelper.sld(18) == 0)
			{
				stringBuilder.Append(StringLookup.skx(6547));
			}
			stringBuilder.Append(data[i].ToString(StringLookup.skx(6545), CultureInfo.InvariantCulture));
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Reverses ToHexGrouped. The separators are stripped first, and the remaining text must split
	/// evenly into fixed-width digit pairs, or a FormatException is thrown. A null input also ends
	/// in that FormatException, because StripCharacters returns null for it.
	/// </summary>
	public static byte[] ParseHexString(string hex)
	{
		string text = StripCharacters(hex, StringLookup.skx(6548));
		if (text == null || text.Length % ArithmeticHelper.sld(18) != 0)
		{
			throw new FormatException(StringLookup.skx(6542));
		}
		byte[] array = new byte[PassThrough(text.Length / ArithmeticHelper.sld(18))];
		int offset = ArithmeticHelper.sld(0);
		for (int index = ArithmeticHelper.sld(0); offset < text.Length; index += ArithmeticHelper.sld(3))
		{
			string hexString = text.Substring(offset, ArithmeticHelper.sld(18));
			array[index] = byte.Parse(hexString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			offset += ArithmeticHelper.sld(18);
		}
		return array;
	}

	/// <summary>
	/// Treats the bytes as a bit stream and emits one alphabet character for each fixed-width group
	/// of bits. bitPosition records where the next group starts within data[index]. There are three
	/// cases: the group runs into the next byte (its bits are OR'd in when that byte exists), ends
	/// exactly at the byte's end, or lies wholly inside the byte. A separator goes in after each
	/// full group of output characters, and one left at the very end is removed.
	/// </summary>
	public static string ToBase32(byte[] data)
	{
		StringBuilder stringBuilder = new StringBuilder();
		int bitPosition = ArithmeticHelper.sld(30);
		int index = ArithmeticHelper.sld(0);
		while (index < data.Length)
		{
			byte b;
			if (bitPosition > ArithmeticHelper.sld(16))
			{
				b = (byte)(data[index++] >> ((bitPosition - ArithmeticHelper.sld(30)) & ArithmeticHelper.sld(31)));
				if (index != data.Length)
				{
					b = (byte)(((byte)(data[index] << ((ArithmeticHelper.sld(32) - bitPosition) & ArithmeticHelper.sld(31))) >> ArithmeticHelper.sld(20)) | b);
				}
				bitPosition -= ArithmeticHelper.sld(20);
			}
			else if (bitPosition == ArithmeticHelper.sld(16))
			{
				b = (byte)(data[index++] >> ArithmeticHelper.sld(20));
				bitPosition -= ArithmeticHelper.sld(20);
			}
			else
			{
				b = (byte)((byte)(data[index] << ((ArithmeticHelper.sld(16) - bitPosition) & ArithmeticHelper.sld(31))) >> ArithmeticHelper.sld(20));
				bitPosition += ArithmeticHelper.sld(30);
			}
			stringBuilder.Append(StringLookup.skx(6581)[b]);
			// Measures the length as it would be after one more character, so the separator
			// follows a complete group rather than coming before one.
			int groupPosition = stringBuilder.Length + ArithmeticHelper.sld(3);
			if (groupPosition > ArithmeticHelper.sld(0) && groupPosition % ArithmeticHelper.sld(30) == 0)
			{
				stringBuilder.Append((char)ArithmeticHelper.sld(33));
			}
		}
		if (stringBuilder.Length > ArithmeticHelper.sld(0) && stringBuilder[stringBuilder.Length - ArithmeticHelper.sld(3)] == ArithmeticHelper.sld(33))
		{
			stringBuilder.Remove(stringBuilder.Length - ArithmeticHelper.sld(3), ArithmeticHelper.sld(3));
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Reverses ToBase32 after stripping a looked-up character set and upper-casing the text. The
	/// output length comes from the character count times bits per character, divided by bits per
	/// byte, with any remainder dropped. Very short input goes through the early branch, which
	/// packs only the first two characters into a single byte. Longer input goes through an
	/// accumulator: each output byte takes the low bits of buffer, and characters are then shifted
	/// in until enough bits are held or the text runs out.
	/// </summary>
	public static byte[] FromBase32(string text)
	{
		text = StripCharacters(text, StringLookup.skx(6602));
		text = text.ToUpper();
		int length = text.Length * ArithmeticHelper.sld(30) / ArithmeticHelper.sld(16);
		byte[] array = new byte[length];
		if (text.Length < ArithmeticHelper.sld(20))
		{
			array[ArithmeticHelper.sld(0)] = (byte)(StringLookup.skx(6604).IndexOf(text[ArithmeticHelper.sld(0)]) | StringLookup.skx(6604).IndexOf(text[ArithmeticHelper.sld(3)]) << ArithmeticHelper.sld(30));
			return array;
		}
		int buffer = StringLookup.skx(6604).IndexOf(text[ArithmeticHelper.sld(0)]) | StringLookup.skx(6604).IndexOf(text[ArithmeticHelper.sld(3)]) << ArithmeticHelper.sld(30);
		int bitCount = ArithmeticHelper.sld(23);
		int charIndex = ArithmeticHelper.sld(18);
		for (int i = ArithmeticHelper.sld(0); i < array.Length; i += ArithmeticHelper.sld(3))
		{
			array[i] = (byte)buffer;
			buffer = buffer >> ArithmeticHelper.sld(16);
			bitCount -= ArithmeticHelper.sld(16);
			while (bitCount < ArithmeticHelper.sld(16) && charIndex < text.Length)
			{
				// Each new character's value is placed above the bits already held, so the stream
				// order matches the encoder's.
				buffer = buffer | StringLookup.skx(6604).IndexOf(text[charIndex++]) << (bitCount & ArithmeticHelper.sld(31));
				bitCount += ArithmeticHelper.sld(30);
			}
		}
		return array;
	}

	/// <summary>
	/// One mode value selects the base-32 form; every other value falls through to grouped hex.
	/// DecodeBytes uses the same test, so each mode round-trips.
	/// </summary>
	public static string EncodeBytes(byte[] data, ViewMode mode)
	{
		if ((int)mode == ArithmeticHelper.sld(3))
		{
			return ToBase32(data);
		}
		return ToHexGrouped(data);
	}

	public static byte[] DecodeBytes(string text, ViewMode mode)
	{
		if ((int)mode == ArithmeticHelper.sld(3))
		{
			return FromBase32(text);
		}
		return ParseHexString(text);
	}

	/// <summary>
	/// Unless UseCspProvider is set, tries a plain provider of the looked-up key size and swallows
	/// any failure. If that was skipped or failed, it falls back to a machine-key-store CSP of the
	/// same size, which is allowed only on Windows. Elsewhere the fallback throws
	/// InvalidOperationException instead.
	/// </summary>
	public static RSACryptoServiceProvider CreateRsaProvider()
	{
		RSACryptoServiceProvider rSACryptoServiceProvider = null;
		if (!UseCspProvider)
		{
			try
			{
				rSACryptoServiceProvider = new RSACryptoServiceProvider(ArithmeticHelper.sld(34));
			}
			catch
			{
			}
		}
		if (rSACryptoServiceProvider == null)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				throw new InvalidOperationException(StringLookup.skx(6637));
			}
			CspParameters cspParameters = new CspParameters();
			cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
			rSACryptoServiceProvider = new RSACryptoServiceProvider(ArithmeticHelper.sld(34), cspParameters);
		}
		return rSACryptoServiceProvider;
	}

	/// <summary>
	/// Hashes with SHA-1 and signs the hash. VerifyData hashes the same way, so a signature checks
	/// out only against the exact same bytes.
	/// </summary>
	public static byte[] SignData(RSACryptoServiceProvider provider, byte[] data)
	{
		SHA1 sHA = SHA1.Create();
		byte[] rgbHash = sHA.ComputeHash(data);
		return provider.SignHash(rgbHash, null);
	}

	public static bool VerifyData(RSACryptoServiceProvider provider, byte[] data, byte[] signature)
	{
		SHA1 sHA = SHA1.Create();
		byte[] rgbHash = sHA.ComputeHash(data);
		return provider.VerifyHash(rgbHash, null, signature);
	}

	/// <summary>
	/// Encrypts Key and IV separately with the RSA key and lays them out as length, key, length,
	/// IV. The whole layout is returned as base-64. The length prefixes come from BitConverter, so
	/// they follow the machine's byte order. UnwrapSymmetricKey reads this layout in the same order
	/// and uses the same padding flag.
	/// </summary>
	public static string WrapSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm)
	{
		MemoryStream memoryStream = new MemoryStream();
		byte[] encryptedKey = provider.Encrypt(algorithm.Key, ArithmeticHelper.sld(0) != 0);
		byte[] encryptedIV = provider.Encrypt(algorithm.IV, ArithmeticHelper.sld(0) != 0);
		int keyLength = encryptedKey.Length;
		int ivLength = encryptedIV.Length;
		memoryStream.Write(BitConverter.GetBytes(keyLength), ArithmeticHelper.sld(0), ArithmeticHelper.sld(19));
		memoryStream.Write(encryptedKey, ArithmeticHelper.sld(0), encryptedKey.Length);
		memoryStream.Write(BitConverter.GetBytes(ivLength), ArithmeticHelper.sld(0), ArithmeticHelper.sld(19));
		memoryStream.Write(encryptedIV, ArithmeticHelper.sld(0), encryptedIV.Length);
		memoryStream.Flush();
		return Convert.ToBase64String(memoryStream.ToArray());
	}

	/// <summary>
	/// Reads the layout from WrapSymmetricKey and sets the algorithm's Key and IV. Both values must
	/// decrypt, so the provider has to hold the private half of the key used to wrap them.
	/// </summary>
	public static void UnwrapSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm, string wrappedKey)
	{
		byte[] buffer = Convert.FromBase64String(wrappedKey);
		MemoryStream memoryStream = new MemoryStream(buffer);
		byte[] lengthBytes = new byte[ArithmeticHelper.sld(19)];
		memoryStream.Read(lengthBytes, ArithmeticHelper.sld(0), ArithmeticHelper.sld(19));
		int keyLength = BitConverter.ToInt32(lengthBytes, ArithmeticHelper.sld(0));
		byte[] encryptedKey = new byte[keyLength];
		memoryStream.Read(encryptedKey, ArithmeticHelper.sld(0), keyLength);
		memoryStream.Read(lengthBytes, ArithmeticHelper.sld(0), ArithmeticHelper.sld(19));
		int ivLength = BitConverter.ToInt32(lengthBytes, ArithmeticHelper.sld(0));
		byte[] encryptedIV = new byte[ivLength];
		memoryStream.Read(encryptedIV, ArithmeticHelper.sld(0), encryptedIV.Length);
		algorithm.Key = provider.Decrypt(encryptedKey, ArithmeticHelper.sld(0) != 0);
		algorithm.IV = provider.Decrypt(encryptedIV, ArithmeticHelper.sld(0) != 0);
	}

	/// <summary>
	/// Writes each hashtable entry as an element, named by its key's ToString and holding its
	/// value's ToString, under one root element. The XML goes straight through the encryptor.
	/// Hashtable order is unspecified, so element order can differ from run to run. The writer and
	/// the crypto stream must be closed before ToArray, or the final padded block is not yet in
	/// memoryStream.
	/// </summary>
	public static byte[] EncryptSettingsXml(SymmetricAlgorithm algorithm, Hashtable settings)
	{
		MemoryStream memoryStream = new MemoryStream();
		CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
		XmlTextWriter xmlTextWriter = new XmlTextWriter(cryptoStream, Encoding.UTF8);
		xmlTextWriter.WriteStartElement(StringLookup.skx(6457));
		IDictionaryEnumerator enumerator = settings.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				DictionaryEntry entry = (DictionaryEntry)enumerator.Current;
				xmlTextWriter.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
			}
		}
		finally
		{
			IDisposable disposable = enumerator as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		xmlTextWriter.WriteEndElement();
		xmlTextWriter.Close();
		cryptoStream.Close();
		memoryStream.Flush();
		return memoryStream.ToArray();
	}

	/// <summary>
	/// Reads a root element and stores each child's text under its element name. A repeated name
	/// keeps the last value. A child holding nested elements makes ReadElementString throw. The
	/// algorithm needs the same Key and IV that were used by EncryptSettingsXml.
	/// </summary>
	public static Hashtable DecryptSettingsXml(SymmetricAlgorithm algorithm, byte[] data)
	{
		Hashtable hashtable = new Hashtable();
		using (MemoryStream memoryStream = new MemoryStream(data))
		{
			using (CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
			{
				using (XmlTextReader xmlTextReader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
				{
					xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
					xmlTextReader.ReadStartElement(StringLookup.skx(6448));
					while (xmlTextReader.IsStartElement())
					{
						hashtable[xmlTextReader.Name] = xmlTextReader.ReadElementString();
					}
					xmlTextReader.ReadEndElement();
				}
			}
		}
		return hashtable;
	}

	/// <summary>
	/// Encrypts the UTF-8 bytes in one TransformFinalBlock call, using a new encryptor each time.
	/// DecryptString reverses it with a decryptor from the same algorithm state.
	/// </summary>
	public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		return algorithm.CreateEncryptor().TransformFinalBlock(bytes, ArithmeticHelper.sld(0), bytes.Length);
	}

	public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
	{
		byte[] bytes = algorithm.CreateDecryptor().TransformFinalBlock(data, ArithmeticHelper.sld(0), data.Length);
		return Encoding.UTF8.GetString(bytes);
	}

	[Obsolete("BinaryFormatter is obsolete on .net 5")]
	internal static string ReadEmbeddedSetting(Assembly assembly, Type type)
	{
		string result = null;
		string assemblyName = assembly.GetName().Name;
		string resourceName = assemblyName + StringLookup.skx(6443);
		Stream stream = assembly.GetManifestResourceStream(resourceName);
		if (stream == null)
		{
			resourceName = assemblyName + StringLookup.skx(6437);
			stream = assembly.GetManifestResourceStream(resourceName);
		}
		if (stream == null)
		{
			return result;
		}
		using Stream resourceStream = stream;
		IFormatter formatter = new BinaryFormatter();
		if (formatter.Deserialize(stream) is object[] array)
		{
			if (array[ArithmeticHelper.sld(3)] is Hashtable hashtable)
			{
				IDictionaryEnumerator enumerator = hashtable.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						DictionaryEntry entry = (DictionaryEntry)enumerator.Current;
						if (entry.Key is string key)
						{
							key = key.Trim();
							if (key.IndexOf(type.FullName) == 0)
							{
								result = entry.Value as string;
								break;
							}
						}
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// A missing file is not an error. When LogDeleteErrors is false, any failure is rethrown
	/// unchanged; otherwise the message and path are formatted into a trace line and the call
	/// returns normally.
	/// </summary>
	internal static void DeleteFileSafely(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception ex)
		{
			if (!LogDeleteErrors)
			{
				throw;
			}
			string message = string.Format(BlankTextDefaults.BlankTitle, ex.Message, path);
			TraceMessage(BlankTextDefaults.BlankCaption, message);
		}
	}

	/// <summary>
	/// Writes only when the process is not user-interactive, so interactive runs produce no trace
	/// output.
	/// </summary>
	internal static void TraceMessage(string caption, string message)
	{
		if (!Environment.UserInteractive)
		{
			Trace.WriteLine(caption + StringLookup.skx(6487) + message);
		}
	}

	/// <summary>
	/// Prefers the assembly path from a design-time ITypeResolutionService in the license context.
	/// If that is not available, or the path resolves to null, it falls back to the type's assembly
	/// location, or to the AppDomain base directory when type is null.
	/// </summary>
	internal static string GetAssemblyDirectory(LicenseContext context, Type type)
	{
		string text = null;
		if (context != null && type != null)
		{
			ITypeResolutionService typeResolutionService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
			if (typeResolutionService != null)
			{
				text = typeResolutionService.GetPathOfAssembly(type.Assembly.GetName());
				text = Path.GetDirectoryName(text);
			}
		}
		if (text == null)
		{
			if (type == null)
			{
				text = AppDomain.CurrentDomain.BaseDirectory;
			}
			else
			{
				text = Path.GetDirectoryName(type.Assembly.Location);
			}
		}
		return text;
	}

	internal static int PassThrough(int value)
	{
		return value;
	}

	/// <summary>
	/// Reference equality comes first, so two nulls or the same array are equal. Exactly one null,
	/// or a length mismatch, is unequal. Otherwise the bytes are compared one by one, stopping at
	/// the first difference.
	/// </summary>
	internal static bool BytesEqual(byte[] first, byte[] second)
	{
		if (first == second)
		{
			return ArithmeticHelper.sld(3) != 0;
		}
		if (first == null || second == null)
		{
			return ArithmeticHelper.sld(0) != 0;
		}
		if (first.Length != second.Length)
		{
			return ArithmeticHelper.sld(0) != 0;
		}
		for (int i = ArithmeticHelper.sld(0); i < first.Length; i += ArithmeticHelper.sld(3))
		{
			if (first[i] != second[i])
			{
				return ArithmeticHelper.sld(0) != 0;
			}
		}
		return ArithmeticHelper.sld(3) != 0;
	}

	/// <summary>
	/// Uses the same shift-add-XOR running hash as ComputeStringHash, but over bytes, then reduces
	/// it by a modulus and narrows the result to ushort.
	/// </summary>
	internal static ushort ComputeChecksum(byte[] data)
	{
		int num = ArithmeticHelper.sld(35);
		for (int i = ArithmeticHelper.sld(0); i < data.Length; i += ArithmeticHelper.sld(3))
		{
			int b = data[i];
			num = ((num << ArithmeticHelper.sld(30)) + num) ^ b;
		}
		num %= ArithmeticHelper.sld(10);
		return (ushort)num;
	}

	/// <summary>
	/// Each step multiplies the running value by one more than a power of two, through a shift plus
	/// an add, then XORs in the character code. Integer overflow wraps, so long strings produce
	/// negative values freely.
	/// </summary>
	private static int ComputeStringHash(string text)
	{
		int num = ArithmeticHelper.sld(35);
		for (int i = ArithmeticHelper.sld(0); i < text.Length; i += ArithmeticHelper.sld(3))
		{
			int c = text[i];
			num = ((num << ArithmeticHelper.sld(30)) + num) ^ c;
		}
		return num;
	}
}
