/*
 * Static helpers that load signed Manifest, ApplicationVersion and MetaManifest objects from a
 * local file, an http or https URL, or an in-memory byte array. Each network method rejects other
 * URL schemes, then fetches the response through the shared NoEventMultiIPUtil instance. Every
 * method calls loadKey immediately before handing a stream to the inherited mySerializer for
 * signed deserialization. The ProgressBar overloads read the whole body into memory while moving
 * the bar, then deserialize from that buffer. retrieveManifestData returns the raw bytes so that
 * parseManifest can deserialize them later.
 */
using System;
using org.fentetix.lorretix.bdtm.utilities;
using org.fentetix.lorretix.bdtm.manifest;
using System.IO;
using System.Net;
using org.fentetix.lorretix.aum.utilities;
using System.Windows.Forms;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Summary description for SignedManifestManager.
	/// </summary>
	public class SignedManifestManager : SignedManifestManagerBase
	{

	/// <summary>
	/// A private constructor means callers use only the static members.
	/// </summary>
	private SignedManifestManager() {}

	public static Manifest loadLocalManifest(string path)
	{
		Manifest m = null;

		// Loads the key used by the signed deserialization before the serializer is used; every
		// method here follows this order.
		loadKey();
		m =(Manifest) mySerializer.SignedDeSerializeObj(path,typeof(Manifest));

		return m;
		
	}

	public static ApplicationVersion retrieveCurrentVersion(string URL)
	{
		ApplicationVersion av = null;

		// The Uri constructor throws on malformed or relative strings before any request is made.
		Uri url = new  Uri(URL);

		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of version file to retrieve must be either http or https format.");
		}

		WebResponse resp = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = resp.GetResponseStream();
		// The finally closes the stream and the response even when deserialization throws.
		try
		{
			loadKey();
			av = (ApplicationVersion) mySerializer.SignedDeSerializeObj(istream, typeof(ApplicationVersion));
		}
		finally
		{
			istream.Close();
			resp.Close();
		}

		return av;

	}

	public static ApplicationVersion retrieveCurrentVersion(string URL, ProgressBar bar, int chunkSize)
	{
		ApplicationVersion av = null;

		Uri url = new  Uri(URL);
		
		if(!(url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of version file to retrieve must be either http or https format.");
		}

		WebResponse response = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = response.GetResponseStream();

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		long remaining = response.ContentLength;
		long totalBytes = 0;
		byte[] data;
		data = new byte[chunkSize];		
		// Scales bytes to pixels: for a 200 px bar and 50,000 bytes the ratio is 0.004, so after
		// 12,500 bytes the value is 50.
		double pixelsPerByte = (double)bar.Width/(double)remaining;
		bar.Minimum = 0;
		// Setting Maximum to the bar width makes one unit equal one pixel.
		bar.Maximum = bar.Width;
		bar.Value = 0;

		// The loop ends once the server has sent everything; the advertised content length
		// only scales the bar, and the value stays within it.
		int read;
		while((read = istream.Read(data,0,chunkSize)) != 0)
		{
			ms.Write(data,0,read);
			totalBytes += read;
			// The clamp keeps Value inside the range; a length of -1 gives a negative ratio, which
			// holds the bar at 0 until the end.
			bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, totalBytes * pixelsPerByte));
		}

		// Forces the bar full once the stream ends, whatever the advertised length was.
		bar.Value = bar.Maximum;

		// Writing left the position at the end, so the buffer is rewound before the deserializer
		// reads it.
		ms.Seek(0,SeekOrigin.Begin);
		loadKey();
		av = (ApplicationVersion) mySerializer.SignedDeSerializeObj(ms, typeof(ApplicationVersion));
		istream.Close();
		response.Close();

		return av;

	}

	public static Manifest retrieveManifest(string URL)
	{
		Manifest m = null;

		Uri url = new  Uri(URL);
		
		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of Manifest to retrieve must be either http or https format.");
		}

		WebResponse resp = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = resp.GetResponseStream();
		try
		{
			loadKey();
			m = (Manifest) mySerializer.SignedDeSerializeObj(istream, typeof(Manifest));
		}
		finally
		{
			istream.Close();
			resp.Close();
		}

		return m;
	}

	public static byte[] retrieveManifestData(string URL)
	{
		Uri url = new  Uri(URL);
		
		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of Manifest to retrieve must be either http or https format.");
		}

		WebResponse response = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = response.GetResponseStream();

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		int chunkSize = 1024;
		byte[] data;
		data = new byte[chunkSize];		
		long remaining = response.ContentLength;
		long totalBytes = 0;
		int read = 0;
		// The last pass reads 0 bytes and writes nothing, then the loop stops.
		do 
		{
			read =istream.Read(data,0,chunkSize);
			ms.Write(data,0,read);
			totalBytes += read;
		} while(read != 0);

		istream.Close();
		response.Close();

		// ToArray returns a new array holding exactly the bytes written.
		return ms.ToArray();

	}

	public static Manifest parseManifest(byte[] data)
	{
		Manifest m;

		// The using block disposes the buffer even when the return happens inside it or
		// deserialization throws.
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
		{
			loadKey();
			m = (Manifest) mySerializer.SignedDeSerializeObj(ms, typeof(Manifest));

			return m;
		}
	}

	public static Manifest retrieveManifest(string URL, ProgressBar bar, int chunkSize)
	{
		Manifest m = null;

		Uri url = new  Uri(URL);

		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of MetaManifest to retrieve must be either http or https format.");
		}

		WebResponse response = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = response.GetResponseStream();

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		long remaining = response.ContentLength;
		long totalBytes = 0;
		byte[] data;
		data = new byte[chunkSize];		
		// Scaled as in the version overload, but the bar is not forced to full after the loop and
		// stays at its last computed value.
		double pixelsPerByte = (double)bar.Width/(double)remaining;
		bar.Minimum = 0;
		bar.Maximum = bar.Width;
		bar.Value = 0;

		int read = 0;
		do 
		{
			read = istream.Read(data,0,chunkSize);
			ms.Write(data,0,read);
			totalBytes += read;
			bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, totalBytes * pixelsPerByte));

		} while(read != 0);

		// Rewound so deserialization starts from the first buffered byte.
		ms.Seek(0,SeekOrigin.Begin);
		loadKey();
		m = (Manifest) mySerializer.SignedDeSerializeObj(ms, typeof(Manifest));
		istream.Close();
		response.Close();

		return m;

	}

	public static MetaManifest retrieveMetaManifest(string URL)
	{
		MetaManifest mm = null;

		Uri url = new  Uri(URL);
		
		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of MetaManifest to retrieve must be either http or https format.");
		}

		WebResponse resp = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = resp.GetResponseStream();
		try
		{
			loadKey();
			mm = (MetaManifest) mySerializer.SignedDeSerializeObj(istream, typeof(MetaManifest));
		}
		finally
		{
			istream.Close();
			resp.Close();
		}

		return mm;
	}

	/// <summary>
	/// The same buffered pattern as the Manifest overload, deserializing a MetaManifest and leaving
	/// the bar at its last computed value.
	/// </summary>
	public static MetaManifest retrieveMetaManifest(string URL, ProgressBar bar, int chunkSize)
	{
		MetaManifest mm = null;

		Uri url = new  Uri(URL);

		if(! (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)) 
		{
			throw new System.FormatException("URL of MetaManifest to retrieve must be either http or https format.");
		}

		WebResponse response = NoEventMultiIPUtil.getMultiIPInstance().MultiIPGetResponse(URL);
		System.IO.Stream istream = response.GetResponseStream();

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		long remaining = response.ContentLength;
		long totalBytes = 0;
		byte[] data;
		data = new byte[chunkSize];		
		double pixelsPerByte = (double)bar.Width/(double)remaining;
		bar.Minimum = 0;
		bar.Maximum = bar.Width;
		bar.Value = 0;

		int read = 0;
		do
		{
			read = istream.Read(data,0,chunkSize);
			ms.Write(data,0,read);
			totalBytes += read;
			bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, totalBytes * pixelsPerByte));


		} while(read!= 0);

		ms.Seek(0,SeekOrigin.Begin);
		loadKey();
		mm = (MetaManifest) mySerializer.SignedDeSerializeObj(ms, typeof(MetaManifest));
		istream.Close();
		response.Close();

		return mm;

	}


	}
}
