/*
 * Signs an XML package listing with an X.509 certificate from the command line. Main fills a
 * RunOptions instance through the OptParse parser, answers help and version requests, then checks
 * that certificate, output and input paths are given and that the output file does not exist yet.
 * ImportCertificate asks for a password through AskPassword and loads the certificate. SignXml
 * then loads the input, signs the nodes picked by an XPath transform, appends the signature to the
 * root and saves the result. Each failure is written to standard error and ends with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CommandLine.OptParse;

namespace Elratix.Aps.Tools
{
	#region Option Definition

	//----------------------------------------------------------------------------
	// Option Definitions
	//
	// All program options are defined in the RunOptions class using attributes
	// exposed by OptParse.
	//----------------------------------------------------------------------------

	internal class Program
	{
		/// <summary>
		/// The parser built from this instance sets these properties from the arguments.
		/// ValRequired options take a value and ValNone options act as flags, and
		/// UseNameAsLongOption(false) keeps the property names from becoming extra long options.
		/// </summary>
		class RunOptions
		{
			#region Registered Options

			//----------------------------------------------------------------------------

			private string _certificateFile = null;
			[LongOptionName("certificate")]
			[ShortOptionName('c')]
			[OptDef(OptValType.ValRequired)]
			[UseNameAsLongOption(false)]
			[Description("Path to a certificate file. File should contain Base64-encoded or DER-encoded X.509 certificate, PFX/PKCS12 certificate, or signer certificate such as Authenticode.")]
			public string CertificateFile
			{
				get { return (_certificateFile); }
				set { _certificateFile = value; }
			}

			//----------------------------------------------------------------------------

			private string _outputFile = null;
			[LongOptionName("output")]
			[ShortOptionName('o')]
			[OptDef(OptValType.ValRequired)]
			[UseNameAsLongOption(false)]
			[Description("Name of output file.")]
			public string OutputFile
			{
				get { return (_outputFile); }
				set { _outputFile = value; }
			}

			//----------------------------------------------------------------------------

			private string _inputFile = null;
			[LongOptionName("input")]
			[ShortOptionName('i')]
			[OptDef(OptValType.ValRequired)]
			[UseNameAsLongOption(false)]
			[Description("Path to input file. Input file should be APS package list file conforming APS package format specification, section '6. Package Content Listing' (http://standard.example/r/doc/package-format-specification-1.2/index.html#s.metalist)")]
			public string InputFile
			{
				get { return (_inputFile); }
				set { _inputFile = value; }
			}

			//----------------------------------------------------------------------------

			private bool _showHelp = false;
			/// <summary>
			/// Help has two short names, so both -h and -? set this flag.
			/// </summary>
			[LongOptionName("help")]
			[ShortOptionName('?')]
			[ShortOptionName('h')]
			[OptDef(OptValType.ValNone)]
			[UseNameAsLongOption(false)]
			[Description("Show usage information.")]
			public bool ShowHelp
			{
				get { return (_showHelp); }
				set { _showHelp = value; }
			}

			//----------------------------------------------------------------------------

			private bool _showVersion = false;
			[LongOptionName("version")]
			[OptDef(OptValType.ValNone)]
			[UseNameAsLongOption(false)]
			[Description("Show version information.")]
			public bool ShowVersion
			{
				get { return (_showVersion); }
				set { _showVersion = value; }
			}
			#endregion
		}
		#endregion Option Definition

		#region Main Program

		static int Main(string[] args)
		{
			RunOptions opts = new RunOptions();
			Parser p = ParserFactory.BuildParser(opts);

			// configure parsing
			p.OptStyle = OptStyle.Unix;
			// A repeated option is accepted rather than rejected, while an unknown option raises
			// an error that lands in the catch blocks below.
			p.DupOptHandleType = DupOptHandleType.Allow;
			p.UnixShortOption = UnixShortOption.CollapseShort;
			p.UnknownOptHandleType = UnknownOptHandleType.Error;

			// setup an output handler for warnings (exceptions are still
			// thrown by the parser for invalid options or missing required
			// arguments).
			p.OptionWarning += new WarningEventHandler(ParseOptionWarning);

			// When an exception comes wrapped in a TargetInvocationException, its inner message is
			// shown if present, since the wrapper's own message says little.
			try { p.Parse(args); }
			catch (TargetInvocationException e)
			{
				Console.Error.WriteLine("Error: "+(e.InnerException == null ? e.Message : e.InnerException.Message));
				return 1;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: " + e.Message);
				return 1;
			}

			if (opts.ShowHelp)
			{
				ShowUsage(p);
			}

			if (opts.ShowVersion)
				ShowVersion();

			// Help and version are handled before the required-path checks, so they work without
			// any other option and exit with 0.
			if (opts.ShowHelp || opts.ShowVersion)
				return 0;

			#region Check Certificate file

			if (string.IsNullOrEmpty(opts.CertificateFile))
			{
				Console.Error.WriteLine("Error: path to certificate file is not specified.");
				ShowUsage(p);
				return 1;
			}

			#endregion

			#region Check Output file

			if (string.IsNullOrEmpty(opts.OutputFile))
			{
				Console.Error.WriteLine("Error: output file name is not specified.");
				ShowUsage(p);
				return 1;
			}
			// An existing output file stops the run, so a signed file is never overwritten.
			if (File.Exists(opts.OutputFile))
			{
				Console.Error.WriteLine("Error: output file already exists.");
				return 1;
			}

			#endregion

			#region Check Input file

			if (string.IsNullOrEmpty(opts.InputFile))
			{
				Console.Error.WriteLine("Error: input file name is not specified.");
				ShowUsage(p);
				return 1;
			}
			#endregion

			#region Load certificate

			X509Certificate2 cert;
			try
			{
				// Loading the certificate and signing share one handler, so a wrong password or an
				// unreadable certificate is reported the same way as a signing failure.
				cert = ImportCertificate(opts.CertificateFile);
				SignXml(opts.InputFile, opts.OutputFile, cert);
			}
			catch (XmlException e)
			{
				// XML parse errors also give the source and the line:column position, for example
				// "(file:3:15)".
				Console.Error.WriteLine("Error: Failed to sign file. " + string.Format("{0} ({1}:{2}) {3}", e.SourceUri, e.LineNumber, e.LinePosition, e.Message));
				return 1;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: Failed to sign file. " + e.Message);
				return 1;
			}
			#endregion

			Console.Out.WriteLine("File have been signed successfully.");
			return 0;
		}

		private static X509Certificate2 ImportCertificate(string certFileName)
		{
			var pwd = AskPassword();
			// The password is asked for even when the file is DER or Base64, and UserKeySet puts
			// any private key into the current user's key store rather than the machine store.
			return new X509Certificate2(certFileName, pwd, X509KeyStorageFlags.UserKeySet);
		}

		private static void SignXml(string inputFileName, string outputFileName, X509Certificate2 cert)
		{
			XmlDocument xmlData = new XmlDocument();
			// Whitespace is kept exactly as read because it is part of the signed content;
			// dropping it would change the bytes a verifier digests.
			xmlData.PreserveWhitespace = true;
			// With no resolver, loading does not fetch external DTDs or entities.
			xmlData.XmlResolver = null;
			xmlData.Load(inputFileName );

			SignedXml signedXml = new SignedXml(xmlData);
			signedXml.SigningKey = cert.PrivateKey;
			Reference reference = new Reference();
			// An empty URI refers to the whole document, and the transform below narrows it.
			reference.Uri = "";

			// The reference signs every node the XPath selects: file elements that sit directly
			// under another file element, and everything inside them.
			var t = CreateXPathTransform(TRANSFORM_X_PATH);
			// The same URI that the transform's constructor sets; the Reference names the transform
			// by it.
			t.Algorithm = TRANSFORM_ALGORITHM;
			reference.AddTransform(t);

			signedXml.AddReference(reference);
			KeyInfo keyInfo = new KeyInfo();
			// The certificate is embedded in KeyInfo so that a verifier can take the public key
			// from the signed file itself.
			keyInfo.AddClause(new KeyInfoX509Data(cert));
			signedXml.KeyInfo = keyInfo;
			signedXml.ComputeSignature();
			XmlElement xmlDigitalSignature = signedXml.GetXml();
			// The signature is appended as the last child of the root, outside every nested file
			// element, so the XPath transform leaves it out of the digest that a verifier computes.
			xmlData.DocumentElement.AppendChild(xmlData.ImportNode(xmlDigitalSignature, true));
			xmlData.Save(outputFileName);
		}

		private static string AskPassword()
		{
			Console.Write("Enter certificate password: ");
			// Characters go on a stack so Backspace can drop the last one. Because ToArray yields
			// them newest first, the array is reversed: typing a, b, Backspace, c leaves
			// {"c","a"}, which reverses to "ac".
			Stack<string> pwd = new Stack<string>();
			ConsoleKeyInfo key = Console.ReadKey(true);
			while (key.Key != ConsoleKey.Enter )
			{
				if (key.Key == ConsoleKey.Backspace)
				{
					if (pwd.Count > 0)
					{
						// The cursor steps back over the last '*', blanks it, and steps back
						// again, so the next '*' prints in the same cell.
						Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
						Console.Write(" ");
						Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
						pwd.Pop();
					}
					key = Console.ReadKey(true);
					continue;
				}
				Console.Write("*");
				pwd.Push(key.KeyChar.ToString());
				key = Console.ReadKey(true);
			}
			Console.WriteLine();
			string[] pwdArray = pwd.ToArray();
			Array.Reverse(pwdArray);
			return string.Join(string.Empty, pwdArray);
		}

		// create XPathTransform from its string form
		private static XmlDsigXPathTransform CreateXPathTransform(string XPathString)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement xpathElem = doc.CreateElement("XPath");
			xpathElem.InnerText = XPathString;

			XmlDsigXPathTransform xpathTransform = new XmlDsigXPathTransform();
			// The transform reads its expression from the text of the XPath element in the list;
			// SelectNodes(".") gives a list whose only node is that element, which never needs to
			// be attached to the document.
			xpathTransform.LoadInnerXml(xpathElem.SelectNodes("."));
			return xpathTransform;
		}

		private static void ShowUsage(IOptionContainer parser)
		{
			// build the usage, adding a categorized summary of available options
			UsageBuilder usage = new UsageBuilder();

			// don't sort options by category - makes them come out in the order
			// they appear in the class, like Windows usage does
			usage.GroupOptionsByCategory = false;

			usage.BeginSection("Usage:");
			usage.AddParagraph("apssign [options]");
			usage.EndSection();
			usage.BeginSection("Example:");
			usage.AddParagraph(@"apssign -c ""cert.p12"" -i ""APP-LIST.unsig.xml"" -o ""APP-LIST.xml""");
			usage.EndSection();
			usage.BeginSection("Options:");
			usage.AddOptions(parser);
			usage.EndSection();

			// The help text is wrapped at 80 columns.
			usage.ToText(Console.Out, OptStyle.Unix, false, 80);
		}

		// Show version information
		private static void ShowVersion()
		{
			UsageBuilder version = new UsageBuilder();

			version.BeginSection("apssign, version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
			version.EndSection();
			version.BeginSection("Credits");
			version.AddParagraph("Copyright (C) Elratix 2009");
			version.AddParagraph("This product includes software developed by Jordan Blake (http://csharpoptparse.example)");
			version.EndSection();

			version.ToText(Console.Out, OptStyle.Unix, true);
		}

		private static void ParseOptionWarning(Parser sender, OptionWarningEventArgs e)
		{
			Console.Error.WriteLine("Warning: " + e.WarningMessage);
		}
		#endregion Main Program
		/// <summary>
		/// The expression is tested against every node and keeps those with a file ancestor-or-self
		/// that has a file parent. Changing it changes which nodes a signature covers, so files
		/// signed before the change would no longer verify.
		/// </summary>
		private const string TRANSFORM_X_PATH = @"ancestor-or-self::file[parent::file]";
		private const string TRANSFORM_ALGORITHM = SignedXml.XmlDsigXPathTransformUrl;
	}
}
