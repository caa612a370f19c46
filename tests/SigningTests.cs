/*
 * Each test instance makes a self-signed RSA certificate, exported both as a password-protected
 * PFX and as a public-only .cer, along with a small nested file listing. Tests type a password at
 * apssign's prompt under a pseudo-terminal, then check the signed output with SignedXml or check
 * that a failure exits 1 and leaves no output file.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

public class SigningTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory("apssign").FullName;

	public SigningTests()
	{
		using var key = RSA.Create(2048);
		var request = new CertificateRequest("CN=apssign test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		// Validity runs from a day back to a day ahead, so the certificate is current whenever the
		// test runs.
		using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
		File.WriteAllBytes(Path.Combine(dir, "cert.p12"), cert.Export(X509ContentType.Pfx, "secret"));
		File.WriteAllBytes(Path.Combine(dir, "public.cer"), cert.Export(X509ContentType.Cert));
		File.WriteAllText(Path.Combine(dir, "list.xml"),
			"<files>\n  <file name=\"a.txt\"/>\n  <file name=\"dir\">\n    <file name=\"dir/b.txt\" sha1=\"2222\"/>\n  </file>\n</files>\n");
	}

	public void Dispose() => Directory.Delete(dir, true);

	[Fact]
	public void SignsTheListingWithTheTypedPassword()
	{
		// The one wrong key is taken back with Backspace.
		var (code, output, _) = Apssign.Typed(dir, "secrex\x7ft\r", "-c cert.p12 -i list.xml -o signed.xml");
		Assert.Equal(0, code);
		Assert.Contains("File have been signed successfully.", output);
		var doc = new XmlDocument { PreserveWhitespace = true };
		doc.Load(Path.Combine(dir, "signed.xml"));
		// The signature must be the root's last child, appended inside the signed document.
		var signature = (XmlElement)doc.DocumentElement!.LastChild!;
		Assert.Equal("Signature", signature.LocalName);
		Assert.True(Verifies(doc, signature));
		((XmlElement)doc.SelectSingleNode("//file/file")!).SetAttribute("sha1", "3333");
		Assert.False(Verifies(doc, signature));
	}

	[Fact]
	public void SigningFailuresAreReported()
	{
		File.WriteAllText(Path.Combine(dir, "bad.xml"), "<files>\n  <file name=\"a\">\n</files>\n");
		// A wrong password fails, the unclosed element in bad.xml gives an error with its position
		// (3:3), and public.cer holds no private key.
		AssertFails("secrex\r", "-c cert.p12 -i list.xml", "");
		AssertFails("secret\r", "-c cert.p12 -i bad.xml", "(3:3)");
		AssertFails("\r", "-c public.cer -i list.xml", "");
	}

	void AssertFails(string keys, string args, string detail)
	{
		// The output is always out.xml, so the check below can confirm no file was left.
		var (code, output, _) = Apssign.Typed(dir, keys, args + " -o out.xml");
		Assert.Equal(1, code);
		Assert.Contains("Error: Failed to sign file. ", output);
		Assert.Contains(detail, output);
		Assert.False(File.Exists(Path.Combine(dir, "out.xml")));
	}

	static bool Verifies(XmlDocument doc, XmlElement signature)
	{
		var signed = new SignedXml(doc);
		// Lets CheckSignature accept references that use the XPath transform, which SignedXml's
		// default list of safe methods leaves out.
		signed.SafeCanonicalizationMethods.Add(SignedXml.XmlDsigXPathTransformUrl);
		signed.LoadXml(signature);
		return signed.CheckSignature();
	}
}
